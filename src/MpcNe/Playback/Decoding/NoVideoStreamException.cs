using System;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Thrown when file contains no video streams.
/// </summary>
internal sealed class NoVideoStreamException : Exception
{
    public NoVideoStreamException(string message) : base(message)
    {
    }
}
