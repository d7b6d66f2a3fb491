using AsioStandIn;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using VeltaRio.Configuration;
using VeltaRio.Playback;
using Xunit;

namespace VeltaRio.Tests;

/// <summary>
/// A DVD title of two 3 s cells whose timestamps both start at 0.53 s: red video with 440 Hz, then
/// blue video with 1000 Hz.
/// </summary>
public class VobTests
{
    private static readonly Lazy<string> _vob = new(() =>
    {
        string Cell(string colour, int hz) => TestMedia.Ffmpeg(".mpg",
            $"-f lavfi -i color=c={colour}:s=720x480:r=30000/1001:d=3 -f lavfi -i sine=frequency={hz}:sample_rate=48000:duration=3 " +
            "-target ntsc-dvd -b:v 500k -ac 2");
        var dir = TestMedia.NewPath("");
        var xml = TestMedia.NewPath(".xml");
        File.WriteAllText(xml, $"<dvdauthor dest=\"{dir}\"><titleset><titles><video format=\"ntsc\" aspect=\"4:3\"/>" +
            $"<pgc><vob file=\"{Cell("red", 440)}\"/><vob file=\"{Cell("blue", 1000)}\"/></pgc></titles></titleset></dvdauthor>");
        TestMedia.Run("dvdauthor", $"-x \"{xml}\"");
        return Path.Combine(dir, "VIDEO_TS", "VTS_01_1.VOB");
    });

    private static string Vob => _vob.Value;

    // Both cells together run from the first cell's start to the second cell's end: 6.0 s.
    private const double TotalSeconds = 6.0;

    [Fact]
    public void TryStartTakesOnlyVobSetsWithNavPacks()
    {
        Assert.Null(VobNavigationTimeline.TryStart([TestMedia.WriteWav(48000, 1, 4800, TestMedia.Ramp)]));
        Assert.Null(VobNavigationTimeline.TryStart([TestMedia.Ffmpeg(".mp4", "-f lavfi -i sine=duration=1")]));
        // A DVD program stream whose NAV packs were never filled in (no authoring), named like a VOB.
        var plain = TestMedia.Ffmpeg(".vob", "-f lavfi -i color=s=720x480:d=1 -target ntsc-dvd");
        Assert.Null(VobNavigationTimeline.TryStart([plain]));

        using var whole = VobNavigationTimeline.TryStart([Vob])!;
        Assert.Equal(TotalSeconds, whole.DurationFrom(0.53).TotalSeconds, 1);

        // Split inside a VOBU, as a DVD splits its 1 GB files: the set still reads as one.
        var bytes = File.ReadAllBytes(Vob);
        int cut = bytes.Length / 2048 / 2 * 2048;
        var first = TestMedia.NewPath(".VOB");
        var second = TestMedia.NewPath(".vob");
        File.WriteAllBytes(first, bytes[..cut]);
        File.WriteAllBytes(second, bytes[cut..]);
        using var split = VobNavigationTimeline.TryStart([$"concat:{first}|{second}"])!;
        Assert.Equal(whole.DurationFrom(0.53), split.DurationFrom(0.53));
    }

    [Fact]
    public void PcmDecoderPlaysBothCellsInOrder()
    {
        using var timeline = VobNavigationTimeline.TryStart([Vob]);
        using var decoder = new PcmDecoder(Vob, rate => rate, 2, timeline);
        Assert.Equal(TotalSeconds, decoder.Duration.TotalSeconds, 1);

        var tones = Tones(decoder, out double seconds);
        Assert.Equal(TotalSeconds, seconds, 1);
        // Every window holds one of the tones (no gap), 440 Hz up to the cell boundary at 3.0 s and
        // 1000 Hz after it (no jump back into the first cell).
        for (int w = 1; w < tones.Count - 1; w++)
            if (Math.Abs(w * Window - 3.0) > 0.1) Assert.Equal(w * Window < 3.0 ? 440 : 1000, tones[w]);
    }

    [Fact]
    public void SeeksLandInTheCellOfTheTarget()
    {
        using var timeline = VobNavigationTimeline.TryStart([Vob]);
        using var decoder = new PcmDecoder(Vob, rate => rate, 2, timeline);
        foreach (var (target, tone) in new[] { (4.5, 1000), (1.5, 440), (3.2, 1000) })
        {
            Assert.True(decoder.SeekTo((long)(target * decoder.Format.BytesPerSecond)));
            var tones = Tones(decoder, out double rest);
            Assert.Equal(tone, tones[1]);
            Assert.Equal(TotalSeconds - target, rest, 1);
        }

        using var video = FFmpegVideoDecoder.TryOpen(Vob, null, timeline)!;
        video.Seek(TimeSpan.FromSeconds(4.5));
        Assert.Equal(4.5, video.PostSeekActualPosition!.Value.TotalSeconds, 1);
        Assert.True(video.TryReadFrame(out var frame));
        using (frame)
        {
            // BGRA: the second cell is blue.
            Assert.True(frame!.Data[0] > 150 && frame.Data[2] < 100, $"B={frame.Data[0]} R={frame.Data[2]}");
        }
    }

    [Fact]
    public async Task PlayerOpensTheVobWithBothCells()
    {
        var sink = new AsioAudioSink(AsioPlaybackMode.Native, 48000, 0, () => new StandInAsioOutput([48000]));
        using var player = new MiCoPlayer(sink, null);
        await player.OpenAsync(Vob);
        Assert.Equal(TotalSeconds, player.Duration.TotalSeconds, 1);
    }

    private const double Window = 0.1;

    // Reads to the end; the tone of each 0.1 s window by zero crossings of the left channel
    // (0 for anything else).
    private static List<int> Tones(PcmDecoder decoder, out double seconds)
    {
        int windowBytes = (int)(Window * decoder.Format.BytesPerSecond) / 8 * 8;
        var buffer = new byte[windowBytes];
        var tones = new List<int>();
        long total = 0;
        while (true)
        {
            int got = 0, n;
            while (got < windowBytes && (n = decoder.Read(buffer.AsSpan(got))) > 0) got += n;
            total += got;
            if (got < windowBytes) break;
            var samples = TestMedia.Floats(buffer);
            int crossings = 0;
            for (int i = 2; i < samples.Length; i += 2)
                if ((samples[i] >= 0) != (samples[i - 2] >= 0)) crossings++;
            double hz = crossings / 2 / Window;
            tones.Add(Math.Abs(hz - 440) < 40 ? 440 : Math.Abs(hz - 1000) < 60 ? 1000 : 0);
        }
        seconds = total / (double)decoder.Format.BytesPerSecond;
        return tones;
    }
}
