using FFmpeg.AutoGen;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;

namespace VeltaRio.Playback;

public sealed unsafe partial class PcmDecoder
{
    // Opens the container, picks the best audio stream and sets up the decoder and the resampler
    // to interleaved float. Everything the reading half relies on is set here; a failure throws
    // and the constructor disposes what was allocated.
    private void Open(string path, Func<int, int> rateResolver, int? requiredChannels)
    {
        AVFormatContext* formatCtx = null;
        Check(FFmpegInitializer.OpenInput(path, &formatCtx), "avformat_open_input");
        _formatCtx = formatCtx;

        Check(ffmpeg.avformat_find_stream_info(_formatCtx, null), "avformat_find_stream_info");

        AVCodec* codec = null;
        _audioStreamIndex = Check(ffmpeg.av_find_best_stream(_formatCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0), "av_find_best_stream(audio)");
        AVStream* stream = _formatCtx->streams[_audioStreamIndex];
        _streamTimeBase = stream->time_base;

        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx is null) throw new InvalidOperationException("avcodec_alloc_context3 failed.");
        Check(ffmpeg.avcodec_parameters_to_context(_codecCtx, stream->codecpar), "avcodec_parameters_to_context");
        // Frame timestamps come out in the stream's time base, which the reading half assumes.
        _codecCtx->pkt_timebase = stream->time_base;
        Check(ffmpeg.avcodec_open2(_codecCtx, codec, null), "avcodec_open2");

        _sourceRate = _codecCtx->sample_rate;
        if (_sourceRate <= 0) throw new InvalidOperationException($"Audio stream has no sample rate: {path}");
        int outRate = rateResolver(_sourceRate);
        int outChannels = requiredChannels ?? _codecCtx->ch_layout.nb_channels;
        Format = new AudioFormat(outRate, outChannels, OutputSampleType);

        AVChannelLayout inLayout;
        AVChannelLayout outLayout;
        // A source without channel positions (some WAV and raw streams) gets the default layout
        // for its count, so the resampler can build a mixing matrix.
        if (_codecCtx->ch_layout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
            ffmpeg.av_channel_layout_default(&inLayout, _codecCtx->ch_layout.nb_channels);
        else
            Check(ffmpeg.av_channel_layout_copy(&inLayout, &_codecCtx->ch_layout), "av_channel_layout_copy");
        ffmpeg.av_channel_layout_default(&outLayout, outChannels);
        try
        {
            SwrContext* swr = null;
            Check(ffmpeg.swr_alloc_set_opts2(&swr, &outLayout, OutputSampleFormat, outRate,
                &inLayout, _codecCtx->sample_fmt, _sourceRate, 0, null), "swr_alloc_set_opts2");
            _swrCtx = swr;
            Check(ffmpeg.swr_init(_swrCtx), "swr_init");
        }
        finally
        {
            ffmpeg.av_channel_layout_uninit(&inLayout);
            ffmpeg.av_channel_layout_uninit(&outLayout);
        }

        // Positions are measured from the container start, so a stream that starts later than
        // the container begins with that lead-in as silence.
        (_containerStartSec, _formatStartPtsInStreamTb) = FFmpegInitializer.ContainerStart(_formatCtx, _streamTimeBase);
        _containerDuration = _formatCtx->duration > 0
            ? TimeSpan.FromSeconds(_formatCtx->duration / (double)ffmpeg.AV_TIME_BASE)
            : stream->duration > 0
                ? TimeSpan.FromSeconds(stream->duration * _streamTimeBase.num / (double)_streamTimeBase.den)
                : TimeSpan.Zero;
        if (stream->start_time != ffmpeg.AV_NOPTS_VALUE && stream->start_time > _formatStartPtsInStreamTb)
            _leadingSilenceTotalBytes = BytesForPts(stream->start_time);
        _pendingSilenceBytes = _leadingSilenceTotalBytes;

        // A real video stream anchors container seeks (it carries the keyframe index); cover art
        // does not.
        int video = ffmpeg.av_find_best_stream(_formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
        if (video >= 0 && (_formatCtx->streams[video]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
        {
            _seekAnchorStreamIndex = video;
            _seekAnchorTimeBase = _formatCtx->streams[video]->time_base;
        }

        // Only the audio and the seek anchor are demuxed; the rest would be read and dropped.
        for (int i = 0; i < _formatCtx->nb_streams; i++)
        {
            if (i != _audioStreamIndex && i != _seekAnchorStreamIndex)
                _formatCtx->streams[i]->discard = AVDiscard.AVDISCARD_ALL;
        }

        CanSeek = _formatCtx->pb is not null && (_formatCtx->pb->seekable & ffmpeg.AVIO_SEEKABLE_NORMAL) != 0;

        _frame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        if (_frame is null || _packet is null) throw new InvalidOperationException("av_frame_alloc/av_packet_alloc failed.");
    }

    private static int Check(int code, string call) =>
        code < 0 ? throw new InvalidOperationException($"{call} failed: {FormatError(code)}") : code;
}
