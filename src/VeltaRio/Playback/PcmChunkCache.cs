using MpcNe.Playback;
using MpcNe.Playback.Output;

namespace VeltaRio.Playback;

// A bounded set of decoded PCM chunks shared between PCM playback (read position) and the
// Exclusive capture path (whole-track seeks over a compressed source). A single worker thread
// owns the PcmDecoder and fills chunks in two lanes: the read head plus a few chunks ahead, and
// an optional pinned whole-track range, so a consumer never walks a track from byte zero by
// itself. Memory stays within the configured budget and chunks far from the head are evicted.
public sealed class PcmChunkCache : IDisposable
{
    // A decode/read in flight can outlive Dispose for however long one FFmpeg call takes
    // (network/UNC hangs are unbounded by design), so disposal waits this long before giving
    // up on the decoder.
    private static readonly TimeSpan FillerJoinTimeout = TimeSpan.FromSeconds(5);

    private readonly PcmDecoder _decoder;
    private readonly int _chunkBytes;
    private readonly long _maxCachedBytes;
    private readonly int _prefetchAheadChunks;
    private readonly long _seekPrerollBytes;
    private readonly Thread _filler;
    private readonly Dictionary<long, Chunk> _chunks = [];
    private readonly List<(long Index, TaskCompletionSource Tcs)> _waiters = [];
    private readonly object _lock = new();
    private readonly AutoResetEvent _wake = new(false);
    private long _cachedBytes;
    private long _pinFromIndex = -1;
    private long _pinToIndex = -1;
    private long _desiredIndex;
    private long _totalBytes = -1;
    private Exception? _fillerError;
    private volatile bool _disposed;

    public PcmChunkCache(PcmDecoder decoder, TimeSpan chunkLength, long maxCachedBytes, int prefetchAheadChunks, TimeSpan seekPreroll)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        _decoder = decoder;
        var format = decoder.Format;
        // Chunk size never drops below one sample frame, so a zero or tiny chunkLength still
        // yields a whole frame per chunk and the index arithmetic never divides by zero.
        _chunkBytes = (int)Math.Max(format.BlockAlign, format.BytesForTime(chunkLength));
        // The budget is raised to at least one chunk, so eviction can always keep the chunk just
        // filled.
        _maxCachedBytes = Math.Max(_chunkBytes, maxCachedBytes);
        _prefetchAheadChunks = Math.Max(0, prefetchAheadChunks);
        // Pre-roll is converted once to bytes; for float32 stereo at 48 kHz, 100 ms is 48000 * 8 *
        // 0.1 = 38400 bytes.
        _seekPrerollBytes = format.BytesForTime(seekPreroll);
        _filler = new Thread(FillLoop) { IsBackground = true, Name = "VeltaRio.PcmChunkCache" };
        _filler.Start();
    }

    // Raised (on the filler thread, never under the cache lock) when decoding fails terminally.
    // Reads already return whatever is cached; the consumer is expected to fall back (e.g. to a
    // plain shared-mode decode) so the track keeps playing.
    public event Action<Exception>? FillerFailed;

    public AudioFormat Format => _decoder.Format;

    public TimeSpan Duration => _decoder.Duration;

    public int ChunkBytes => _chunkBytes;

    public long? TotalBytes
    {
        get
        {
            // -1 means the end of the stream has not been reached yet; a non-negative value is the
            // shortest end any fill has observed.
            long total = Volatile.Read(ref _totalBytes);
            return total >= 0 ? total : null;
        }
    }

    // The read head. Chunks at and ahead of it are what eviction protects under memory pressure.
    public void SetDesired(long positionBytes)
    {
        // Negative positions clamp to chunk 0. The filler is only woken when the index actually
        // changes, so repeated calls within one chunk cost nothing.
        long index = Math.Max(0, positionBytes) / _chunkBytes;
        if (Interlocked.Exchange(ref _desiredIndex, index) != index) _wake.Set();
    }

    // Hold a byte range resident (a whole Exclusive track) regardless of read-head movement.
    public void Pin(long fromBytes, long toBytes)
    {
        lock (_lock)
        {
            // Both bounds are inclusive chunk indices; toBytes inside a chunk pins that whole
            // chunk.
            _pinFromIndex = Math.Max(0, fromBytes) / _chunkBytes;
            _pinToIndex = Math.Max(0, toBytes) / _chunkBytes;
        }
        // Waking the filler makes it start on the pinned range at once instead of waiting for the
        // next read-head move.
        _wake.Set();
    }

    public void ClearPin()
    {
        // The filler is not woken here: removing the pin only makes more chunks evictable, and
        // eviction runs on the next fill.
        lock (_lock)
        {
            _pinFromIndex = -1;
            _pinToIndex = -1;
        }
    }

    // Copying read under the lock: WASAPI Exclusive frames are at most a few KB and the filler
    // publishes into the same small set, so contention stays negligible.
    public int TryCopy(long positionBytes, Span<byte> destination)
    {
        // A negative position or a disposed cache reads as nothing, so the caller sees a short
        // read rather than an exception.
        if (_disposed || positionBytes < 0) return 0;

        int copied = 0;
        lock (_lock)
        {
            while (copied < destination.Length)
            {
                long position = positionBytes + copied;
                // Stops at the known end even when the last chunk buffer is larger than its valid
                // length.
                if (_totalBytes >= 0 && position >= _totalBytes) break;
                long index = position / _chunkBytes;
                int offset = (int)(position - index * _chunkBytes);
                // Stops at the first missing chunk, so the copy is always contiguous from
                // positionBytes; the caller gets a short count and may wait for more.
                if (!_chunks.TryGetValue(index, out Chunk? chunk)) break;
                // A final chunk can be shorter than _chunkBytes; reading past its valid length
                // would return stale zero bytes.
                if (offset >= chunk.Length) break;
                int take = Math.Min(chunk.Length - offset, destination.Length - copied);
                chunk.Data.AsSpan(offset, take).CopyTo(destination[copied..]);
                copied += take;
            }
        }
        return copied;
    }

    // Completes once the chunk containing positionBytes is resident (or positionBytes is proven
    // past the end of the stream); faults if the filler has died. The requested index is also
    // recorded as the read head so it gets filled promptly.
    public Task WaitForAsync(long positionBytes, CancellationToken cancellationToken)
    {
        long index = Math.Max(0, positionBytes) / _chunkBytes;
        // Recording the read head before taking the lock lets the filler begin on this chunk while
        // the waiter is still being registered.
        SetDesired(positionBytes);

        TaskCompletionSource tcs;
        lock (_lock)
        {
            // Once the filler has died, no chunk will ever arrive, so new waits fault at once
            // instead of hanging.
            if (_fillerError is not null) return Task.FromException(_fillerError);
            if (IsSatisfied(index)) return Task.CompletedTask;
            // Continuations run asynchronously so completing waiters on the filler thread never
            // runs consumer code inline on that thread.
            tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add((index, tcs));
        }

        // The registration is disposed once the wait ends. A cancelled waiter stays in _waiters
        // until a fill or Dispose removes it; TrySetResult on it is then a no-op.
        var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        _ = tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return tcs.Task;
    }

    private bool IsSatisfied(long index)
    {
        // An index past the proven end counts as satisfied, so waiting beyond the end of the track
        // returns rather than blocking forever.
        return _chunks.ContainsKey(index) ||
               (_totalBytes >= 0 && index * _chunkBytes >= _totalBytes);
    }

    private void FillLoop()
    {
        try
        {
            while (!_disposed)
            {
                long next = FindNextMissing();
                if (next < 0)
                {
                    // Sleeps until SetDesired, Pin or Dispose signals; with nothing missing the
                    // thread uses no CPU.
                    _wake.WaitOne();
                    continue;
                }
                FillChunk(next);
            }
        }
        catch (Exception ex)
        {
            // A failure while disposing is not reported.
            if (_disposed) return;

            // Every exception from the decoder is terminal for the cache: waiters fault, later
            // waits fault, and the owner is told through FillerFailed.
            AsioDiagnosticLog.Line($"[MiCo-Cache] filler failed: {ex}");
            List<(long, TaskCompletionSource)> waiters;
            lock (_lock)
            {
                _fillerError = ex;
                waiters = [.. _waiters];
                _waiters.Clear();
            }
            // Waiters are completed outside the lock, so their continuations cannot deadlock
            // against TryCopy or WaitForAsync.
            foreach ((_, TaskCompletionSource tcs) in waiters) tcs.TrySetException(ex);
            FillerFailed?.Invoke(ex);
        }
    }

    private long FindNextMissing()
    {
        long desired = Volatile.Read(ref _desiredIndex);
        lock (_lock)
        {
            // Until the end is known the scan is unbounded by length; it is still limited by the
            // prefetch window and pin range.
            long lastIndex = _totalBytes >= 0 ? (_totalBytes - 1) / _chunkBytes : long.MaxValue;

            // Read head (and a few chunks ahead) first: playback must not stall behind an
            // Exclusive snapshot.
            for (long index = desired; index <= desired + _prefetchAheadChunks && index <= lastIndex; index++)
            {
                if (!_chunks.ContainsKey(index)) return index;
            }

            // The pinned range is only scanned once the read-head window is fully resident.
            if (_pinFromIndex >= 0)
            {
                for (long index = _pinFromIndex; index <= _pinToIndex && index <= lastIndex; index++)
                {
                    if (!_chunks.ContainsKey(index)) return index;
                }
            }
            return -1;
        }
    }

    private void FillChunk(long index)
    {
        long chunkStart = index * _chunkBytes;
        // Sequential fills skip the seek: after filling chunk N the decoder already sits at the
        // start of chunk N+1.
        if (_decoder.PositionBytes != chunkStart) SeekWithPreroll(chunkStart);
        // A seek that lands elsewhere is only logged; the chunk is still filled from wherever the
        // decoder stands.
        if (_decoder.PositionBytes != chunkStart)
        {
            AsioDiagnosticLog.Line($"[MiCo-Cache] decoder landed at {_decoder.PositionBytes} for chunk start {chunkStart}");
        }

        byte[] data = new byte[_chunkBytes];
        // If the decoder landed past chunkStart, the leading bytes stay zero and count as valid;
        // if it landed before, the clamp to 0 makes the data start misaligned with the chunk.
        int length = (int)Math.Clamp(_decoder.PositionBytes - chunkStart, 0, _chunkBytes);
        bool reachedEnd = false;
        while (length < _chunkBytes)
        {
            int read = _decoder.Read(data.AsSpan(length));
            if (read == 0)
            {
                reachedEnd = true;
                break;
            }
            length += read;
        }

        List<(long, TaskCompletionSource)>? satisfied = null;
        lock (_lock)
        {
            // A chunk already present is kept; the freshly decoded copy is dropped and not counted
            // toward _cachedBytes.
            if (!_chunks.ContainsKey(index))
            {
                _chunks[index] = new Chunk(data, length);
                _cachedBytes += length;
            }
            if (reachedEnd)
            {
                long end = chunkStart + length;
                // The end only ever moves earlier; a shorter read seen later wins over a longer
                // one seen first.
                if (_totalBytes < 0 || end < _totalBytes) _totalBytes = end;
            }
            // Eviction runs after the insert, so the new chunk is counted before anything is
            // dropped.
            EvictIfNeeded();
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _waiters.Count - 1; i >= 0; i--)
            {
                if (IsSatisfied(_waiters[i].Index))
                {
                    (satisfied ??= []).Add(_waiters[i]);
                    _waiters.RemoveAt(i);
                }
            }
        }
        if (satisfied is not null)
        {
            foreach ((_, TaskCompletionSource tcs) in satisfied) tcs.TrySetResult();
        }
    }

    // Seeks a pre-roll ahead of the target, then decodes forward and discards up to the target.
    private void SeekWithPreroll(long targetBytes)
    {
        // Seeking earlier than the target gives the decoder and resampler time to settle before
        // the bytes that will be kept; near the start the pre-roll clamps to 0.
        long preroll = Math.Max(0, targetBytes - _seekPrerollBytes);
        // On a failed seek the decoder reports end of stream, so the following read returns
        // nothing and the chunk ends up empty and marks the end.
        if (!_decoder.SeekTo(preroll)) return;

        long remaining = targetBytes - _decoder.PositionBytes;
        if (remaining <= 0) return;

        // The discard buffer is at most one chunk, so a long pre-roll reuses it instead of
        // allocating the full distance.
        byte[] discard = new byte[(int)Math.Min(remaining, _chunkBytes)];
        while (remaining > 0)
        {
            int read = _decoder.Read(discard.AsSpan(0, (int)Math.Min(remaining, discard.Length)));
            if (read == 0) break;
            remaining -= read;
        }
    }

    // Caller holds _lock. Drops chunks farthest from the read head first (pinned chunks and the
    // read head's prefetch window are protected so an undersized cap cannot thrash the chunk
    // being read), until under budget.
    private void EvictIfNeeded()
    {
        long desired = Volatile.Read(ref _desiredIndex);
        // At least one chunk always stays, even when a single chunk exceeds the budget.
        while (_cachedBytes > _maxCachedBytes && _chunks.Count > 1)
        {
            long victim = -1;
            long victimDistance = -1;
            foreach (long index in _chunks.Keys)
            {
                bool pinned = _pinFromIndex >= 0 && index >= _pinFromIndex && index <= _pinToIndex;
                bool aheadOfReader = index >= desired && index <= desired + _prefetchAheadChunks;
                if (pinned || aheadOfReader) continue;
                long distance = Math.Abs(index - desired);
                // Ties keep the first key found; ahead and behind the head are treated alike by
                // absolute distance.
                if (distance > victimDistance) { victimDistance = distance; victim = index; }
            }
            // When every chunk is protected the loop stops, so memory may exceed the budget while
            // the pin or prefetch window is larger than it.
            if (victim < 0) break;
            _cachedBytes -= _chunks[victim].Length;
            _chunks.Remove(victim);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The volatile flag is seen by the filler loop, and by the catch block, which then stays
        // silent instead of reporting a failure.
        _disposed = true;
        _wake.Set();

        // A decode/read already in flight can outlive Dispose by whatever one FFmpeg call
        // takes, so wait for the filler to notice _disposed and stop; only touch the decoder
        // once it is gone. Should it still be wedged past the timeout, leak the decoder rather
        // than blocking the app or racing its teardown.
        bool fillerStopped = _filler.Join(FillerJoinTimeout);

        List<(long, TaskCompletionSource)> waiters;
        lock (_lock)
        {
            waiters = [.. _waiters];
            _waiters.Clear();
            // Cleared under the lock so a TryCopy racing with disposal sees either the old chunks
            // or none.
            _chunks.Clear();
            _cachedBytes = 0;
        }
        // Pending waits are cancelled rather than faulted, since disposal is not a decoding
        // failure.
        foreach ((_, TaskCompletionSource tcs) in waiters) tcs.TrySetCanceled();

        if (fillerStopped) _decoder.Dispose();
        else AsioDiagnosticLog.Line("[MiCo-Cache] filler did not stop in time; decoder left undisposed");
        // Disposed last, after the join, so a still-running filler's WaitOne can throw
        // ObjectDisposedException; that lands in its catch, which stays quiet once _disposed is
        // set.
        _wake.Dispose();
    }

    private sealed class Chunk
    {
        public readonly byte[] Data;
        public readonly int Length;

        public Chunk(byte[] data, int length)
        {
            Data = data;
            Length = length;
        }
    }
}
