/*
 * Tests FFmpegVideoDecoder on clips made with the ffmpeg CLI. The main clip is 2 s at 160x120, 25
 * fps, with B-frames; it is built once through Lazy and shared by the tests that use it. The tests
 * check frame size, BGRA layout and presentation order. They check that a seek lands on the frame
 * whose 40 ms span covers the target, in both an MP4 and an MPEG program stream. They also check
 * that audio-only files give null while a missing file throws, and that VideoProbe writes its
 * summary to the diagnostic log.
 */
using FFmpeg.AutoGen;
using MpcNe.Configuration;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using Xunit;

namespace VeltaRio.Tests;

public class VideoDecoderTests
{
    /// <summary>
    /// -bf 2 adds B-frames, so decode order differs from presentation order; -g 12 puts a keyframe
    /// every 12 frames, or 480 ms.
    /// </summary>
    private static readonly Lazy<string> Clip = new(() => TestMedia.Ffmpeg(".mp4",
        "-f lavfi -i testsrc=d=2:s=160x120:r=25 -f lavfi -i sine=d=2 -c:v mpeg4 -bf 2 -g 12 -c:a aac -shortest"));

    private static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

    [Fact]
    public void DecodesEveryFrameAsBgraInRisingPtsOrder()
    {
        using var decoder = FFmpegVideoDecoder.TryOpen(Clip.Value, null, null)!;
        // 25 fps gives a 40 ms frame interval.
        Assert.Equal((160, 120, 25.0, Ms(40)), (decoder.Format.Width, decoder.Format.Height, decoder.Format.AvgFrameRate, decoder.Format.FrameInterval));
        Assert.Equal(2.0, decoder.Duration.TotalSeconds, 1);
        Assert.True(decoder.CanSeek);

        var pts = new List<TimeSpan>();
        while (decoder.TryReadFrame(out var frame))
        {
            using (frame)
            {
                // 4 bytes per pixel with no row padding.
                Assert.Equal(160 * 4, frame!.Stride);
                Assert.Equal(160 * 120 * 4, frame.Data.Length);
                pts.Add(frame.Pts);
            }
        }
        // 2 s at 25 fps gives 50 frames with PTS 0, 40, ..., 1960 ms, rising with no gaps.
        Assert.Equal(Enumerable.Range(0, 50).Select(i => Ms(40 * i)), pts);
    }

    [Fact]
    public void SeekLandsOnTheFrameCoveringTheTarget()
    {
        // A hardware device that cannot be created here falls back to software decoding.
        using var decoder = FFmpegVideoDecoder.TryOpen(Clip.Value, AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA, null)!;
        // No seek yet, so there is no landing position.
        Assert.Null(decoder.PostSeekActualPosition);
        // Forward between keyframes, backwards, onto a frame boundary, past the end.
        foreach (var (target, landing) in new[] { (1230, 1200), (300, 280), (1000, 1000), (5000, 1960) })
        {
            decoder.Seek(Ms(target));
            // The landing is the frame whose span covers the target. For example, 1230 lands on
            // 1200, which covers 1200 to 1240, and 5000, past the end, lands on the last frame at
            // 1960.
            Assert.Equal(Ms(landing), decoder.PostSeekActualPosition);
            Assert.True(decoder.TryReadFrame(out var frame));
            Assert.Equal(Ms(landing), frame!.Pts);
        }
        // The frame at 1960 was the last one; nothing follows it.
        Assert.False(decoder.TryReadFrame(out var none));
        Assert.Null(none);

        decoder.Seek(Ms(1230));
        decoder.TryReadFrame(out _);
        Assert.True(decoder.TryReadFrame(out var next));
        // After landing on 1200 the decoder continues with the next frame at 1240.
        Assert.Equal(Ms(1240), next!.Pts);
    }

    [Fact]
    public void SeekInAnMpegProgramStreamLandsOnTheFrameCoveringTheTarget()
    {
        // MPEG-PS has no keyframe index, so the container seek may land past the keyframe a target needs.
        var ps = TestMedia.Ffmpeg(".mpg", "-f lavfi -i testsrc=s=352x288:r=25:d=4 -c:v mpeg2video -g 25 -f mpeg");
        using var decoder = FFmpegVideoDecoder.TryOpen(ps, null, null)!;
        // Inside a GOP, and inside the last one.
        foreach (var (target, landing) in new[] { (500, 480), (1300, 1280), (3500, 3480) })
        {
            decoder.Seek(Ms(target));
            // For example, 500 lands on the frame at 480, which covers 480 to 520.
            Assert.Equal(Ms(landing), decoder.PostSeekActualPosition);
        }
    }

    [Fact]
    public void FilesWithoutRealVideoGiveNullAndUnreadableOnesThrow()
    {
        var wav = TestMedia.WriteWav(44100, 1, 4410, (_, _) => 0);
        var coverArt = TestMedia.Ffmpeg(".mp3", "-f lavfi -i sine=d=1 -f lavfi -i color=s=32x32:d=0.04 -map 0 -map 1 -c:v mjpeg -disposition:v attached_pic");
        // A WAV has no video stream.
        Assert.Null(FFmpegVideoDecoder.TryOpen(wav, null, null));
        // A still picture attached to an MP3 does not count as video.
        Assert.Null(FFmpegVideoDecoder.TryOpen(coverArt, null, null));
        // NewPath only makes up a name, so the file does not exist and the open throws rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(() => FFmpegVideoDecoder.TryOpen(TestMedia.NewPath(".mp4"), null, null));
    }

    [Fact]
    public void VideoProbeLogsItsSummaryToTheDiagnosticLog()
    {
        // Starts or continues the session before VideoProbe writes to the log.
        AsioDiagnosticLog.ContinueSession();
        VideoProbe.Run(Clip.Value);
        var log = File.ReadAllText(AppSettings.DiagnosticLogPath);
        Assert.Contains($"VideoProbe — {Path.GetFileName(Clip.Value)}", log);
        // 50 frames from 0 to 1.96 s with no PTS going backwards.
        Assert.Contains("[VideoProbe] DONE frames=50 regressions=0 firstPts=0.000s lastPts=1.960s", log);
        Assert.Contains("[VideoProbe] RESULT: PTS strictly monotonic", log);
    }
}
