using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;

namespace VeltaRio.Playback;

// Decodes a media file to raw float32 PCM through FFmpeg, with the output rate resolved per
// source and an optional caller-supplied channel count. Each decoded frame's presentation
// timestamp says where on the timeline it begins, so post-seek discard and lead-in silence are
// computed from real timestamps. On a VOB timeline a gap between frames is stitched with exact
// silence (breaks up to 5 ms are frame jitter and are left alone). An unreadable or undecodable
// packet is skipped and logged once.
public sealed unsafe partial class PcmDecoder : IDisposable
{
    static PcmDecoder()
    {
        FFmpegInitializer.EnsureInitialized();
    }

    private const AVSampleFormat OutputSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT;
    private const AudioSampleType OutputSampleType = AudioSampleType.Float32;

    /// <summary>
    /// Upper bound of samples pulled in one drain; anything the resampler holds beyond this is not
    /// returned.
    /// </summary>
    private const int ResamplerDrainSamples = 4096;

    // A post-seek lead-in shorter than this many samples is timestamp rounding and is not
    // padded with silence.
    private const int GapIgnoreSamples = 2;

    // Timeline breaks up to this long are frame timestamp jitter and are not filled.
    private const double VobAudioGapFillThresholdMs = 5.0;

    private const string VobTimelineDecoderLabel = "pcm";

    /// <summary>
    /// Counts failures within one FeedOnePacket call, so a run of bad packets ends the stream
    /// instead of looping forever.
    /// </summary>
    private const int MaxReadErrorsPerPacket = 64;

    private bool _readErrorLogged;

    private AVFormatContext* _formatCtx;
    private AVCodecContext* _codecCtx;
    private SwrContext* _swrCtx;
    private AVFrame* _frame;
    private AVPacket* _packet;
    private int _audioStreamIndex = -1;

    private readonly VobNavigationTimeline? _vobTimeline;
    private long _vobLastOffsetTicks;

    // Container start time on the stream time base: frame PTS converts to timeline seconds
    // as (pts - this).
    private long _formatStartPtsInStreamTb;
    private double _containerStartSec;
    private TimeSpan _containerDuration;

    // The audio stream's own time base.
    private AVRational _streamTimeBase;

    // The time base of the stream a container seek is anchored to.
    private AVRational _seekAnchorTimeBase;
    private int _seekAnchorStreamIndex = -1;

    private int _sourceRate;

    private byte[] _convertBuffer = [];
    private int _convertOffset;
    private int _convertCount; // valid converted bytes starting at _convertOffset

    // Lead-in silence before the first frame, and silence owed to the next reads, in PCM bytes.
    private long _leadingSilenceTotalBytes;
    /// <summary>
    /// Silence is served from Read before any converted samples, so it always sits ahead of the
    /// frame it precedes.
    /// </summary>
    private long _pendingSilenceBytes;
    private long _vobExpectedNextFramePts = ffmpeg.AV_NOPTS_VALUE;
    private bool _sentEof;
    private bool _endOfStream;
    private bool _disposed;

    public PcmDecoder(string path, Func<int, int> rateResolver, int? requiredChannels, VobNavigationTimeline? vobTimeline = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _vobTimeline = vobTimeline;

        try
        {
            Open(path, rateResolver, requiredChannels);
        }
        catch
        {
            // Frees whatever Open managed to allocate before failing; Dispose checks every pointer
            // for null.
            Dispose();
            throw;
        }
    }

    public AudioFormat Format { get; private set; }

    // The VOB timeline's duration when one is supplied, otherwise the container's.
    public TimeSpan Duration => _vobTimeline?.DurationFrom(_containerStartSec) ?? _containerDuration;

    public bool CanSeek { get; private set; }

    public long PositionBytes { get; private set; }

    public int Read(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        int copied = 0;
        while (copied < destination.Length)
        {
            // Owed silence goes out first, before buffered samples, so the timeline stays in
            // order.
            if (_pendingSilenceBytes > 0)
            {
                int silence = (int)Math.Min(_pendingSilenceBytes, destination.Length - copied);
                destination.Slice(copied, silence).Clear();
                copied += silence;
                _pendingSilenceBytes -= silence;
                continue;
            }

            if (_convertCount > 0)
            {
                int take = Math.Min(_convertCount, destination.Length - copied);
                _convertBuffer.AsSpan(_convertOffset, take).CopyTo(destination[copied..]);
                _convertOffset += take;
                _convertCount -= take;
                copied += take;
                continue;
            }

            if (_endOfStream) break;
            // Draining once at end of stream hands out the resampler's last samples; the next pass
            // sees _endOfStream and stops.
            if (!DecodeNextFrame()) { _endOfStream = true; DrainResampler(); }
        }

        // Position advances by bytes delivered, silence included, so it tracks the timeline rather
        // than decoded samples.
        PositionBytes += copied;
        return copied;
    }

    // Seeks the container, then decodes forward: frames ending before the target are
    // discarded and the samples ahead of the target inside the landing frame are skipped.
    // A landing frame that starts past the target is preceded by silence. A failed container
    // seek is reported as end of stream.
    public bool SeekTo(long positionBytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!CanSeek) throw new InvalidOperationException("This source cannot seek.");
        var sw = Stopwatch.StartNew();
        positionBytes = Math.Max(0, positionBytes);

        // Snapped to a whole sample frame.
        positionBytes = (positionBytes / Format.BlockAlign) * Format.BlockAlign;

        // A target inside the lead-in seeks to the first real sample and owes the remaining
        // lead-in as silence. With 4000 bytes of lead-in and a target of 1000, 3000 bytes of
        // silence are owed and the seek goes to byte 4000.
        long timelineBytes = Math.Max(positionBytes, _leadingSilenceTotalBytes);
        _pendingSilenceBytes = positionBytes < _leadingSilenceTotalBytes
            ? _leadingSilenceTotalBytes - positionBytes
            : 0;

        // The target as a timestamp in the audio stream's time base, offset by the container
        // start. For 96000 bytes at 384000 B/s and a 1/90000 time base: 0.25 s * 90000 =
        // 22500, plus the start offset.
        long targetPts = (long)Math.Round(timelineBytes / (double)Format.BytesPerSecond * _streamTimeBase.den / _streamTimeBase.num)
            + _formatStartPtsInStreamTb;

        int seekStream;
        long seekTimestamp;
        if (_seekAnchorStreamIndex >= 0)
        {
            seekStream = _seekAnchorStreamIndex;
            // Converts the target into the anchor stream's time base, since avformat_seek_file
            // interprets the timestamp in the time base of the stream it is given.
            seekTimestamp = ffmpeg.av_rescale_q(targetPts, _streamTimeBase, _seekAnchorTimeBase);
        }
        else
        {
            seekStream = _audioStreamIndex;
            seekTimestamp = targetPts;
        }

        // A VOB timeline seeks by its own navigation data; EAGAIN leaves the seek to the container.
        int seekCode = _vobTimeline?.SeekToVobu(_formatCtx, targetPts, _streamTimeBase, ref _vobLastOffsetTicks, VobTimelineDecoderLabel)
            ?? ffmpeg.AVERROR(ffmpeg.EAGAIN);
        if (seekCode == ffmpeg.AVERROR(ffmpeg.EAGAIN))
        {
            // max_ts equals the target, so the container lands at or before it and the
            // decode-forward loop below can reach the exact sample.
            seekCode = ffmpeg.avformat_seek_file(_formatCtx, seekStream,
                long.MinValue, seekTimestamp,
                seekTimestamp, 0);
        }
        if (seekCode < 0)
        {
            AsioDiagnosticLog.Line($"[MiCo-Decoder] seek to {positionBytes / (double)Format.BytesPerSecond:F3}s failed: {FormatError(seekCode)}; treating as end of stream");
            // Buffered and owed data are dropped, so a failed seek reads as an empty stream at the
            // requested position.
            _convertOffset = 0;
            _convertCount = 0;
            _pendingSilenceBytes = 0;
            _endOfStream = true;
            PositionBytes = positionBytes;
            return false;
        }

        // Codec and resampler state from before the seek would otherwise leak old samples into the
        // new position.
        ffmpeg.avcodec_flush_buffers(_codecCtx);
        // The drain leaves stale samples in the convert buffer; the two resets after it throw them
        // away.
        DrainResampler();
        _convertOffset = 0;
        _convertCount = 0;
        _sentEof = false;
        _endOfStream = false;
        _vobExpectedNextFramePts = ffmpeg.AV_NOPTS_VALUE;
        PositionBytes = positionBytes;

        int discarded = 0;
        int skipSamples = 0;

        AVRational sourceTimeBase = new() { num = 1, den = _sourceRate };
        AVRational outTimeBase = new() { num = 1, den = Format.SampleRate };

        while (true)
        {
            int code = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);

            if (code == 0)
            {
                long framePts = CurrentFramePts();
                // A frame without any timestamp cannot be placed on the timeline and is skipped.
                if (framePts == ffmpeg.AV_NOPTS_VALUE) { ffmpeg.av_frame_unref(_frame); continue; }

                long frameEnd = framePts + ffmpeg.av_rescale_q(_frame->nb_samples, sourceTimeBase, _streamTimeBase);
                // A frame ending exactly at the target holds no samples at or after it and is
                // discarded.
                if (frameEnd <= targetPts) { discarded++; ffmpeg.av_frame_unref(_frame); continue; }

                if (framePts < targetPts)
                    skipSamples = (int)ffmpeg.av_rescale_q(targetPts - framePts, _streamTimeBase, outTimeBase);
                else
                {
                    // The landing frame starts after the target, so the shortfall is owed as
                    // silence; shorter than 2 sample frames is rounding and ignored.
                    long silence = BytesForPts(framePts) - timelineBytes;
                    if (silence >= GapIgnoreSamples * Format.BlockAlign) _pendingSilenceBytes += silence;
                }
                // Primes VOB gap detection for the frame that follows the landing frame.
                SetVobExpectedNextFramePts(framePts);
                ConvertFrame(skipSamples);
                ffmpeg.av_frame_unref(_frame);
                break;
            }

            if (code == ffmpeg.AVERROR_EOF) { _endOfStream = true; break; }
            if (code != ffmpeg.AVERROR(ffmpeg.EAGAIN)) throw new InvalidOperationException($"avcodec_receive_frame failed: {FormatError(code)}");

            int readCode = FeedOnePacket();
            if (readCode == ffmpeg.AVERROR_EOF)
            {
                // The second EOF from the demuxer after flushing means the decoder has nothing
                // left.
                if (_sentEof) { _endOfStream = true; break; }
                // A null packet puts the decoder into draining mode so its buffered frames come
                // out.
                ffmpeg.avcodec_send_packet(_codecCtx, null);
                _sentEof = true;
                continue;
            }
            if (readCode < 0) throw new InvalidOperationException($"av_read_frame failed: {FormatError(readCode)}");
        }

        AsioDiagnosticLog.Line($"[MiCo-Decoder] seek target={positionBytes / (double)Format.BytesPerSecond:F3}s " +
            $"discarded={discarded} skipSamples={skipSamples} eof={_endOfStream} elapsed={sw.ElapsedMilliseconds}ms");
        return true;
    }

    // Converts the next decoded frame; returns false once the decoder is drained.
    private bool DecodeNextFrame()
    {
        while (true)
        {
            int code = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
            if (code == 0)
            {
                FillVobAudioGap();
                ConvertFrame(0);
                ffmpeg.av_frame_unref(_frame);
                return true;
            }
            if (code == ffmpeg.AVERROR_EOF) return false;
            if (code != ffmpeg.AVERROR(ffmpeg.EAGAIN)) throw new InvalidOperationException($"avcodec_receive_frame failed: {FormatError(code)}");

            int readCode = FeedOnePacket();
            if (readCode == ffmpeg.AVERROR_EOF)
            {
                if (_sentEof) return false;
                ffmpeg.avcodec_send_packet(_codecCtx, null);
                _sentEof = true;
                continue;
            }
            if (readCode < 0) throw new InvalidOperationException($"av_read_frame failed: {FormatError(readCode)}");
        }
    }

    // On a VOB timeline, a frame whose PTS starts past the expected end of the previous frame
    // is preceded by silence for the shortfall. Short breaks (up to VobAudioGapFillThresholdMs)
    // are frame jitter and are left alone.
    private void FillVobAudioGap()
    {
        if (_vobTimeline is null) return;
        long pts = CurrentFramePts();
        long expected = _vobExpectedNextFramePts;
        // Updated before the early returns, so a frame without timestamp clears the expectation
        // and the next frame is not compared against a stale value.
        SetVobExpectedNextFramePts(pts);
        if (pts == ffmpeg.AV_NOPTS_VALUE || expected == ffmpeg.AV_NOPTS_VALUE) return;
        double gap = (pts - expected) * TimeBaseSeconds;
        // Overlaps and negative gaps also fall here and are left as they are; only forward breaks
        // over 5 ms are filled.
        if (gap * 1000 <= VobAudioGapFillThresholdMs) return;
        long silenceBytes = SilenceBytesFor(gap);
        _pendingSilenceBytes += silenceBytes;
        AsioDiagnosticLog.Line($"[MiCo-VobGap] filled {gap * 1000:F1}ms ({silenceBytes}B) at {PositionBytes / (double)Format.BytesPerSecond:F3}s");
    }

    private void SetVobExpectedNextFramePts(long framePts)
    {
        // Without a timestamp or a source rate no end can be predicted, so the next gap check is
        // skipped.
        if (framePts == ffmpeg.AV_NOPTS_VALUE || _sourceRate <= 0) { _vobExpectedNextFramePts = ffmpeg.AV_NOPTS_VALUE; return; }
        AVRational source = new() { num = 1, den = _sourceRate };
        _vobExpectedNextFramePts = framePts + ffmpeg.av_rescale_q(_frame->nb_samples, source, _streamTimeBase);
    }

    // Returns 0 once an audio packet was sent, or AVERROR_EOF once the demuxer is exhausted or
    // reads/sends kept failing past MaxReadErrorsPerPacket. Failed packets are skipped and the
    // first skip is logged once per decoder.
    private int FeedOnePacket()
    {
        int failures = 0;
        while (true)
        {
            int code = ffmpeg.av_read_frame(_formatCtx, _packet);
            if (code == ffmpeg.AVERROR_EOF) return code;
            if (code < 0)
            {
                ffmpeg.av_packet_unref(_packet);
                LogFirstReadError("av_read_frame", code);
                if (++failures >= MaxReadErrorsPerPacket)
                {
                    AsioDiagnosticLog.Line($"[MiCo-Decoder] av_read_frame kept failing ({FormatError(code)}) at {PositionBytes / (double)Format.BytesPerSecond:F3}s; treating as end of stream");
                    return ffmpeg.AVERROR_EOF;
                }
                continue;
            }

            // Packets of other streams are dropped; they do not count as failures.
            if (_packet->stream_index != _audioStreamIndex)
            {
                ffmpeg.av_packet_unref(_packet);
                continue;
            }

            // The VOB timeline rewrites the packet timestamps before decoding so frame PTS follow
            // its navigation offsets.
            _vobTimeline?.ApplyOffset(_packet, _streamTimeBase, ref _vobLastOffsetTicks, isAudio: true, VobTimelineDecoderLabel, CancellationToken.None);

            // avcodec_send_packet copies what it keeps, so the packet's payload buffer
            // is always returned to the demuxer here.
            int sent = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
            ffmpeg.av_packet_unref(_packet);
            // EAGAIN counts as sent: the decoder is full and the caller's receive loop will empty
            // it before the next send.
            if (sent >= 0 || sent == ffmpeg.AVERROR(ffmpeg.EAGAIN)) return 0;

            LogFirstReadError("avcodec_send_packet", sent);
            if (++failures >= MaxReadErrorsPerPacket)
            {
                AsioDiagnosticLog.Line($"[MiCo-Decoder] avcodec_send_packet kept failing ({FormatError(sent)}) at {PositionBytes / (double)Format.BytesPerSecond:F3}s; treating as end of stream");
                return ffmpeg.AVERROR_EOF;
            }
        }
    }

    private void LogFirstReadError(string stage, int error)
    {
        if (_readErrorLogged) return;
        _readErrorLogged = true;
        AsioDiagnosticLog.Line($"[MiCo-Decoder] skipping a packet: {stage} returned {FormatError(error)} at {PositionBytes / (double)Format.BytesPerSecond:F3}s (further skips are not logged)");
    }

    // Converts the current decoded frame into the conversion buffer. skipSamples discards
    // output samples from the front (landing inside a decoded frame).
    private void ConvertFrame(int skipSamples)
    {
        int inSamples = _frame->nb_samples;

        // Rounded up so the buffer holds the resampler's delay plus this frame.
        long delay = ffmpeg.swr_get_delay(_swrCtx, _sourceRate) + inSamples;
        // Rounded up so resampling never truncates the output. 1024 input samples plus 16 delayed
        // at 44100 to 48000 Hz give 1040 * 48000 / 44100 = 1131.97, so 1132 samples.
        int maxOutSamples = (int)ffmpeg.av_rescale_rnd(delay, Format.SampleRate, _sourceRate, AVRounding.AV_ROUND_UP);
        EnsureConvertCapacity(maxOutSamples * Format.BlockAlign);

        int outSamples;
        fixed (byte* output = _convertBuffer)
        {
            byte** outputPtr = stackalloc byte*[1] { output };
            outSamples = ffmpeg.swr_convert(_swrCtx, outputPtr, maxOutSamples, _frame->extended_data, inSamples);
        }
        if (outSamples < 0) throw new InvalidOperationException($"swr_convert failed: {FormatError(outSamples)}");

        int outBytes = outSamples * Format.BlockAlign;
        // The skip is capped at what was produced; a target beyond this frame's output leaves it
        // empty rather than going negative.
        int skipBytes = Math.Min(outBytes, Math.Max(0, skipSamples) * Format.BlockAlign);
        // Overwrites the convert state, so callers must have consumed any earlier output first;
        // Read only decodes once _convertCount is 0.
        _convertOffset = skipBytes;
        _convertCount = outBytes - skipBytes;
    }

    // Pulls what the resampler still buffers, at end of stream or after a seek.
    private void DrainResampler()
    {
        EnsureConvertCapacity(ResamplerDrainSamples * Format.BlockAlign);

        int outSamples;
        fixed (byte* output = _convertBuffer)
        {
            byte** outputPtr = stackalloc byte*[1] { output };
            outSamples = ffmpeg.swr_convert(_swrCtx, outputPtr, ResamplerDrainSamples, null, 0);
        }

        _convertOffset = 0;
        _convertCount = outSamples > 0 ? outSamples * Format.BlockAlign : 0;
    }

    private void EnsureConvertCapacity(int bytes)
    {
        // The buffer only grows and its contents are not kept; callers rewrite offset and count
        // after each use.
        if (_convertBuffer.Length < bytes) _convertBuffer = new byte[bytes];
    }

    private long CurrentFramePts()
    {
        // best_effort_timestamp is preferred because it is filled in from other timing where the
        // frame's own pts is missing.
        long pts = _frame->best_effort_timestamp;
        return pts == ffmpeg.AV_NOPTS_VALUE ? _frame->pts : pts;
    }

    private long BytesForPts(long pts) => AudioFormatExtensions.BytesForSeconds(Format, (pts - _formatStartPtsInStreamTb) * TimeBaseSeconds);

    private long SilenceBytesFor(double seconds) => AudioFormatExtensions.BytesForSeconds(Format, seconds);

    private double TimeBaseSeconds => _streamTimeBase.num / (double)_streamTimeBase.den;

    private static string FormatError(int code)
    {
        byte* buffer = stackalloc byte[256];
        ffmpeg.av_strerror(code, buffer, 256);
        // The buffer is null-terminated by av_strerror, so the ANSI read stops there.
        return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"FFmpeg error {code}";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_packet is not null)
        {
            AVPacket* packet = _packet;
            // The FFmpeg free functions take a pointer to the pointer and null it, so a local copy
            // is passed and the field is cleared by hand.
            ffmpeg.av_packet_free(&packet);
            _packet = null;
        }

        if (_frame is not null)
        {
            AVFrame* frame = _frame;
            ffmpeg.av_frame_free(&frame);
            _frame = null;
        }

        if (_swrCtx is not null)
        {
            SwrContext* swr = _swrCtx;
            ffmpeg.swr_free(&swr);
            _swrCtx = null;
        }

        if (_codecCtx is not null)
        {
            AVCodecContext* codec = _codecCtx;
            ffmpeg.avcodec_free_context(&codec);
            _codecCtx = null;
        }

        if (_formatCtx is not null)
        {
            AVFormatContext* format = _formatCtx;
            // Closed last: the codec context and packets are taken from streams owned by the
            // format context.
            ffmpeg.avformat_close_input(&format);
            _formatCtx = null;
        }
    }
}
