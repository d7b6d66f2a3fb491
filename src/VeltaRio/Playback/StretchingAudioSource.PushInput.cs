using FFmpeg.AutoGen;

namespace VeltaRio.Playback;

public sealed partial class StretchingAudioSource
{
    /// <summary>
    /// Sends one interleaved Float32 block into <c>abuffer</c> as a frame stamped with
    /// <see cref="_inputPts"/> (in samples, the source's time base).
    /// </summary>
    private unsafe void PushInput(ReadOnlySpan<byte> data)
    {
        var samples = data.Length / _blockAlign;
        if (samples == 0)
        {
            return;
        }

        _inFrame->format = (int)WorkSampleFormat;
        _inFrame->sample_rate = _format.SampleRate;
        _inFrame->nb_samples = samples;
        _inFrame->pts = _inputPts;
        fixed (AVChannelLayout* layout = &_layout)
        {
            Check(ffmpeg.av_channel_layout_copy(&_inFrame->ch_layout, layout), "av_channel_layout_copy");
        }

        try
        {
            Check(ffmpeg.av_frame_get_buffer(_inFrame, 0), "av_frame_get_buffer");
            data[..(samples * _blockAlign)].CopyTo(new Span<byte>(_inFrame->data[0], samples * _blockAlign));
            // Without KEEP_REF the source takes the frame's buffers, leaving _inFrame empty for the
            // next block.
            Check(ffmpeg.av_buffersrc_add_frame_flags(_bufferSrc, _inFrame, 0), "av_buffersrc_add_frame_flags");
        }
        finally
        {
            ffmpeg.av_frame_unref(_inFrame);
        }

        _inputPts += samples;
        _graphInputBytes += samples * _blockAlign;
    }

    private static int Check(int code, string call) =>
        code < 0 ? throw new InvalidOperationException($"{call} failed: " + FormatError(code)) : code;
}
