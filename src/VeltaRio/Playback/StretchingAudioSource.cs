using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;

namespace VeltaRio.Playback;

/// <summary>
/// Wraps another <see cref="IAudioSource"/> with a live time-stretch / pitch-shift stage, using
/// FFmpeg's own filters: <c>atempo</c> for tempo and <c>asetrate</c>+<c>aresample</c> for pitch.
/// </summary>
/// <remarks>
/// <para>
/// <b>Tempo</b> — <c>atempo</c> changes the length of the stream without changing its pitch. A
/// single instance goes no lower than 0.5, so a slower ratio is split evenly across chained
/// instances (up to <see cref="MaxAtempoStages"/>).
/// </para>
/// <para>
/// <b>Pitch</b> is independent of tempo: <c>asetrate=f*R</c> then <c>aresample=R</c>, where
/// <c>f = 2^(cents/1200)</c>. The stream flowing on is still at <c>R</c> Hz, so pitch does
/// <b>not</b> change duration.
/// </para>
/// <para>
/// Both stages run in one filter graph: <c>abuffer&gt;[asetrate&gt;aresample]&gt;atempo&gt;aformat&gt;abuffersink</c>.
/// A tempo-only change retunes the running <c>atempo</c> stages in place where it can; any other
/// control change rebuilds the graph. Tempo goes through <see cref="SetTempo"/>; pitch through
/// <see cref="SetPitchCents"/>.
/// </para>
/// <para>
/// A 1.0 tempo with no pitch shift builds no graph and passes the inner source through untouched.
/// </para>
/// <para>
/// This is a pull transform over <see cref="IAudioSource.Read"/>, so it needs no knowledge of the
/// consumer. Its filtered output is copied into the caller's interleaved Float32 block.
/// </para>
/// <para>
/// Seeking rebuilds the graph, so the filters cannot carry audio from before the jump across it.
/// </para>
/// </remarks>
public sealed partial class StretchingAudioSource : IAudioSource, IDisposable
{
    // The filter pipeline always runs in this sample format.
    private const AVSampleFormat WorkSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT;

    // The lowest ratio a single atempo instance is given; slower ratios are chained.
    private const double AtempoMinRatio = 0.5;

    // A hard bound on the number of chained atempo instances.
    private const int MaxAtempoStages = 4;

    private const double CentsPerOctave = 1200.0;

    private const int InputFrameSamples = 2048;
    private const int MaxPumpRounds = 64;
    private const int MaxDrainFrames = 64;

    /// <summary>
    /// Jumps in the inner source's position no larger than this are treated as jitter, not as
    /// discontinuities.
    /// </summary>
    private static readonly TimeSpan DiscontinuityTolerance = TimeSpan.FromMilliseconds(1);

    static StretchingAudioSource()
    {
        // FFmpeg is set up once, before any instance makes a library call.
        FFmpegInitializer.EnsureInitialized();
    }

    private readonly IAudioSource _inner;
    private readonly AudioFormat _format;
    private readonly int _blockAlign;

    private unsafe AVFilterGraph* _graph;
    private unsafe AVFilterContext* _bufferSrc;
    private unsafe AVFilterContext* _bufferSink;
    private unsafe AVFrame* _inFrame;
    private unsafe AVFrame* _outFrame;
    private AVChannelLayout _layout;
    private bool _layoutInit;

    private readonly byte[] _innerBuffer;
    private byte[] _leftover = Array.Empty<byte>();
    private int _leftoverOffset;
    private int _leftoverLength;
    private long _inputPts;

    private double _pitchCents;
    private double _tempo = 1.0;
    private double _pendingTempo = 1.0;
    // The factor asetrate multiplies the rate by, needed to turn a tempo into the ratio atempo is
    // actually given (see RatioFor). 1 while there is no pitch stage.
    private double _pitchRateFactor = 1.0;
    private double _pendingPitchCents;
    private int _pendingReset;

    private long _outputBytes;
    private long _discontinuityTicks;
    private TimeSpan? _lastInnerEnd;
    private bool _innerEnded;
    private bool _drained;
    private bool _disposed;
    // How many `atempo` instances the current graph has, and the input fed into and output taken
    // from it, which together measure what the graph still holds (see GraphBalance).
    private long _graphInputBytes;
    private double _graphOutputMediaTicks;
    private int _stageCount;

    /// <summary>
    /// Wraps <paramref name="inner"/> in a tempo/pitch stage. The source must already deliver
    /// interleaved Float32 PCM.
    /// </summary>
    public StretchingAudioSource(IAudioSource inner)
    {
        ArgumentNullException.ThrowIfNull(inner);

        _inner = inner;
        _format = inner.Format;
        _blockAlign = _format.BlockAlign;

        if (_format.SampleType != AudioSampleType.Float32)
        {
            throw new NotSupportedException(
                $"{nameof(StretchingAudioSource)} expects Float32 PCM, got {_format.SampleType}.");
        }

        // Holds InputFrameSamples frames, which is the most read from the inner source per Pump
        // round.
        _innerBuffer = new byte[InputFrameSamples * _blockAlign];
    }

    /// <summary>Format of the audio this source produces. Unchanged by <see cref="Tempo"/>.</summary>
    public AudioFormat Format => _format;

    /// <summary>
    /// Length in the tempo's own time: it shrinks as the tempo rises.
    /// </summary>
    public TimeSpan Duration
    {
        get
        {
            // Reads the requested tempo rather than the applied one, so Duration changes as soon
            // as SetTempo is called, before the next Read.
            var tempo = Volatile.Read(ref _pendingTempo);
            var inner = _inner.Duration;

            // Example: a 3-minute track at tempo 1.5 reports 2 minutes.
            return tempo > 0 ? inner / tempo : inner;
        }
    }

    /// <summary>
    /// Time of the bytes handed out so far, plus the discontinuities seen in the inner source's
    /// position, scaled by the tempo.
    /// </summary>
    public TimeSpan Position =>
        AudioFormatExtensions.TimeForBytes(_format, Interlocked.Read(ref _outputBytes)) +
        TimeSpan.FromTicks(Interlocked.Read(ref _discontinuityTicks));

    /// <summary>Follows the inner source.</summary>
    public bool CanSeek => _inner.CanSeek;

    public byte[]? CoverArtBytes => _inner.CoverArtBytes;

    /// <summary>Current tempo ratio: 1 is source speed, 2 is double speed, 0.5 is half speed.</summary>
    public double Tempo => Volatile.Read(ref _pendingTempo);

    public double PitchCents => Volatile.Read(ref _pendingPitchCents);

    /// <summary>
    /// Raised whenever a new tempo takes effect, with the output position from which it applies.
    /// </summary>
    public event Action<RateSegment>? RateSegmentStarted;

    /// <summary>
    /// Changes the tempo ratio used by subsequent reads.
    /// </summary>
    public void SetTempo(double tempo)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!double.IsFinite(tempo) || tempo <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(tempo), tempo, "Tempo must be a positive, finite number.");
        }

        // Only stored here. It takes effect at the start of the next Read, on the reading thread,
        // so SetTempo never touches the graph directly.
        Volatile.Write(ref _pendingTempo, tempo);
    }

    /// <summary>
    /// Shifts pitch independently of tempo, in cents (100 = +1 semitone). Internally
    /// <c>asetrate=f*R</c> then <c>aresample=R</c>, so duration still follows tempo alone.
    /// </summary>
    public void SetPitchCents(double cents)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!double.IsFinite(cents))
        {
            throw new ArgumentOutOfRangeException(
                nameof(cents), cents, "Pitch must be a finite number of cents.");
        }

        Volatile.Write(ref _pendingPitchCents, cents);
    }

    /// <summary>
    /// Fills <paramref name="destination"/>, pulling source audio through the filter as needed.
    /// May return fewer bytes than requested once the graph is drained; returns 0 at the end.
    /// </summary>
    public unsafe int Read(Span<byte> destination)
    {
        if (_disposed || destination.Length == 0)
        {
            return 0;
        }

        ApplyPendingChanges();

        if (_graph == null)
        {
            // No stretch configured: pure pass-through, but keep counting so Position is right.
            var direct = TakeLeftover(destination);
            if (direct < destination.Length)
            {
                direct += ReadInner(destination.Slice(direct));
            }

            Interlocked.Add(ref _outputBytes, direct);
            return direct;
        }

        var written = 0;
        written += TakeLeftover(destination);

        // Stops once the sink has reported EOF. After that, Read returns only what is left in
        // _leftover, and then 0.
        while (written < destination.Length && !_drained)
        {
            if (!Pump())
            {
                break;
            }

            written += TakeLeftover(destination.Slice(written));
        }

        Interlocked.Add(ref _outputBytes, written);
        return written;
    }

    /// <summary>Reseeks the inner source; the next read rebuilds the filter so no pre-seek audio survives.</summary>
    public void Seek(TimeSpan position)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _inner.Seek(position);
        // The inner source moves now. The graph and the buffered output are discarded at the start
        // of the next Read.
        Volatile.Write(ref _pendingReset, 1);
    }

    /// <summary>
    /// Applies the tempo, pitch and seek requests made since the last read.
    /// </summary>
    private void ApplyPendingChanges()
    {
        var tempo = Volatile.Read(ref _pendingTempo);
        var pitch = Volatile.Read(ref _pendingPitchCents);

        // The tolerances ignore float noise: 1e-6 in ratio and 0.01 cent. The same tolerances
        // decide in BuildGraph whether a stage is needed.
        var tempoChanged = Math.Abs(tempo - _tempo) > 1e-6;
        var pitchChanged = Math.Abs(pitch - _pitchCents) > 0.01;
        // The exchange clears the request, so a seek causes exactly one rebuild even if several
        // reads follow.
        var reset = Interlocked.Exchange(ref _pendingReset, 0) != 0;

        if (!tempoChanged && !pitchChanged && !reset)
        {
            return;
        }

        // A tempo-only change to a graph that is already running is retuned in place.
        // Pitch changes and seeks always rebuild.
        if (tempoChanged && !pitchChanged && !reset && TryRetune(tempo))
        {
            _tempo = tempo;
            NotifyRateSegment(TimeSpan.Zero);
            return;
        }

        var discarded = TimeSpan.Zero;
        if (reset)
        {
            // Buffered output belongs to the position before the seek.
            _leftoverOffset = 0;
            _leftoverLength = 0;
        }
        else
        {
            // Without a seek, the old graph's tail is flushed into _leftover so the rebuild does
            // not cut audio. Whatever still fails to come out is reported as the balance.
            DrainGraph();

            // What the old graph took in but never gave out, in media time.
            discarded = GraphBalance();
        }

        _tempo = tempo;
        _pitchCents = pitch;

        FreeGraph();

        // New rate; fresh position on the filtered timeline.
        _inputPts = 0;

        // EOF pushed into a previous graph does not apply to the new one.
        _innerEnded = false;
        _drained = false;

        // Tempo 1 with no pitch shift leaves _graph null, so Read takes the pass-through path.
        if (Math.Abs(_tempo - 1.0) > 1e-6 || Math.Abs(_pitchCents) > 0.01)
        {
            try
            {
                BuildGraph(_tempo, _pitchCents);
            }
            catch
            {
                FreeGraph();
                throw;
            }
        }

        NotifyRateSegment(discarded, reset);
    }

    /// <summary>
    /// Media time fed into the current graph minus media time taken out of it: what the graph
    /// still holds. Zero when there is no tempo or pitch stage.
    /// </summary>
    private TimeSpan GraphBalance() =>
        _stageCount == 0 && Math.Abs(_pitchCents) <= 0.01
            ? TimeSpan.Zero
            : TimeSpan.FromTicks(
                AudioFormatExtensions.TimeForBytes(_format, _graphInputBytes).Ticks -
                (long)_graphOutputMediaTicks);

    /// <summary>Announces the rate that applies to the output that follows.</summary>
    /// <remarks>
    /// <paramref name="skipped" /> is what the previous graph left inside its filters, in media time.
    /// </remarks>
    private void NotifyRateSegment(TimeSpan skipped, bool dropPending = false)
    {
        // The segment starts after the output already counted plus the bytes still waiting in
        // _leftover. Those waiting bytes were produced under the previous settings.
        var from = AudioFormatExtensions.TimeForBytes(
            _format, Interlocked.Read(ref _outputBytes) + _leftoverLength);

        if (skipped != TimeSpan.Zero)
        {
            AsioDiagnosticLog.Line(
                $"[MiCo-Tempo] graph balance {skipped.TotalMilliseconds:+0.0;-0.0}ms " +
                $"(+ = 落ちた音、- = 余分に出た音); telling the clock to adjust at {from.TotalSeconds:F3}s of output");
        }

        RateSegmentStarted?.Invoke(new RateSegment(from, _tempo, skipped, dropPending));
    }

    /// <summary>
    /// Pushes EOF and drains the filters' read-ahead before the graph is rebuilt.
    /// </summary>
    private unsafe void DrainGraph()
    {
        if (_graph == null)
        {
            return;
        }

        long bytes = 0;
        var frames = 0;
        try
        {
            // EOF is pushed once only.
            if (!_innerEnded)
            {
                PushEndOfStream();
            }

            // Drain output is capped at MaxDrainFrames frames. A failure here is only logged,
            // because the graph is freed and rebuilt right after.
            while (frames < MaxDrainFrames &&
                   ffmpeg.av_buffersink_get_frame(_bufferSink, _outFrame) >= 0)
            {
                bytes += StoreOutputFrame();
                frames++;
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[MiCo-Tempo] drain failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        AsioDiagnosticLog.Line(
            $"[MiCo-Tempo] drained {AudioFormatExtensions.TimeForBytes(_format, bytes).TotalMilliseconds:F1}ms " +
            $"({bytes}B / {frames} frames) before rebuilding from tempo={_tempo:F3}");
    }

    // ---------------------------------------------------------------- reading the inner source

    private int ReadInner(Span<byte> destination)
    {
        // A jump in the inner source's position between reads is counted, so Position follows it.
        var before = _inner.Position;

        if (_lastInnerEnd is { } expected)
        {
            AddIfDiscontinuous(before - expected);
        }

        var bytes = _inner.Read(destination);
        var after = _inner.Position;

        if (bytes > 0)
        {
            // Any advance beyond what the returned bytes account for is counted too.
            AddIfDiscontinuous(after - before - AudioFormatExtensions.TimeForBytes(_format, bytes));
        }

        _lastInnerEnd = after;
        return bytes;
    }

    private void AddIfDiscontinuous(TimeSpan delta)
    {
        // Differences within ±1 ms are rounding between byte counts and the source's own position,
        // and are ignored. A jump in media time counts at the tempo, as Position and Duration do.
        if (delta > DiscontinuityTolerance || delta < -DiscontinuityTolerance)
        {
            Interlocked.Add(ref _discontinuityTicks, (long)(delta.Ticks / _tempo));
        }
    }

    // ---------------------------------------------------------------- output buffering

    private int TakeLeftover(Span<byte> destination)
    {
        if (_leftoverLength == 0 || destination.Length == 0)
        {
            return 0;
        }

        var count = Math.Min(_leftoverLength, destination.Length);
        _leftover.AsSpan(_leftoverOffset, count).CopyTo(destination);
        _leftoverOffset += count;
        _leftoverLength -= count;

        // When the buffer empties, the offset returns to 0 so the next append needs no compaction.
        if (_leftoverLength == 0)
        {
            _leftoverOffset = 0;
        }

        return count;
    }

    /// <summary>
    /// Produces at least one output buffer, feeding the filter from the inner source until it has
    /// one. Returns false when the graph is fully drained.
    /// </summary>
    private unsafe bool Pump()
    {
        // The loop runs at most MaxPumpRounds pushes and pulls per call, so a graph that never
        // yields output ends the stream.
        for (var round = 0; round < MaxPumpRounds; round++)
        {
            // A frame already sitting in the sink is handed over before any input is pushed.
            var ret = ffmpeg.av_buffersink_get_frame(_bufferSink, _outFrame);
            if (ret >= 0)
            {
                StoreOutputFrame();
                return true;
            }

            if (ret == ffmpeg.AVERROR_EOF)
            {
                _drained = true;
                return false;
            }

            if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                throw new InvalidOperationException(
                    "av_buffersink_get_frame failed: " + FormatError(ret));
            }

            // After the inner source ends, EOF is re-sent each round until the sink itself returns
            // EOF.
            if (_innerEnded)
            {
                PushEndOfStream();
                continue;
            }

            var read = ReadInner(_innerBuffer);
            if (read <= 0)
            {
                // End of the inner source: flush the filter so its tail still comes out.
                _innerEnded = true;
                PushEndOfStream();
                continue;
            }

            PushInput(_innerBuffer.AsSpan(0, read));
            // Next round asks the sink once more.
        }

        // Bounded rather than open-ended so a misbehaving build cannot hang the callback thread.
        AsioDiagnosticLog.Line(
            $"[MiCo-Tempo] pump gave up after {MaxPumpRounds} rounds (tempo={_tempo:F3}); treating as end");
        _drained = true;
        return false;
    }

    private unsafe int StoreOutputFrame()
    {
        try
        {
            // aformat should already force this format, rate and channel count. The check protects
            // the byte arithmetic below, which assumes interleaved Float32 in a single plane.
            if (_outFrame->format != (int)WorkSampleFormat ||
                _outFrame->sample_rate != _format.SampleRate ||
                _outFrame->ch_layout.nb_channels != _format.Channels)
            {
                throw new InvalidOperationException(
                    $"Unexpected filter output: fmt={_outFrame->format} rate={_outFrame->sample_rate} " +
                    $"ch={_outFrame->ch_layout.nb_channels} (wanted fmt={(int)WorkSampleFormat} " +
                    $"rate={_format.SampleRate} ch={_format.Channels}).");
            }

            var bytes = _outFrame->nb_samples * _blockAlign;
            if (bytes <= 0)
            {
                return 0;
            }

            // What the graph has now emitted, expressed as media ticks at this tempo.
            _graphOutputMediaTicks +=
                AudioFormatExtensions.TimeForBytes(_format, bytes).Ticks * _tempo;

            AppendLeftover(new ReadOnlySpan<byte>(_outFrame->data[0], bytes));
            return bytes;
        }
        finally
        {
            // The frame is unreferenced even on failure, so it can be reused by the next
            // av_buffersink_get_frame.
            ffmpeg.av_frame_unref(_outFrame);
        }
    }

    private void AppendLeftover(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        // Compact first so the buffer does not creep forward one take at a time.
        if (_leftoverOffset > 0)
        {
            _leftover.AsSpan(_leftoverOffset, _leftoverLength).CopyTo(_leftover);
            _leftoverOffset = 0;
        }

        var needed = _leftoverLength + data.Length;
        if (_leftover.Length < needed)
        {
            // The buffer grows to exactly the needed size and is never shrunk.
            Array.Resize(ref _leftover, needed);
        }

        data.CopyTo(_leftover.AsSpan(_leftoverLength));
        _leftoverLength = needed;
    }

    private unsafe void PushEndOfStream()
    {
        var ret = ffmpeg.av_buffersrc_add_frame(_bufferSrc, null);
        if (ret < 0 && ret != ffmpeg.AVERROR_EOF)
        {
            throw new InvalidOperationException(
                "av_buffersrc_add_frame(null) failed: " + FormatError(ret));
        }
    }

    // ---------------------------------------------------------------- filter graph

    private double RatioFor(double tempo) => tempo / _pitchRateFactor;

    /// <summary>
    /// Retunes a running graph's <c>atempo</c> stages in place through
    /// <c>avfilter_graph_send_command</c>, instead of rebuilding the graph.
    /// </summary>
    /// <remarks>
    /// Returns false when the graph cannot be retuned in place, so the caller rebuilds instead.
    /// </remarks>
    private unsafe bool TryRetune(double tempo)
    {
        if (_graph == null || _stageCount == 0)
        {
            return false;
        }

        var ratio = RatioFor(tempo);
        if (Math.Abs(ratio - 1.0) <= 1e-6)
        {
            // Tempo back to 1:1 removes the whole stage; that is a structural change.
            return false;
        }

        var singleStages = SplitTempo(ratio);
        // A different number of stages means relinking the chain, which send_command cannot do.
        if (singleStages.Length != _stageCount)
        {
            return false;
        }

        // Every stage holds the same value, so one command string serves them all. The target
        // "atempo" is the filter name shared by every atempo instance. This only works because the
        // stage count was checked to be unchanged.
        var descriptor = singleStages[0].ToString("R", CultureInfo.InvariantCulture);
        var ret = ffmpeg.avfilter_graph_send_command(_graph, "atempo", "tempo", descriptor, null, 0, 0);
        if (ret < 0)
        {
            AsioDiagnosticLog.Line(
                $"[MiCo-Tempo] retune to {tempo:F3} failed ({FormatError(ret)}); rebuilding instead");
            return false;
        }

        AsioDiagnosticLog.Line($"[MiCo-Tempo] retuned in place: tempo={tempo:F3} atempo={ratio:F4} x{_stageCount}");
        return true;
    }

    /// <summary>
    /// Builds abuffer &gt; [asetrate &gt; aresample] &gt; atempo... &gt; aformat &gt; abuffersink.
    /// The pitch pair is added only when the shift exceeds 0.01 cent, and atempo stages only when
    /// the ratio is not 1. _stageCount and the balance counters are reset here to describe the new
    /// graph.
    /// </summary>
    private unsafe void BuildGraph(double tempo, double pitchCents)
    {
        // The default layout for the channel count is computed once and freed in Dispose.
        EnsureLayout();

        _graph = ffmpeg.avfilter_graph_alloc();
        if (_graph == null)
        {
            throw new InvalidOperationException("avfilter_graph_alloc failed.");
        }

        _inFrame = ffmpeg.av_frame_alloc();
        _outFrame = ffmpeg.av_frame_alloc();
        if (_inFrame == null || _outFrame == null)
        {
            throw new InvalidOperationException("av_frame_alloc failed.");
        }

        var layout = DescribeLayout();
        var src = $"time_base=1/{_format.SampleRate}:sample_rate={_format.SampleRate}:" +
                  $"sample_fmt={SampleFormatName}:channel_layout={layout}";

        _bufferSrc = CreateFilter("abuffer", "in", src);
        var chainEnd = _bufferSrc;

        // Pitch first, tempo second.
        var shifted = 0;
        _pitchRateFactor = 1.0;
        if (Math.Abs(pitchCents) > 0.01)
        {
            // asetrate relabels the existing frames with rate*f, raising pitch by f; aresample
            // then converts back to the true rate.
            var f = Math.Pow(2.0, pitchCents / CentsPerOctave);
            // The shifted rate is rounded to whole hertz, and _pitchRateFactor uses the rounded
            // value so that RatioFor compensates for the rate actually applied. For example, +100
            // cents at 48000 Hz gives f ≈ 1.05946, shifted = 50854 and a factor of 50854/48000.
            shifted = (int)Math.Round(_format.SampleRate * f);
            _pitchRateFactor = (double)shifted / _format.SampleRate;

            AVFilterContext* pitch = CreateFilter(
                "asetrate", "pitch", shifted.ToString(CultureInfo.InvariantCulture));
            Link(chainEnd, pitch);
            chainEnd = pitch;

            AVFilterContext* resample = CreateFilter(
                "aresample", "back", _format.SampleRate.ToString(CultureInfo.InvariantCulture));
            Link(chainEnd, resample);
            chainEnd = resample;
        }

        var ratio = RatioFor(tempo);
        var stages = Math.Abs(ratio - 1.0) > 1e-6 ? SplitTempo(ratio) : Array.Empty<double>();
        _stageCount = stages.Length;
        _graphInputBytes = 0;
        _graphOutputMediaTicks = 0;

        for (var i = 0; i < stages.Length; i++)
        {
            AVFilterContext* atempo = CreateFilter(
                "atempo", $"atempo{i}", stages[i].ToString("R", CultureInfo.InvariantCulture));
            Link(chainEnd, atempo);
            chainEnd = atempo;
        }

        AVFilterContext* format = CreateFilter(
            "aformat", "fmt",
            $"sample_fmts={SampleFormatName}:sample_rates={_format.SampleRate}:channel_layouts={layout}");
        Link(chainEnd, format);

        _bufferSink = CreateFilter("abuffersink", "out", null);
        Link(format, _bufferSink);

        var ret = ffmpeg.avfilter_graph_config(_graph, null);
        if (ret < 0)
        {
            throw new InvalidOperationException("avfilter_graph_config failed: " + FormatError(ret));
        }

        AsioDiagnosticLog.Line(
            $"[MiCo-Tempo] graph built: tempo={tempo:F3} pitch={pitchCents:F1}cent " +
            $"shiftedRate={(shifted == 0 ? "-" : shifted.ToString())} atempo={ratio:F4} " +
            $"stages=[{string.Join(", ", stages.Select(s => s.ToString("F3")))}] " +
            $"rate={_format.SampleRate} ch={_format.Channels} layout={layout}");
    }

    /// <summary>
    /// Splits a ratio into equal <c>atempo</c> stages, using as few as keep each stage at or
    /// above <see cref="AtempoMinRatio"/>, up to <see cref="MaxAtempoStages"/>.
    /// </summary>
    private static double[] SplitTempo(double ratio)
    {
        // Uses the fewest equal stages whose n-th root reaches 0.5. For example, 0.2 needs three
        // stages of about 0.585, because two give about 0.447. At the four-stage cap, a ratio
        // below 0.0625 still leaves each stage under 0.5. Ratios of 0.5 or above always get one
        // stage.
        var stages = 1;
        while (stages < MaxAtempoStages && Math.Pow(ratio, 1.0 / stages) < AtempoMinRatio)
        {
            stages++;
        }

        var single = Math.Pow(ratio, 1.0 / stages);
        var result = new double[stages];
        Array.Fill(result, single);
        return result;
    }

    private static string SampleFormatName =>
        ffmpeg.av_get_sample_fmt_name(WorkSampleFormat) ??
        throw new InvalidOperationException("av_get_sample_fmt_name failed.");

    private unsafe AVFilterContext* CreateFilter(string name, string instanceName, string? args)
    {
        AVFilter* filter = ffmpeg.avfilter_get_by_name(name);
        if (filter == null)
        {
            throw new InvalidOperationException($"avfilter '{name}' not found (is avfilter-10.dll next to the EXE?).");
        }

        AVFilterContext* context = null;
        var ret = ffmpeg.avfilter_graph_create_filter(
            &context, filter, instanceName, args, null, _graph);

        if (ret < 0 || context == null)
        {
            throw new InvalidOperationException(
                $"avfilter_graph_create_filter('{name}') failed: " + FormatError(ret));
        }

        return context;
    }

    private static unsafe void Link(AVFilterContext* from, AVFilterContext* to)
    {
        var ret = ffmpeg.avfilter_link(from, 0, to, 0);
        if (ret < 0)
        {
            throw new InvalidOperationException("avfilter_link failed: " + FormatError(ret));
        }
    }

    private unsafe void EnsureLayout()
    {
        if (_layoutInit)
        {
            return;
        }

        fixed (AVChannelLayout* layout = &_layout)
        {
            ffmpeg.av_channel_layout_default(layout, _format.Channels);
        }

        _layoutInit = true;
    }

    private unsafe string DescribeLayout()
    {
        // AV_CHANNEL_LAYOUT_STRING_BUF_SIZE is 64.
        const int bufferSize = 64;
        var buffer = stackalloc byte[bufferSize];

        int written;
        fixed (AVChannelLayout* layout = &_layout)
        {
            written = ffmpeg.av_channel_layout_describe(layout, buffer, bufferSize);
        }

        if (written < 0)
        {
            throw new InvalidOperationException("av_channel_layout_describe failed: " + FormatError(written));
        }

        return Marshal.PtrToStringAnsi((nint)buffer) ??
               throw new InvalidOperationException("av_channel_layout_describe returned nothing.");
    }

    private unsafe void FreeGraph()
    {
        if (_graph != null)
        {
            AVFilterGraph* graph = _graph;
            ffmpeg.avfilter_graph_free(&graph);
            _graph = null;
        }

        _bufferSrc = null;
        _bufferSink = null;
        // With the count at zero, TryRetune refuses until a new graph is built.
        _stageCount = 0;

        if (_inFrame != null)
        {
            AVFrame* frame = _inFrame;
            ffmpeg.av_frame_free(&frame);
            _inFrame = null;
        }

        if (_outFrame != null)
        {
            AVFrame* frame = _outFrame;
            ffmpeg.av_frame_free(&frame);
            _outFrame = null;
        }
    }

    private static unsafe string FormatError(int code)
    {
        const int bufferSize = 256;
        var buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(code, buffer, bufferSize);
        return Marshal.PtrToStringAnsi((nint)buffer) ?? $"FFmpeg error {code}";
    }

    /// <summary>Releases the filter graph and its frames. The inner source is not disposed.</summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Frees only the FFmpeg objects. The inner source stays owned by the caller.
        FreeGraph();

        if (_layoutInit)
        {
            fixed (AVChannelLayout* layout = &_layout)
            {
                ffmpeg.av_channel_layout_uninit(layout);
            }

            _layoutInit = false;
        }
    }

    /// <summary>
    /// A tempo taking effect at output position <paramref name="From"/>; <paramref name="Skipped"/>
    /// is what the previous graph still held, and <paramref name="DropPending"/> marks a seek.
    /// </summary>
    public readonly record struct RateSegment(TimeSpan From, double Tempo, TimeSpan Skipped, bool DropPending);
}
