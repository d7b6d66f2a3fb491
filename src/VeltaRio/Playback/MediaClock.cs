namespace VeltaRio.Playback;

/// <summary>
/// Media time for audio and video: the position given to Reset plus the tempo-scaled output
/// played since. While paused it reads the value it had when the pause began; after the pause it
/// again counts everything played since the Reset, so audio played while held (a loop gap) is not
/// lost. Read from the video thread, so every member locks.
/// </summary>
public sealed class MediaClock
{
    private readonly TempoScaledSink _sink;
    private readonly object _lock = new();
    private TimeSpan _origin;
    private TimeSpan _scaledAtReset;
    private TimeSpan _frozen;
    private bool _paused;

    public MediaClock(TempoScaledSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _scaledAtReset = sink.OutputPosition;
    }

    public TimeSpan Now
    {
        get
        {
            lock (_lock)
            {
                return _paused ? _frozen : Live();
            }
        }
    }

    public void Reset(TimeSpan position)
    {
        lock (_lock)
        {
            _origin = position;
            _scaledAtReset = _sink.OutputPosition;
            _frozen = position;
        }
    }

    public void NotifyPaused(bool paused)
    {
        lock (_lock)
        {
            if (paused && !_paused)
            {
                _frozen = Live();
            }
            _paused = paused;
        }
    }

    private TimeSpan Live() => _origin + (_sink.OutputPosition - _scaledAtReset);
}
