using NAudio.Wave;

namespace MpcNe.Playback.Output;

/// <summary>The ASIO device as AsioAudioSink drives it.</summary>
public interface IAsioOutput : IWavePlayer
{
    int PlaybackLatency { get; }

    bool IsSampleRateSupported(int sampleRate);

    event EventHandler DriverResetRequest;
}

/// <summary>NAudio's ASIO output on the first installed driver.</summary>
public sealed class AsioOutput : AsioOut, IAsioOutput
{
}
