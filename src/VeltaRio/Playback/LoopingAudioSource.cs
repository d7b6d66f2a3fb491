using System.Runtime.InteropServices;
using MpcNe.Playback;

namespace VeltaRio.Playback;

/// <summary>
/// Reads the decoded cache at its own byte position and plays the A-B loop: on reaching B it
/// either wraps to A (after the gap, as silence) or, after the last repeat, falls silent until a
/// seek. Loop edges are faded so the wrap does not click. Reads come from the audio thread and
/// every other call from the UI thread, so both take one lock; events are raised after it is
/// released, on the reading thread.
/// </summary>
public sealed class LoopingAudioSource : IAudioSource, IDisposable
{
    private readonly PcmChunkCache _cache;
    private readonly AudioFormat _format;
    private readonly long _fadeBytes;
    private readonly object _lock = new();
    private long _position;
    /// <summary>Silence still owed after a wrap; Position counts it as time before A.</summary>
    private long _gapRemaining;
    private bool _loopActive;
    private TimeSpan _loopStart;
    private TimeSpan _loopGap;
    private long _loopStartBytes;
    private long _loopEndBytes;
    private int _repeatCount;
    /// <summary>How many times B has been reached since the count was last reset.</summary>
    private int _passes;
    private bool _loopFinished;
    /// <summary>Set by a wrap, so only audio that follows a wrap fades in after A.</summary>
    private bool _fadingIn;
    /// <summary>Set by a read that found no data, so the next read that finds some reports it.</summary>
    private bool _starved;
    private bool _disposed;

    public LoopingAudioSource(PcmChunkCache cache, TimeSpan edgeFade)
    {
        ArgumentNullException.ThrowIfNull(cache);
        _cache = cache;
        _format = cache.Format;
        _fadeBytes = Math.Max(0, _format.BytesForTime(edgeFade));
    }

    /// <summary>Raised with A and the gap each time the loop wraps.</summary>
    public event Action<TimeSpan, TimeSpan>? LoopWrapped;
    /// <summary>Raised when the last repeat reaches B.</summary>
    public event Action? LoopCompleted;
    /// <summary>Raised with the position at which data came again after a cache miss.</summary>
    public event Action<TimeSpan>? DataResumed;

    public AudioFormat Format => _format;
    public TimeSpan Duration => _cache.Duration;

    public TimeSpan Position
    {
        get
        {
            lock (_lock)
            {
                return _format.TimeForBytes(_position - _gapRemaining);
            }
        }
    }

    public long PositionBytes
    {
        get
        {
            lock (_lock)
            {
                return _position;
            }
        }
    }

    public bool CanSeek => true;
    public byte[]? CoverArtBytes => null;

    public bool IsLoopFinished
    {
        get
        {
            lock (_lock)
            {
                return _loopFinished;
            }
        }
    }

    public int Read(Span<byte> destination)
    {
        Action? raise = null;
        int written;
        lock (_lock)
        {
            written = ReadLocked(destination, ref raise);
        }
        raise?.Invoke();
        return written;
    }

    /// <summary>
    /// Fills <paramref name="destination"/> across gaps and wraps; stops short at a cache miss
    /// after some data, and returns 0 only at the end of the stream outside a loop.
    /// </summary>
    private int ReadLocked(Span<byte> destination, ref Action? raise)
    {
        if (_disposed)
        {
            return 0;
        }
        int written = 0;
        while (written < destination.Length)
        {
            var rest = destination[written..];
            if (_gapRemaining > 0)
            {
                int silence = (int)Math.Min(rest.Length, _gapRemaining);
                rest[..silence].Clear();
                _gapRemaining -= silence;
                written += silence;
                continue;
            }
            if (_loopFinished)
            {
                rest.Clear();
                return destination.Length;
            }

            long end = _cache.TotalBytes ?? long.MaxValue;
            if (_loopActive)
            {
                end = Math.Min(end, _loopEndBytes);
                if (_position >= end)
                {
                    // A loop that starts at or past the end of the data has nothing to repeat.
                    if (_loopStartBytes >= end)
                    {
                        break;
                    }
                    Wrap(ref raise);
                    continue;
                }
            }
            else if (_position >= end)
            {
                break;
            }

            if (rest.Length > end - _position)
            {
                rest = rest[..(int)(end - _position)];
            }
            _cache.SetDesired(_position);
            int copied = _cache.TryCopy(_position, rest);
            if (copied == 0)
            {
                if (written > 0)
                {
                    break;
                }
                // A miss plays silence and keeps the position, so the audio resumes where it
                // stopped once the filler catches up.
                destination.Clear();
                _starved = true;
                return destination.Length;
            }
            if (_starved)
            {
                _starved = false;
                var at = _format.TimeForBytes(_position);
                raise += () => DataResumed?.Invoke(at);
            }
            ApplyEdgeFades(rest[..copied], _position);
            _position += copied;
            written += copied;
        }
        return written;
    }

    private void Wrap(ref Action? raise)
    {
        _passes++;
        if (_repeatCount > 0 && _passes >= _repeatCount)
        {
            _loopFinished = true;
            raise += () => LoopCompleted?.Invoke();
            return;
        }
        _position = _loopStartBytes;
        _gapRemaining = _format.BytesForTime(_loopGap);
        _fadingIn = true;
        var (start, gap) = (_loopStart, _loopGap);
        raise += () => LoopWrapped?.Invoke(start, gap);
    }

    /// <summary>Fades out over the last edgeFade before B and, after a wrap, in over the first after A.</summary>
    private void ApplyEdgeFades(Span<byte> block, long blockStart)
    {
        if (!_loopActive || _fadeBytes == 0)
        {
            return;
        }
        long blockEnd = blockStart + block.Length;
        bool fadeOut = blockEnd > _loopEndBytes - _fadeBytes;
        bool fadeIn = _fadingIn && blockStart < _loopStartBytes + _fadeBytes;
        if (_fadingIn && blockEnd >= _loopStartBytes + _fadeBytes)
        {
            _fadingIn = false;
        }
        if (!fadeOut && !fadeIn)
        {
            return;
        }

        var samples = MemoryMarshal.Cast<byte, float>(block);
        int channels = _format.Channels;
        for (int frame = 0; frame < samples.Length / channels; frame++)
        {
            long at = blockStart + (long)frame * _format.BlockAlign;
            double gain = 1.0;
            if (fadeOut && _loopEndBytes - at < _fadeBytes)
            {
                gain = Math.Max(0, _loopEndBytes - at) / (double)_fadeBytes;
            }
            if (fadeIn && at >= _loopStartBytes && at - _loopStartBytes < _fadeBytes)
            {
                gain *= (at - _loopStartBytes) / (double)_fadeBytes;
            }
            for (int c = 0; c < channels; c++)
            {
                samples[frame * channels + c] *= (float)gain;
            }
        }
    }

    /// <summary>Moves to the whole frame at <paramref name="position"/> and ends a finished loop's silence.</summary>
    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            _position = Math.Max(0, _format.BytesForTime(position));
            _gapRemaining = 0;
            _loopFinished = false;
            _fadingIn = false;
            _starved = false;
            _cache.SetDesired(_position);
        }
    }

    /// <summary>Sets or changes the loop; <paramref name="repeatCount"/> 0 repeats without end.</summary>
    public void SetLoop(TimeSpan start, TimeSpan end, TimeSpan gap, int repeatCount)
    {
        lock (_lock)
        {
            _loopActive = true;
            _loopStart = start;
            _loopGap = gap < TimeSpan.Zero ? TimeSpan.Zero : gap;
            _loopStartBytes = Math.Max(0, _format.BytesForTime(start));
            _loopEndBytes = _format.BytesForTime(end);
            _repeatCount = Math.Max(0, repeatCount);
        }
    }

    public void ClearLoop()
    {
        lock (_lock)
        {
            _loopActive = false;
            _gapRemaining = 0;
            _loopFinished = false;
            _fadingIn = false;
        }
    }

    public void ResetRepeatCount()
    {
        lock (_lock)
        {
            _passes = 0;
            _loopFinished = false;
        }
    }

    /// <summary>The cache belongs to the player; later reads return the end of the stream.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
        }
    }
}
