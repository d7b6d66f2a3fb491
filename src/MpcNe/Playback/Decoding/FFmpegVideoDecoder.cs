using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

public readonly record struct VideoFormat(int Width, int Height, AVPixelFormat PixelFormat, double AvgFrameRate, TimeSpan FrameInterval);

/// <summary>One decoded frame as BGRA rows of Stride bytes.</summary>
public sealed class VideoFrame : IDisposable
{
    public VideoFrame(TimeSpan pts, int width, int height, int stride, byte[] data)
    {
        Pts = pts; Width = width; Height = height; Stride = stride; Data = data;
    }
    public TimeSpan Pts { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Data { get; }
    public void Dispose() { }
}

/// <summary>
/// Decodes the best video stream of a file (cover art does not count) into BGRA frames whose Pts
/// sit on the same timeline as PcmDecoder's positions: seconds from the container start, after the
/// VOB timeline's offsets when one is given. Reads and seeks may come from different threads and
/// are serialised.
/// </summary>
public sealed unsafe class FFmpegVideoDecoder : IDisposable
{
    private const string VobTimelineDecoderLabel = "video";

    private static readonly AVRational TicksTimeBase = new() { num = 1, den = (int)TimeSpan.TicksPerSecond };

    static FFmpegVideoDecoder()
    {
        FFmpegInitializer.EnsureInitialized();
    }

    private readonly object _gate = new();
    private readonly VobNavigationTimeline? _vobTimeline;
    private long _vobLastOffsetTicks;

    private AVFormatContext* _formatCtx;
    private AVCodecContext* _codecCtx;
    private AVBufferRef* _hwDeviceCtx;
    private SwsContext* _swsCtx;
    private AVFrame* _frame;
    // Holds the last decoded frame while seeking forward, and the memory copy of a hardware frame.
    private AVFrame* _heldFrame;
    private AVFrame* _swFrame;
    private AVPacket* _packet;
    private int _streamIndex = -1;
    private AVRational _streamTimeBase;
    private long _formatStartPtsInStreamTb;
    private double _containerStartSec;
    private TimeSpan _containerDuration;
    private TimeSpan _lastPts;
    private bool _sentEof;
    // The frame a seek landed on, handed out by the next TryReadFrame.
    private VideoFrame? _pending;
    private bool _disposed;

    private FFmpegVideoDecoder(string path, AVHWDeviceType? hwDevice, VobNavigationTimeline? vobTimeline)
    {
        _vobTimeline = vobTimeline;
        try
        {
            Open(path, hwDevice);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Opens the file's video, or returns null when it has none (audio only, or only cover art).</summary>
    public static FFmpegVideoDecoder? TryOpen(string path, AVHWDeviceType? hwDevice, VobNavigationTimeline? vobTimeline)
    {
        try
        {
            return new FFmpegVideoDecoder(path, hwDevice, vobTimeline);
        }
        catch (NoVideoStreamException ex)
        {
            AsioDiagnosticLog.Line($"[MiCo-Video] {ex.Message}");
            return null;
        }
    }

    public VideoFormat Format { get; private set; }

    // The VOB timeline's duration when one is supplied, otherwise the container's.
    public TimeSpan Duration => _vobTimeline?.DurationFrom(_containerStartSec) ?? _containerDuration;

    public bool CanSeek { get; private set; }

    /// <summary>Pts of the frame the last seek landed on; null before any seek or after a failed one.</summary>
    public TimeSpan? PostSeekActualPosition { get; private set; }

    private void Open(string path, AVHWDeviceType? hwDevice)
    {
        AVFormatContext* formatCtx = null;
        Check(FFmpegInitializer.OpenInput(path, &formatCtx), "avformat_open_input");
        _formatCtx = formatCtx;
        Check(ffmpeg.avformat_find_stream_info(_formatCtx, null), "avformat_find_stream_info");

        // The best stream may be cover art when a file also has real video; any real one wins.
        _streamIndex = ffmpeg.av_find_best_stream(_formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
        if (_streamIndex < 0 || IsCoverArt(_streamIndex))
        {
            _streamIndex = -1;
            for (int i = 0; i < _formatCtx->nb_streams && _streamIndex < 0; i++)
            {
                if (_formatCtx->streams[i]->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && !IsCoverArt(i))
                    _streamIndex = i;
            }
        }
        if (_streamIndex < 0) throw new NoVideoStreamException($"no video stream other than cover art: {path}");

        AVStream* stream = _formatCtx->streams[_streamIndex];
        _streamTimeBase = stream->time_base;
        for (int i = 0; i < _formatCtx->nb_streams; i++)
        {
            if (i != _streamIndex) _formatCtx->streams[i]->discard = AVDiscard.AVDISCARD_ALL;
        }

        AVCodec* codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
        if (codec is null) throw new InvalidOperationException($"No decoder for {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)}.");
        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx is null) throw new InvalidOperationException("avcodec_alloc_context3 failed.");
        Check(ffmpeg.avcodec_parameters_to_context(_codecCtx, stream->codecpar), "avcodec_parameters_to_context");
        _codecCtx->pkt_timebase = stream->time_base;
        _codecCtx->thread_count = 0;
        if (hwDevice is { } type)
        {
            AVBufferRef* device = null;
            int hw = ffmpeg.av_hwdevice_ctx_create(&device, type, null, null, 0);
            if (hw < 0)
            {
                AsioDiagnosticLog.Line($"[MiCo-Video] hardware device {type} unavailable ({FormatError(hw)}); decoding in software");
            }
            else
            {
                // With a device set, the codec's default format choice picks that device's surfaces.
                _hwDeviceCtx = device;
                _codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(device);
            }
        }
        Check(ffmpeg.avcodec_open2(_codecCtx, codec, null), "avcodec_open2");

        (_containerStartSec, _formatStartPtsInStreamTb) = FFmpegInitializer.ContainerStart(_formatCtx, _streamTimeBase);
        _containerDuration = _formatCtx->duration > 0
            ? TimeSpan.FromSeconds(_formatCtx->duration / (double)ffmpeg.AV_TIME_BASE)
            : TimeSpan.Zero;

        AVRational rate = ffmpeg.av_guess_frame_rate(_formatCtx, stream, null);
        double fps = rate.num > 0 && rate.den > 0 ? ffmpeg.av_q2d(rate) : 0;
        Format = new VideoFormat(_codecCtx->width, _codecCtx->height, _codecCtx->pix_fmt, fps,
            fps > 0 ? TimeSpan.FromSeconds(1 / fps) : TimeSpan.Zero);
        CanSeek = _formatCtx->pb is not null && (_formatCtx->pb->seekable & ffmpeg.AVIO_SEEKABLE_NORMAL) != 0;

        _frame = ffmpeg.av_frame_alloc();
        _heldFrame = ffmpeg.av_frame_alloc();
        _swFrame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        if (_frame is null || _heldFrame is null || _swFrame is null || _packet is null)
            throw new InvalidOperationException("av_frame_alloc/av_packet_alloc failed.");
    }

    private bool IsCoverArt(int index) => (_formatCtx->streams[index]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0;

    /// <summary>The next frame in BGRA; false (and null) at the end of the stream.</summary>
    public bool TryReadFrame(out VideoFrame? frame)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            frame = _pending;
            _pending = null;
            if (frame is null && ReceiveFrame(_frame))
            {
                frame = Convert(_frame);
                ffmpeg.av_frame_unref(_frame);
            }
            return frame is not null;
        }
    }

    /// <summary>
    /// Seeks at or before <paramref name="target"/>, then decodes forward to the frame covering it
    /// (the last frame when the target lies past the end), kept for the next read. A container
    /// without a keyframe index (MPEG-PS, MPEG-TS) may land past the keyframe the target needs, so
    /// the first frame decoded starts after the target or none comes: the container seek is then
    /// repeated from further back, twice as far each time, until it reaches the start.
    /// </summary>
    public void Seek(TimeSpan target)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pending = null;
            PostSeekActualPosition = null;

            long targetPts = ffmpeg.av_rescale_q(Math.Max(0, target.Ticks), TicksTimeBase, _streamTimeBase) + _formatStartPtsInStreamTb;
            // A VOB timeline seeks by its own navigation data; EAGAIN leaves the seek to the container.
            int code = _vobTimeline?.SeekToVobu(_formatCtx, targetPts, _streamTimeBase, ref _vobLastOffsetTicks, VobTimelineDecoderLabel)
                ?? ffmpeg.AVERROR(ffmpeg.EAGAIN);
            bool containerSeek = code == ffmpeg.AVERROR(ffmpeg.EAGAIN);
            long oneSecond = ffmpeg.av_rescale_q(TimeSpan.TicksPerSecond, TicksTimeBase, _streamTimeBase);
            bool held = false;
            for (long back = 0; ; back = Math.Max(2 * back, oneSecond))
            {
                if (containerSeek)
                    code = ffmpeg.avformat_seek_file(_formatCtx, _streamIndex, long.MinValue, targetPts - back, targetPts - back, 0);
                if (code < 0)
                {
                    AsioDiagnosticLog.Line($"[MiCo-Video] seek to {target.TotalSeconds:F3}s failed: {FormatError(code)}");
                    return;
                }

                ffmpeg.avcodec_flush_buffers(_codecCtx);
                _sentEof = false;
                ffmpeg.av_frame_unref(_heldFrame);
                held = false;
                TimeSpan? first = null;
                // Frames ending at or before the target are passed over unconverted; the last one
                // decoded is held so a target past the end still lands on a frame.
                while (ReceiveFrame(_frame))
                {
                    first ??= _lastPts;
                    ffmpeg.av_frame_unref(_heldFrame);
                    ffmpeg.av_frame_move_ref(_heldFrame, _frame);
                    held = true;
                    if (_lastPts + Format.FrameInterval > target) break;
                }
                if (!containerSeek || first <= target || targetPts - back <= _formatStartPtsInStreamTb) break;
            }
            if (!held) return;

            _pending = Convert(_heldFrame);
            ffmpeg.av_frame_unref(_heldFrame);
            PostSeekActualPosition = _pending.Pts;
        }
    }

    // Decodes the next frame into frame and sets _lastPts to its timeline position; false once
    // the decoder is drained. A read error ends the stream like EOF.
    private bool ReceiveFrame(AVFrame* frame)
    {
        while (true)
        {
            int code = ffmpeg.avcodec_receive_frame(_codecCtx, frame);
            if (code == 0)
            {
                long pts = frame->best_effort_timestamp == ffmpeg.AV_NOPTS_VALUE ? frame->pts : frame->best_effort_timestamp;
                // A frame without a timestamp follows the previous one by one frame interval.
                _lastPts = pts == ffmpeg.AV_NOPTS_VALUE
                    ? _lastPts + Format.FrameInterval
                    : TimeSpan.FromTicks(ffmpeg.av_rescale_q(pts - _formatStartPtsInStreamTb, _streamTimeBase, TicksTimeBase));
                return true;
            }
            if (code == ffmpeg.AVERROR_EOF) return false;
            if (code != ffmpeg.AVERROR(ffmpeg.EAGAIN)) throw new InvalidOperationException($"avcodec_receive_frame failed: {FormatError(code)}");
            if (_sentEof) return false;

            int read = ffmpeg.av_read_frame(_formatCtx, _packet);
            if (read < 0)
            {
                if (read != ffmpeg.AVERROR_EOF) AsioDiagnosticLog.Line($"[MiCo-Video] av_read_frame failed: {FormatError(read)}; ending the stream");
                // A null packet drains the frames the decoder still holds.
                ffmpeg.avcodec_send_packet(_codecCtx, null);
                _sentEof = true;
                continue;
            }
            if (_packet->stream_index == _streamIndex)
            {
                _vobTimeline?.ApplyOffset(_packet, _streamTimeBase, ref _vobLastOffsetTicks, isAudio: false, VobTimelineDecoderLabel, CancellationToken.None);
                // A packet the decoder rejects is skipped; the next one may decode.
                ffmpeg.avcodec_send_packet(_codecCtx, _packet);
            }
            ffmpeg.av_packet_unref(_packet);
        }
    }

    // Converts a decoded frame (moved to memory first when it is a hardware surface) to BGRA.
    private VideoFrame Convert(AVFrame* frame)
    {
        AVFrame* source = frame;
        if (frame->hw_frames_ctx is not null)
        {
            Check(ffmpeg.av_hwframe_transfer_data(_swFrame, frame, 0), "av_hwframe_transfer_data");
            source = _swFrame;
        }
        try
        {
            int width = source->width, height = source->height, stride = width * 4;
            _swsCtx = ffmpeg.sws_getCachedContext(_swsCtx, width, height, (AVPixelFormat)source->format,
                width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
            if (_swsCtx is null) throw new InvalidOperationException($"sws_getCachedContext failed for {(AVPixelFormat)source->format}.");
            var data = new byte[stride * height];
            fixed (byte* output = data)
            {
                ffmpeg.sws_scale(_swsCtx, source->data.ToArray(), source->linesize.ToArray(), 0, height,
                    [output], [stride]);
            }
            return new VideoFrame(_lastPts, width, height, stride, data);
        }
        finally
        {
            ffmpeg.av_frame_unref(_swFrame);
        }
    }

    private static int Check(int code, string call) =>
        code < 0 ? throw new InvalidOperationException($"{call} failed: {FormatError(code)}") : code;

    private static string FormatError(int code)
    {
        byte* buffer = stackalloc byte[256];
        ffmpeg.av_strerror(code, buffer, 256);
        return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"FFmpeg error {code}";
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = null;

            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
            AVPacket* packet = _packet;
            ffmpeg.av_packet_free(&packet);
            _packet = null;
            AVFrame* frame = _frame;
            ffmpeg.av_frame_free(&frame);
            frame = _heldFrame;
            ffmpeg.av_frame_free(&frame);
            frame = _swFrame;
            ffmpeg.av_frame_free(&frame);
            _frame = _heldFrame = _swFrame = null;
            AVCodecContext* codec = _codecCtx;
            ffmpeg.avcodec_free_context(&codec);
            _codecCtx = null;
            AVBufferRef* device = _hwDeviceCtx;
            ffmpeg.av_buffer_unref(&device);
            _hwDeviceCtx = null;
            AVFormatContext* format = _formatCtx;
            // Closed last: the streams the codec was set up from belong to it.
            if (format is not null) ffmpeg.avformat_close_input(&format);
            _formatCtx = null;
        }
    }
}
