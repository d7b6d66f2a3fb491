using MpcNe.Playback.Decoding;

namespace MpcNe.Playback.Output;

/// <summary>
/// Loads FFmpeg and starts the ASIO driver thread in the background at start-up, so the first
/// open does not pay for either.
/// </summary>
public static class WarmPreflightPool
{
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);
    private static readonly object _lock = new();
    private static Task? _warmUp;

    public static void PreWarm()
    {
        lock (_lock)
        {
            _warmUp ??= Task.WhenAll(
                Task.Run(FFmpegInitializer.EnsureInitialized),
                AsioDriverThread.InvokeAsync(() => { }));
        }
    }

    /// <summary>Waits a bounded time for the warm-up; a failed warm-up is left to the first open to report.</summary>
    public static void Shutdown()
    {
        Task? warmUp;
        lock (_lock)
        {
            warmUp = _warmUp;
            _warmUp = null;
        }
        try
        {
            warmUp?.Wait(ShutdownWait);
        }
        catch (AggregateException ex)
        {
            AsioDiagnosticLog.Line($"[Boot] warm-up failed: {ex.GetBaseException().Message}");
        }
    }
}
