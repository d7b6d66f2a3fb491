namespace MpcNe.Playback.Output;

/// <summary>
/// The clock-owning audio output. The player prepares it, lets it pick the decode rate, hands it
/// the finished source and drives its transport; OutputPosition is the time actually played.
/// </summary>
public interface IAudioSink : IDisposable
{
    event EventHandler? PlaybackStopped;
    event EventHandler<Exception>? ErrorOccurred;

    double Volume { get; set; }

    /// <summary>The channel count the output needs from the decoder, or null for the source's own.</summary>
    int? RequiredChannels { get; }

    TimeSpan OutputPosition { get; }

    TimeSpan OutputLatency { get; }

    /// <summary>The rate the decoder should resample a source of <paramref name="sourceRate"/> Hz to.</summary>
    int ResolvePlaybackRate(int sourceRate);

    Task PrepareAsync(CancellationToken cancellationToken);

    Task InitializeAsync(IAudioSource source);

    Task StartAsync(CancellationToken cancellationToken);

    void Start();

    void Pause();

    void Stop();

    void BeginSeek();

    void EndSeek();
}
