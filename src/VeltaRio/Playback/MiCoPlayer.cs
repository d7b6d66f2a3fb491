/*
 * Builds and owns one playback pipeline per opened file and routes every transport, seek and loop
 * call through it. OpenAsync decodes into a PcmChunkCache and wraps that in a LoopingAudioSource
 * and then a StretchingAudioSource. It hands the stretch to the caller's audio sink and creates a
 * MediaClock that reads through a tempo-scaled wrapper of that sink; video, when present, is bound
 * to the same clock. Opens are serialized by a semaphore and numbered by a generation counter, so
 * a newer Open or Close makes an older open abandon its work and dispose what it built. Events
 * from the source, cache and sink are posted to the constructing thread's synchronization context
 * before they touch player state.
 */
using VeltaRio.Configuration;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;

namespace VeltaRio.Playback;

/// <summary>
/// Facade that wires the core playback pipeline together: decoder -> pre-decoded cache with
/// A-B loop -> tempo/pitch stretch -> audio sink clock -> optional video. The UI only talks to this type.
/// The clock-owning output sink is created by the caller (MCI, ASIO, WASAPI, or MME) so this class
/// stays independent of which backend is loaded.
/// </summary>
public sealed class MiCoPlayer : IDisposable
{
    /// <summary>
    /// Receives the stretched audio and drives the clock; the player disposes it in Dispose even
    /// though the caller created it.
    /// </summary>
    private readonly IAudioSink _sink;
    private readonly IVideoSink? _videoSink;
    /// <summary>
    /// Captured at construction; when null, posted handlers run inline on whatever thread raised
    /// the event.
    /// </summary>
    private readonly SynchronizationContext? _ownerContext;
    /// <summary>
    /// The pipeline fields below are assigned only once an open has fully succeeded, and OpenAsync
    /// builds into locals until then. _videoSource is the exception: TryOpenVideoAsync sets it
    /// during the open.
    /// </summary>
    private PcmChunkCache? _cache;
    private LoopingAudioSource? _source;
    private StretchingAudioSource? _stretch;
    private FFmpegVideoDecoder? _videoSource;
    private VobNavigationTimeline? _vobTimeline;
    private MediaClock? _clock;
    /// <summary>
    /// Wraps _sink so the clock reads output position scaled by tempo; OpenAsync sets its tempo
    /// directly, and after that rate segments from the stretch keep it current.
    /// </summary>
    private readonly TempoScaledSink _clockSink;
    /// <summary>
    /// Lets only one OpenAsync body run at a time; waiting callers queue behind it.
    /// </summary>
    private readonly SemaphoreSlim _openGate = new(1, 1);
    private double _tempo = 1.0;
    private double _pitchCents;
    private PlaybackState _state = PlaybackState.Idle;
    /// <summary>
    /// Bumped by every OpenAsync call before it waits on the gate, and by Close; an open whose
    /// captured number no longer matches treats itself as superseded.
    /// </summary>
    private int _openGeneration;
    private bool _disposed;
    /// <summary>
    /// Loop points and options live here and are pushed into the source by ApplyLoop, so they can
    /// be set before the source exists.
    /// </summary>
    private TimeSpan? _loopStart;
    private TimeSpan? _loopEnd;
    private bool _loopEnabled;
    private TimeSpan _loopGap;
    private int _loopRepeatCount;
    /// <summary>
    /// Bumped on every SyncVideoAndClock so a delayed hold release scheduled by an earlier sync is
    /// ignored.
    /// </summary>
    private int _videoHoldGeneration;

    public MiCoPlayer(IAudioSink sink, IVideoSink? videoSink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _clockSink = new TempoScaledSink(sink);
        _videoSink = videoSink;
        // Captured here, so construct the player on the thread whose context should run event
        // handlers.
        _ownerContext = SynchronizationContext.Current;
        _sink.PlaybackStopped += OnSinkPlaybackStopped;
        _sink.ErrorOccurred += OnSinkError;
    }

    public PlaybackState State => _state;
    public bool HasVideo => _videoSource != null;
    public string? CurrentPath { get; private set; }
    public TimeSpan Duration => _source?.Duration ?? TimeSpan.Zero;
    /// <summary>
    /// Reads the clock rather than the source, because the source is decoded ahead of what is
    /// heard, as the lead logged in LogTempoState shows.
    /// </summary>
    public TimeSpan Position => _source != null && _clock != null ? _clock.Now : TimeSpan.Zero;

    public double Volume
    {
        get => _sink.Volume;
        set => _sink.Volume = value;
    }

    /// <summary>
    /// アプリ独自テンポ 0.25〜2.0。WASAPI/ASIO/MCI共通でStretchingAudioSource経由。音程は変えない。
    /// </summary>
    public double Tempo
    {
        get => _tempo;
        set
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Example: a value of 3.0 becomes 2.0, and 0.1 becomes 0.25; a change below the
            // tolerance returns early, so nothing is logged or reapplied.
            var clamped = Math.Clamp(value, 0.25, 2.0);
            if (Math.Abs(clamped - _tempo) < 0.000001)
            {
                return;
            }

            _tempo = clamped;
            _stretch?.SetTempo(clamped);
            // While a stretch exists the clock's tempo is updated only through RateSegmentStarted,
            // so the clock changes rate when audio at the new rate actually begins rather than
            // when the property is set.
            if (_stretch == null)
            {
                _clockSink.SetTempo(clamped);
            }
            LogTempoState($"tempo set to {clamped:F3}");
        }
    }

    /// <summary>
    /// アプリ独自ピッチ -1200〜+1200 cent。Tempoと相互に影響しない。
    /// </summary>
    public double PitchCents
    {
        get => _pitchCents;
        set
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var clamped = Math.Clamp(value, -1200.0, 1200.0);
            // Pitch only goes to the stretch and never to the clock sink, since it does not change
            // how fast media time advances.
            if (Math.Abs(clamped - _pitchCents) < 0.01)
            {
                return;
            }

            _pitchCents = clamped;
            _stretch?.SetPitchCents(clamped);
            LogTempoState($"pitch set to {clamped:F1}cent");
        }
    }

    public event EventHandler<PlaybackState>? StateChanged;
    public event EventHandler? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<Exception>? ErrorOccurred;
    public event EventHandler? LoopChanged;

    public TimeSpan? LoopStart => _loopStart;
    public TimeSpan? LoopEnd => _loopEnd;
    public bool LoopEnabled => _loopEnabled;
    /// <summary>
    /// Both points must be set and A must be strictly before B, so equal points never form a loop.
    /// </summary>
    public bool HasValidLoop => _loopStart.HasValue && _loopEnd.HasValue && _loopStart.Value < _loopEnd.Value;

    public async Task OpenAsync(string path, TimeSpan? startPosition = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Incremented before waiting on the gate, so a queued newer call immediately marks the
        // running older open as superseded, and that open notices at its next check.
        var generation = ++_openGeneration;
        // Continuations resume on the owner context because the rest of the method reads and
        // writes fields and raises events that other owner-thread calls share.
        await _openGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        PcmChunkCache? cache = null;
        LoopingAudioSource? source = null;
        StretchingAudioSource? stretch = null;
        VobNavigationTimeline? vobTimeline = null;
        var openTimer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            ThrowIfOpenSuperseded(generation);
            // The previous file's pipeline, loop points and video are torn down inside the gate
            // before anything new is built.
            CloseCore();
            SetState(PlaybackState.Loading);
            var requiredChannels = _sink.RequiredChannels;
            await _sink.PrepareAsync(cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfOpenSuperseded(generation);

            // VOBU map scan is decode/IO heavy — run off the owner thread.
            vobTimeline = await Task.Run(
                    () => VobNavigationTimeline.TryStart(new[] { path }),
                    cancellationToken)
                .ConfigureAwait(true);
            ThrowIfOpenSuperseded(generation);
            try
            {
                // PcmDecoder background scan + cache fill initial buffer: off the owner thread.
                cache = await Task
                    .Run(
                        () => new PcmChunkCache(
                            new PcmDecoder(path, _sink.ResolvePlaybackRate, requiredChannels, vobTimeline),
                            AppDefaults.CacheChunkLength,
                            536870912L,
                            10,
                            AppDefaults.CacheSeekPreroll),
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged; any other construction failure is wrapped
                // with the path so callers can tell open failures from other errors.
                throw;
            }
            catch (Exception ex)
            {
                throw new MediaSourceOpenException(path, ex);
            }
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfOpenSuperseded(generation);
            // Subscribed only after the supersede check; every failure path below unsubscribes
            // again through DisposeIfNotAdopted.
            cache.FillerFailed += OnCacheFillerFailed;

            source = new LoopingAudioSource(cache, AppDefaults.LoopEdgeFade);
            SubscribeSource(source);

            // Position is applied before output starts so the first audible chunk is the target chunk.
            var start = ClampTo(startPosition ?? TimeSpan.Zero, vobTimeline is not null ? TimeSpan.Zero : source.Duration);
            if (start > TimeSpan.Zero)
            {
                source.Seek(start);
            }

            // The stretch and the clock sink both get the current tempo and pitch before the sink
            // is initialized, so the first audio and the first clock reading already use them.
            stretch = new StretchingAudioSource(source);
            stretch.SetTempo(_tempo);
            stretch.SetPitchCents(_pitchCents);
            stretch.RateSegmentStarted += OnStretchRateSegment;
            _clockSink.SetTempo(_tempo);
            await _sink.InitializeAsync(stretch).ConfigureAwait(true);
            ThrowIfOpenSuperseded(generation);
            // The clock must exist before TryOpenVideoAsync, which returns without video when
            // _clock is null. Reset(start) makes Position report the start before any output.
            _clock = new MediaClock(_clockSink);
            _clock.Reset(start);

            // The initial video open happens during preparation, before the user-visible "Ready" state.
            await TryOpenVideoAsync(path, start, generation, vobTimeline, cancellationToken).ConfigureAwait(true);

            // Wait for the initial chunk before starting output so playback does not begin on a
            // silent gap; sink start latency then covers only the remaining device lead.
            try
            {
                // Waits until the cache holds data at the source's byte position, which reflects
                // the seek above.
                await cache.WaitForAsync(source.PositionBytes, cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new MediaSourceOpenException(path, ex);
            }
            ThrowIfOpenSuperseded(generation);

            await _sink.StartAsync(cancellationToken).ConfigureAwait(true);
            // StartAsync may finish after a newer open or Close has begun, so the just-started
            // sink is stopped before giving up.
            if (IsOpenSuperseded(generation))
            {
                try { _sink.Stop(); } catch { }
                throw new MediaOpenSupersededException();
            }
            // This is the only point where the built objects become owned. Before it, failure
            // paths dispose them by comparing against these fields.
            _cache = cache;
            _stretch = stretch;
            _source = source;
            _vobTimeline = vobTimeline;
            CurrentPath = path;
            SetState(PlaybackState.Ready);
            AsioDiagnosticLog.Line($"[MiCo-Player] opened {path} in {openTimer.ElapsedMilliseconds}ms " +
                $"hasVideo={HasVideo} " +
                $"format={source.Format.SampleRate}Hz/{source.Format.Channels}ch/{source.Format.SampleType}");
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }
        catch (MediaOpenSupersededException)
        {
            // A superseded open only disposes what it built and leaves state and events to the
            // newer call.
            DisposeIfNotAdopted(cache, source, stretch, vobTimeline);
            throw;
        }
        catch (Exception ex) when (IsOpenSuperseded(generation))
        {
            DisposeIfNotAdopted(cache, source, stretch, vobTimeline);
            AsioDiagnosticLog.Line($"[MiCo-Player] stale open failed after being superseded: {ex.GetType().Name}: {ex.Message}");
            throw new MediaOpenSupersededException();
        }
        catch (Exception)
        {
            DisposeIfNotAdopted(cache, source, stretch, vobTimeline);
            // A real failure also clears what was already adopted, including the video decoder set
            // by TryOpenVideoAsync and any loop points.
            CleanupSource();
            CurrentPath = null;
            SetState(PlaybackState.Error);
            throw;
        }
        finally
        {
            // Released on every path, including cancellation, so queued opens can proceed.
            _openGate.Release();
        }
    }

    private void SubscribeSource(LoopingAudioSource source)
    {
        source.LoopWrapped += OnSourceLoopWrapped;
        source.LoopCompleted += OnSourceLoopCompleted;
        source.DataResumed += OnSourceDataResumed;
    }

    /// <summary>
    /// Forwards each rate change so the clock's tempo follows the audio from the point where the
    /// stretch starts producing it.
    /// </summary>
    private void OnStretchRateSegment(StretchingAudioSource.RateSegment segment)
    {
        _clockSink.ApplyRateSegment(segment);
    }

    private void UnsubscribeSource(LoopingAudioSource source)
    {
        source.LoopWrapped -= OnSourceLoopWrapped;
        source.LoopCompleted -= OnSourceLoopCompleted;
        source.DataResumed -= OnSourceDataResumed;
    }

    /// <summary>
    /// Each object is disposed only if it was not adopted into the matching field, so nothing is
    /// disposed twice. Handlers are detached first so disposed objects cannot post back into the
    /// player.
    /// </summary>
    private void DisposeIfNotAdopted(PcmChunkCache? cache, LoopingAudioSource? source, StretchingAudioSource? stretch, VobNavigationTimeline? vobTimeline)
    {
        if (stretch != null && !ReferenceEquals(stretch, _stretch))
        {
            stretch.RateSegmentStarted -= OnStretchRateSegment;
            stretch.Dispose();
        }

        if (source != null && !ReferenceEquals(source, _source))
        {
            UnsubscribeSource(source);
            source.Dispose();
        }

        if (cache != null && !ReferenceEquals(cache, _cache))
        {
            cache.FillerFailed -= OnCacheFillerFailed;
            cache.Dispose();
        }

        if (vobTimeline != null && !ReferenceEquals(vobTimeline, _vobTimeline))
        {
            vobTimeline.Dispose();
        }
    }

    /// <summary>
    /// Disposal also counts as superseded, so an open in progress stops at its next check after
    /// Dispose.
    /// </summary>
    private bool IsOpenSuperseded(int generation) => _disposed || generation != _openGeneration;

    private void ThrowIfOpenSuperseded(int generation)
    {
        if (IsOpenSuperseded(generation))
        {
            throw new MediaOpenSupersededException();
        }
    }

    /// <summary>
    /// Adds video to an open in progress. It returns silently when there is no video sink or clock,
    /// or when TryOpen yields null. Cancellation and supersede propagate, and any other failure is
    /// logged and swallowed so the open continues audio-only.
    /// </summary>
    private async Task TryOpenVideoAsync(
        string path,
        TimeSpan startPosition,
        int generation,
        VobNavigationTimeline? vobTimeline,
        CancellationToken cancellationToken)
    {
        if (_videoSink == null || _clock == null)
        {
            return;
        }
        FFmpegVideoDecoder? videoSource = null;
        try
        {
            var hwDevice = _videoSink.HardwareDecodeDevice;
            videoSource = await Task.Run(
                    () => FFmpegVideoDecoder.TryOpen(path, hwDevice, vobTimeline),
                    cancellationToken)
                .ConfigureAwait(true);
            if (videoSource == null)
            {
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (IsOpenSuperseded(generation))
            {
                videoSource.Dispose();
                throw new MediaOpenSupersededException();
            }

            // Adopted into the field before seeking and initializing the sink, so a failure in
            // either is cleaned up by CleanupVideoSource.
            _videoSource = videoSource;
            if (startPosition > TimeSpan.Zero)
            {
                videoSource.Seek(startPosition);
            }
            _videoSink.Initialize(videoSource, _clock);
        }
        catch (MediaOpenSupersededException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // A decoder that was never adopted is disposed here; an adopted one is disposed by
            // CleanupVideoSource.
            if (!ReferenceEquals(videoSource, _videoSource))
            {
                videoSource?.Dispose();
            }
            CleanupVideoSource();
            throw;
        }
        catch (Exception ex)
        {
            // Video is optional; audio playback continues.
            AsioDiagnosticLog.Line($"[MiCo-Player] video open failed, continuing audio-only: {ex.GetType().Name}: {ex.Message}");
            if (!ReferenceEquals(videoSource, _videoSource))
            {
                videoSource?.Dispose();
            }
            CleanupVideoSource();
        }
    }

    public void Close()
    {
        // Bumping the generation makes any OpenAsync still in flight treat itself as superseded,
        // even though Close does not wait on the gate.
        _openGeneration++;
        CloseCore();
    }

    private void CloseCore()
    {
        // Nothing is open and nothing is loading, so there is nothing to tear down.
        if (_state == PlaybackState.Idle && _source == null)
        {
            return;
        }

        try
        {
            // Ready counts too: OpenAsync has already started the sink.
            if (_state is PlaybackState.Ready or PlaybackState.Playing or PlaybackState.Paused)
            {
                // The state is set to Stopped before the sink is stopped, so a PlaybackStopped
                // event caused by this stop is ignored by HandleSinkPlaybackStopped instead of
                // being reported as end of media.
                SetState(PlaybackState.Stopped);
                _sink.Stop();
            }
        }
        catch
        {
            // Teardown should continue even if the device is already gone.
        }

        CleanupSource();
        CurrentPath = null;
        SetState(PlaybackState.Idle);
    }

    /// <summary>
    /// Disposes outer stages before what they read from: stretch, source, video, cache, then
    /// timeline. Loop points belong to one file, so they are cleared here, and LoopChanged is
    /// raised only if any point or the enabled flag was set.
    /// </summary>
    private void CleanupSource()
    {
        if (_stretch != null)
        {
            _stretch.RateSegmentStarted -= OnStretchRateSegment;
            _stretch.Dispose();
            _stretch = null;
        }
        if (_source != null)
        {
            UnsubscribeSource(_source);
            _source.Dispose();
            _source = null;
        }
        var hadLoop = _loopStart.HasValue || _loopEnd.HasValue || _loopEnabled;
        _loopStart = null;
        _loopEnd = null;
        _loopEnabled = false;
        if (hadLoop)
        {
            LoopChanged?.Invoke(this, EventArgs.Empty);
        }
        CleanupVideoSource();
        if (_cache != null)
        {
            _cache.FillerFailed -= OnCacheFillerFailed;
            _cache.Dispose();
            _cache = null;
        }
        if (_vobTimeline != null)
        {
            _vobTimeline.Dispose();
            _vobTimeline = null;
        }
    }

    private void CleanupVideoSource()
    {
        try
        {
            // The video sink is stopped before its decoder is disposed; a failed stop is ignored.
            _videoSink?.Stop();
        }
        catch
        {
            // Video teardown must not block audio playback.
        }
        _videoSource?.Dispose();
        _videoSource = null;
    }

    public void Play()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source == null)
        {
            return;
        }

        if (_state == PlaybackState.Playing)
        {
            return;
        }

        // Resuming from outside an enabled loop first jumps to A, so playback always starts inside
        // the loop.
        if (_loopEnabled && _loopStart is { } loopStartForPlay && IsOutsideLoop(Position))
        {
            JumpTo(loopStartForPlay);
        }
        // Each Play restarts the repeat count, so the configured number of repeats starts over.
        _source.ResetRepeatCount();
        _sink.Start();
        // The sink is started before the clock is unpaused. Video starts only when a decoder
        // exists.
        _clock?.NotifyPaused(false);
        if (_videoSource != null)
        {
            _videoSink?.Start();
        }
        SetState(PlaybackState.Playing);
    }

    public void Pause()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only a playing player can pause, so pausing again, or pausing while stopped, is a no-op.
        if (_state != PlaybackState.Playing)
        {
            return;
        }

        _sink.Pause();
        _clock?.NotifyPaused(true);
        if (_videoSource != null)
        {
            _videoSink?.Pause();
        }
        SetState(PlaybackState.Paused);
    }

    public void Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source == null)
        {
            return;
        }

        if (_state is PlaybackState.Idle or PlaybackState.Loading)
        {
            return;
        }

        // As in CloseCore, the state changes before the sink stops so the resulting stop event is
        // not treated as end of media.
        SetState(PlaybackState.Stopped);
        _sink.Stop();
        _clock?.NotifyPaused(true);
        // Media Player Classic convention: Stop resets to the beginning.
        RewindToStart();
    }

    /// <summary>
    /// Logs timing for tempo and pitch changes. Lead is source position minus clock; for example,
    /// 10.250s minus 10.000s logs 250.0ms of audio decoded but not yet heard.
    /// </summary>
    private void LogTempoState(string reason)
    {
        if (_source == null || _clock == null)
        {
            return;
        }

        var clock = _clock.Now;
        var sourcePos = _source.Position;
        AsioDiagnosticLog.Line("[MiCo-Tempo] " + reason +
            $": clock={clock.TotalSeconds:F3}s innerPos={sourcePos.TotalSeconds:F3}s " +
            $"lead={(sourcePos - clock).TotalMilliseconds:F1}ms out={(_stretch?.Position ?? TimeSpan.Zero).TotalSeconds:F3}s " +
            $"sinkReal={_sink.OutputPosition.TotalSeconds:F3}s sinkScaled={_clockSink.OutputPosition.TotalSeconds:F3}s " +
            $"tempo={_tempo:F3} pitch={_pitchCents:F1}cent state={_state}");
    }

    /// <summary>
    /// Seeks through the stretch when it exists, and falls back to the source only when there is no
    /// stretch.
    /// </summary>
    private void SeekSource(TimeSpan target)
    {
        if (_stretch != null)
        {
            _stretch.Seek(target);
            return;
        }
        _source?.Seek(target);
    }

    private void RewindToStart()
    {
        // Video is stopped before its decoder seeks, and the current frame is rendered afterwards,
        // so the first frame is shown while stopped.
        if (_videoSource != null)
        {
            _videoSink?.Stop();
        }
        SeekSource(TimeSpan.Zero);
        _videoSource?.Seek(TimeSpan.Zero);
        _clock?.Reset(TimeSpan.Zero);
        if (_videoSource != null)
        {
            _videoSink?.RenderCurrentFrame();
        }
    }

    /// <summary>
    /// Relative seek that also starts playback from Paused or Stopped. Example: at 12s a delta of
    /// -5s seeks to 7s. When SeekCore rejects the seek, playback is not started.
    /// </summary>
    public void JumpBy(TimeSpan delta)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!SeekCore(Position + delta))
        {
            return;
        }

        if (_state != PlaybackState.Playing)
        {
            Play();
        }
    }

    public void SeekTo(TimeSpan position)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unlike JumpBy, this keeps the current play state.
        SeekCore(position);
    }

    /// <summary>
    /// Returns false when nothing is open or an open is in progress. The target is clamped to the
    /// file, then to an enabled loop. Example: with loop 10s–20s, 25s becomes 20s and 5s becomes
    /// 10s.
    /// </summary>
    private bool SeekCore(TimeSpan position)
    {
        if (_source == null || _clock == null)
        {
            return false;
        }

        if (_state is PlaybackState.Idle or PlaybackState.Loading)
        {
            return false;
        }

        var target = ClampToFile(position);
        if (_loopEnabled && _loopStart is { } loopStart && _loopEnd is { } loopEnd)
        {
            if (target < loopStart)
            {
                target = loopStart;
            }
            if (target >= loopEnd)
            {
                target = loopEnd;
            }
        }

        // Any explicit seek restarts the loop's repeat count.
        _source.ResetRepeatCount();
        JumpTo(target);
        return true;
    }

    private TimeSpan ClampToFile(TimeSpan position)
    {
        return ClampTo(position, Duration);
    }

    /// <summary>
    /// A duration of zero or less is treated as unknown and only the lower bound applies. Example:
    /// with 60s, 75s becomes 60s; with zero, 75s stays 75s; -2s always becomes 0.
    /// </summary>
    private static TimeSpan ClampTo(TimeSpan position, TimeSpan duration)
    {
        if (position < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }
        return duration > TimeSpan.Zero && position > duration ? duration : position;
    }

    private void JumpTo(TimeSpan target)
    {
        if (_source == null || _clock == null)
        {
            return;
        }

        var before = Position;
        // EndSeek is in a finally block so the sink never stays in seek mode if the source seek or
        // the video sync throws.
        _sink.BeginSeek();
        long totalMs;
        try
        {
            SeekSource(target);
            totalMs = SyncVideoAndClock(target);
        }
        finally
        {
            _sink.EndSeek();
        }
        AsioDiagnosticLog.Line($"[MiCo-Jump] from={before.TotalSeconds:F3}s to={target.TotalSeconds:F3}s " +
            $"total={totalMs}ms state={_state} sinkLatency={_sink.OutputLatency.TotalMilliseconds:F1}ms");
    }

    /// <summary>
    /// Keeps video timing on the same clock basis as audio for any explicit user/system seek.
    /// </summary>
    /// <param name="target">Post-seek video target (actual media position).</param>
    /// <param name="clockTarget">Optional playback-clock override. Used by pre-roll style loop wraps.</param>
    /// <param name="holdVideoFor">
    /// When positive and currently playing, temporarily treat the clock as paused while the audio pipeline catches
    /// up, then resume once the delay elapses. This keeps video from running away during pre-roll.
    /// </param>
    private long SyncVideoAndClock(TimeSpan target, TimeSpan? clockTarget = null, TimeSpan holdVideoFor = default)
    {
        // Seeks video to target, resets the clock to clockTarget or target, and pauses the clock
        // only while playing. Example: a wrap with start 10s and gap 2s seeks video to 10s, resets
        // the clock to 8s, and holds it paused until a release posted after 2s.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var generation = ++_videoHoldGeneration;
        // Holding applies only while playing; otherwise the clock's pause state is left alone.
        var shouldHoldVideo = holdVideoFor > TimeSpan.Zero && _state == PlaybackState.Playing;
        if (_videoSource != null)
        {
            _videoSink?.BeginSeek();
        }
        try
        {
            _videoSource?.Seek(target);
            if (_state == PlaybackState.Playing)
            {
                _clock?.NotifyPaused(shouldHoldVideo);
            }
            _clock?.Reset(clockTarget ?? target);
        }
        finally
        {
            if (_videoSource != null)
            {
                _videoSink?.EndSeek();
            }
        }
        if (shouldHoldVideo)
        {
            // The delay completes on the thread pool, so the release is posted to the owner. The
            // generation captured above lets a later sync cancel it.
            _ = Task.Delay(holdVideoFor).ContinueWith(
                _ => PostToOwner(() => ReleaseVideoHold(generation)));
        }
        return timer.ElapsedMilliseconds;
    }

    private void ReleaseVideoHold(int generation)
    {
        // Ignored after Dispose, or when a newer sync has run since this hold was scheduled.
        if (_disposed || generation != _videoHoldGeneration)
        {
            return;
        }

        // Unpauses only if still playing, so a Pause made during the hold is not undone.
        if (_state == PlaybackState.Playing)
        {
            _clock?.NotifyPaused(false);
        }
    }

    public void SetLoopOptions(TimeSpan gap, int repeatCount)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Negative inputs become zero, and the options take effect on any current loop
        // immediately.
        _loopGap = gap < TimeSpan.Zero ? TimeSpan.Zero : gap;
        _loopRepeatCount = Math.Max(0, repeatCount);
        ApplyLoop();
    }

    /// <summary>
    /// Restores saved loop points for the open file. Each point must lie within the file; if the
    /// pair is not valid, both are dropped and the loop stays disabled. It returns without effect
    /// when nothing is open, and CleanupSource clears points on every open, so call it after
    /// OpenAsync. Example: start 30s, end 10s clears both.
    /// </summary>
    public void RestoreLoop(TimeSpan? start, TimeSpan? end, bool enabled)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source == null)
        {
            return;
        }
        _loopStart = start.HasValue && IsWithinFile(start.Value) ? start.Value : null;
        _loopEnd = end.HasValue && IsWithinFile(end.Value) ? end.Value : null;
        if (!HasValidLoop)
        {
            _loopStart = null;
            _loopEnd = null;
        }
        _loopEnabled = enabled && HasValidLoop;
        ApplyLoop();
    }

    public void SetLoopStartHere()
    {
        // Uses the clock position, which is what is currently heard.
        SetLoopPoint(LoopPoint.Start, Position);
    }

    public void SetLoopEndHere()
    {
        SetLoopPoint(LoopPoint.End, Position);
    }

    /// <summary>
    /// Moves an existing A or B point by <paramref name="delta"/>. No-ops if unset.
    /// </summary>
    public void AdjustLoopPoint(LoopPoint point, TimeSpan delta)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var current = point == LoopPoint.Start ? _loopStart : _loopEnd;
        // Adjusting an unset point does nothing rather than creating one.
        if (current is not { } value)
        {
            return;
        }

        SetLoopPoint(point, value + delta);
    }

    /// <summary>
    /// Rejected values are dropped silently, with no LoopChanged. Either point may be set while the
    /// other is unset, but a point may not reach or cross the other one. Example: with B at 20s,
    /// setting A to 20s or 25s is ignored.
    /// </summary>
    private void SetLoopPoint(LoopPoint point, TimeSpan value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source == null)
        {
            return;
        }

        if (!IsWithinFile(value))
        {
            return;
        }

        if (point == LoopPoint.Start)
        {
            if (_loopEnd is { } currentEnd && value >= currentEnd)
            {
                return;
            }
            _loopStart = value;
        }
        else
        {
            if (_loopStart is { } currentStart && value <= currentStart)
            {
                return;
            }
            _loopEnd = value;
        }

        ApplyLoop();
    }

    public void ToggleLoop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_source == null)
        {
            return;
        }

        // Disabling keeps A and B and leaves the position where it is.
        if (_loopEnabled)
        {
            _loopEnabled = false;
            ApplyLoop();
            return;
        }

        if (!HasValidLoop)
        {
            return;
        }

        _loopEnabled = true;
        ApplyLoop();
        // After enabling, a position outside A–B jumps to A so the loop takes effect at once.
        if (IsOutsideLoop(Position))
        {
            JumpTo(_loopStart!.Value);
        }
    }

    /// <summary>
    /// Works even when nothing is open; ApplyLoop then skips the source but still logs and raises
    /// LoopChanged.
    /// </summary>
    public void ClearLoop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _loopStart = null;
        _loopEnd = null;
        _loopEnabled = false;
        ApplyLoop();
    }

    public void ClearLoopPoint(LoopPoint point)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (point == LoopPoint.Start)
        {
            if (_loopStart == null)
            {
                return;
            }
            _loopStart = null;
        }
        else
        {
            if (_loopEnd == null)
            {
                return;
            }
            _loopEnd = null;
        }

        // Removing either point always disables the loop, because one point alone cannot form a
        // loop.
        _loopEnabled = false;
        ApplyLoop();
    }

    /// <summary>
    /// Negative values are always rejected. With a VobNavigationTimeline any non-negative value is
    /// accepted, matching OpenAsync, which does not clamp to a duration in that case. An unknown
    /// duration of zero or less also accepts any non-negative value.
    /// </summary>
    private bool IsWithinFile(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
        {
            return false;
        }
        if (_vobTimeline != null)
        {
            return true;
        }
        var dur = Duration;
        return dur <= TimeSpan.Zero || value <= dur;
    }

    private bool IsOutsideLoop(TimeSpan position)
    {
        // False unless both points are set; B itself counts as outside, because the loop range
        // excludes its end.
        return _loopStart is { } loopStart && _loopEnd is { } loopEnd && (position < loopStart || position >= loopEnd);
    }

    /// <summary>
    /// Pushes the current loop state into the source. LoopChanged is raised on every call, even
    /// when nothing changed.
    /// </summary>
    private void ApplyLoop()
    {
        if (_source != null)
        {
            if (_loopEnabled && HasValidLoop)
            {
                _source.SetLoop(_loopStart!.Value, _loopEnd!.Value, _loopGap, _loopRepeatCount);
            }
            else
            {
                _source.ClearLoop();
            }
        }

        AsioDiagnosticLog.Line($"[MiCo-Loop] start={_loopStart?.TotalSeconds.ToString("F3") ?? "-"}s " +
            $"end={_loopEnd?.TotalSeconds.ToString("F3") ?? "-"}s " +
            $"enabled={_loopEnabled} gap={_loopGap.TotalSeconds:F1}s repeat={_loopRepeatCount}");
        LoopChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PostToOwner(Action action)
    {
        if (_ownerContext != null)
        {
            // Post is asynchronous, so the handler runs later and must re-check player state.
            _ownerContext.Post(_ => action(), null);
            return;
        }

        action();
    }

    /// <summary>
    /// These handlers run on the source, cache or sink's own threads and only forward to the owner
    /// context.
    /// </summary>
    private void OnSourceLoopWrapped(TimeSpan start, TimeSpan gap) => PostToOwner(() => HandleLoopWrapped(start, gap));
    private void OnSourceLoopCompleted() => PostToOwner(HandleLoopCompleted);
    private void OnSourceDataResumed(TimeSpan position) => PostToOwner(() => HandleDataResumed(position));
    private void OnSinkPlaybackStopped(object? sender, EventArgs e) => PostToOwner(HandleSinkPlaybackStopped);
    private void OnSinkError(object? sender, Exception ex) => PostToOwner(() => HandleError(ex));
    private void OnCacheFillerFailed(Exception ex) => PostToOwner(() => HandleError(ex));

    /// <summary>
    /// The audio has already wrapped in the source; this moves video and the clock to match. A wrap
    /// is ignored when the loop was disabled or the file was closed before the post ran.
    /// </summary>
    private void HandleLoopWrapped(TimeSpan start, TimeSpan gap)
    {
        if (_disposed || _source == null || !_loopEnabled)
        {
            return;
        }
        var clockBefore = _clock?.Now ?? TimeSpan.Zero;

        var totalMs = SyncVideoAndClock(
            target: start,
            clockTarget: start - gap,
            holdVideoFor: gap);
        AsioDiagnosticLog.Line("[MiCo-Wrap] to=" + $"{start.TotalSeconds:F3}s clockBefore={clockBefore.TotalSeconds:F3}s " +
            $"clockAfter={(_clock?.Now ?? TimeSpan.Zero).TotalSeconds:F3}s " +
            $"videoActual={_videoSource?.PostSeekActualPosition?.TotalSeconds.ToString("F3") ?? "-"}s " +
            $"sourcePos={_source.Position.TotalSeconds:F3}s state={_state} took={totalMs}ms");
    }

    private void HandleLoopCompleted()
    {
        // IsLoopFinished is checked again because the source may have been seeked or reset after
        // the event was raised.
        if (_disposed || _source == null || !_loopEnabled || _loopStart is not { } loopStart || !_source.IsLoopFinished)
        {
            return;
        }

        // Leaves the player paused at A after the last repeat; a player that was not playing is
        // only repositioned.
        if (_state == PlaybackState.Playing)
        {
            Pause();
        }
        JumpTo(loopStart);
        AsioDiagnosticLog.Line($"[MiCo-Loop] completed {_loopRepeatCount} repeat(s); paused at A={loopStart.TotalSeconds:F3}s");
    }

    private void HandleDataResumed(TimeSpan position)
    {
        if (_disposed || _source == null || _clock == null)
        {
            return;
        }
        // Outside Playing the clock is not resynced, so a paused or stopped position is left
        // unchanged.
        if (_state != PlaybackState.Playing)
        {
            return;
        }

        // Cache refill / seek resume can move the actual position without an explicit Seek API.
        // Keep the playback clock on file-relative media time; pre-roll stays a play-only feature.
        var oldClock = _clock.Now;
        _clock.Reset(position);
        AsioDiagnosticLog.Line($"[MiCo-Resync] data resumed at {position.TotalSeconds:F3}s; clock {oldClock.TotalSeconds:F3}s -> {position.TotalSeconds:F3}s");
    }

    private void HandleSinkPlaybackStopped()
    {
        // Only a stop while Playing counts as end of media. Stop, Pause and CloseCore change the
        // state before stopping the sink, so the events they cause return here.
        if (_disposed || _state != PlaybackState.Playing)
        {
            return;
        }
        RewindToStart();
        SetState(PlaybackState.Stopped);
        MediaEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops output and freezes the clock but leaves the pipeline in place; CloseCore or the next
    /// OpenAsync tears it down. Each stop has its own catch so one failing device does not block
    /// the rest.
    /// </summary>
    private void HandleError(Exception ex)
    {
        if (_disposed)
        {
            return;
        }

        try { _sink.Stop(); } catch { }
        _clock?.NotifyPaused(true);
        if (_videoSource != null)
        {
            try { _videoSink?.Stop(); } catch { }
        }
        SetState(PlaybackState.Error);
        ErrorOccurred?.Invoke(this, ex);
    }

    private void SetState(PlaybackState newState)
    {
        // StateChanged fires only on a real change, and runs synchronously on the calling thread.
        if (_state == newState)
        {
            return;
        }
        _state = newState;
        StateChanged?.Invoke(this, newState);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so posted handlers and pending hold releases that run later return early, and
        // an open in progress sees itself as superseded.
        _disposed = true;
        _sink.PlaybackStopped -= OnSinkPlaybackStopped;
        _sink.ErrorOccurred -= OnSinkError;
        // Sink events are detached before stopping so this stop cannot post a stale end of media;
        // the sink is disposed last, after the stages that feed it.
        try { _sink.Stop(); } catch { }
        CleanupSource();
        try { _sink.Dispose(); } catch { }
    }
}
