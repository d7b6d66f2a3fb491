namespace MpcNe.Playback;

/// <summary>
/// A pull source of interleaved PCM; every pipeline stage reads the one before it through this.
/// </summary>
public interface IAudioSource
{
    AudioFormat Format { get; }
    TimeSpan Duration { get; }
    TimeSpan Position { get; }
    bool CanSeek { get; }
    byte[]? CoverArtBytes { get; }

    /// <summary>Fills as much of <paramref name="destination"/> as it can; 0 means the end.</summary>
    int Read(Span<byte> destination);

    void Seek(TimeSpan position);
}
