using MpcNe.Playback.Output;

namespace VeltaRio.Playback;

/// <summary>
/// Turns the sink's output position (time of stretched audio played) into media time: each span
/// of output counts at the tempo it was stretched with. A rate segment from the stretch is queued
/// until the sink has played up to where that segment's audio begins.
/// </summary>
public sealed class TempoScaledSink
{
    private readonly IAudioSink _inner;
    private readonly object _lock = new();
    private readonly Queue<StretchingAudioSource.RateSegment> _pending = new();
    /// <summary>Sink position where the current rate began, and the media time reached there.</summary>
    private TimeSpan _baseOutput;
    private TimeSpan _baseMedia;
    private double _tempo = 1.0;

    public TempoScaledSink(IAudioSink inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public TimeSpan OutputPosition
    {
        get
        {
            lock (_lock)
            {
                var output = _inner.OutputPosition;
                while (_pending.TryPeek(out var segment) && output >= segment.From)
                {
                    _pending.Dequeue();
                    Rebase(segment.From);
                    _baseMedia += segment.Skipped;
                    _tempo = segment.Tempo;
                }
                return Scale(output);
            }
        }
    }

    /// <summary>Drops queued segments and counts at <paramref name="tempo"/> from the sink's current position.</summary>
    public void SetTempo(double tempo)
    {
        lock (_lock)
        {
            _pending.Clear();
            Rebase(_inner.OutputPosition);
            _tempo = tempo;
        }
    }

    /// <summary>
    /// Queues <paramref name="segment"/> for when the sink reaches segment.From. A segment after a
    /// seek drops those still queued: the audio they described was thrown away.
    /// </summary>
    public void ApplyRateSegment(StretchingAudioSource.RateSegment segment)
    {
        lock (_lock)
        {
            if (segment.DropPending)
            {
                _pending.Clear();
            }
            _pending.Enqueue(segment);
        }
    }

    private TimeSpan Scale(TimeSpan output) => _baseMedia + (output - _baseOutput) * _tempo;

    private void Rebase(TimeSpan output)
    {
        _baseMedia = Scale(output);
        _baseOutput = output;
    }
}
