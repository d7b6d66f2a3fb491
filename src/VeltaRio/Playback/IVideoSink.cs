using FFmpeg.AutoGen;
using MpcNe.Playback.Decoding;

namespace VeltaRio.Playback;

/// <summary>
/// Shows the video decoder's frames on the audio clock. HardwareDecodeDevice names the FFmpeg
/// hardware device type the sink can display from, or null for software decoding.
/// </summary>
public interface IVideoSink
{
    AVHWDeviceType? HardwareDecodeDevice { get; }

    void Initialize(FFmpegVideoDecoder decoder, MediaClock clock);

    void Start();

    void Pause();

    void Stop();

    void BeginSeek();

    void EndSeek();

    void RenderCurrentFrame();
}
