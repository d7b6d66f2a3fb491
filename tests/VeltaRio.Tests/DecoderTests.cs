/*
 * Checks PcmDecoder against generated WAV files and an ffmpeg-built container: the format it
 * settles on from the rate resolver and channel request, seeking to exact frames, lead-in silence,
 * and failing opens. ReadAll drains Read into one buffer until it returns 0 and reinterprets the
 * bytes as floats. RampFrame turns a decoded sample back into the ramp frame it came from, so a
 * test can check which frame it is reading and not just its level.
 */
using VeltaRio.Playback;
using Xunit;

namespace VeltaRio.Tests;

public class DecoderTests
{
    private static float[] ReadAll(PcmDecoder decoder)
    {
        // The buffer must hold a whole decoded file, since each Read writes at the offset reached
        // so far.
        var buffer = new byte[1 << 22];
        int total = 0, read;
        while ((read = decoder.Read(buffer.AsSpan(total))) > 0) total += read;
        return TestMedia.Floats(buffer.AsSpan(0, total));
    }

    // The ramp frame a decoded 16-bit sample came from (written as x * 32767, read as / 32768).
    private static int RampFrame(float value) => (int)Math.Round(value * 32768.0 / 32767 * 20000);

    [Fact]
    public void DecodesToTheResolvedRateAndAskedChannels()
    {
        var sine = TestMedia.WriteWav(44100, 1, 44100, (n, _) => 0.5 * Math.Sin(n * 2 * Math.PI * 440 / 44100));
        // The resolver maps 44100 to 48000 and two channels are asked for, so this mono source is
        // both resampled and upmixed.
        using (var decoder = new PcmDecoder(sine, rate => rate == 44100 ? 48000 : 0, 2))
        {
            Assert.Equal(new MpcNe.Playback.AudioFormat(48000, 2, MpcNe.Playback.AudioSampleType.Float32), decoder.Format);
            Assert.Equal(1.0, decoder.Duration.TotalSeconds, 2);
            var samples = ReadAll(decoder);
            // 44100 frames resampled to 48000 Hz give about 48000 frames; the range allows slack
            // at the resampler's edges.
            Assert.InRange(samples.Length / 2, 47900, 48100);
            // Upmixed mono carries the same value in both channels of every frame.
            for (int i = 0; i < samples.Length; i += 2) Assert.Equal(samples[i], samples[i + 1]);
            Assert.True(samples.Max() > 0.3f);
        }

        // Same rate and channel count: the values come through as written.
        var ramp = TestMedia.WriteWav(44100, 1, 30000, TestMedia.Ramp);
        // The identity resolver and no channel request keep 44100 Hz and one channel, so nothing
        // is resampled.
        using (var decoder = new PcmDecoder(ramp, rate => rate, null))
        {
            Assert.Equal(1, decoder.Format.Channels);
            var samples = ReadAll(decoder);
            Assert.Equal(30000, samples.Length);
            // Stepping by 997 samples frames on both sides of the ramp's wrap at 20000.
            for (int n = 0; n < samples.Length; n += 997) Assert.Equal(n % 20000, RampFrame(samples[n]));
        }
    }

    [Fact]
    public void SeekToLandsOnTheExactSampleFrame()
    {
        // Two Float32 channels make 8 bytes per frame, so frame × 8 is that frame's byte position.
        var path = TestMedia.WriteWav(48000, 2, 96000, TestMedia.Ramp);
        using var decoder = new PcmDecoder(path, rate => rate, null);
        Assert.True(decoder.CanSeek);
        var buffer = new byte[8];
        // Positions go backward as well as forward, and one is next to the start.
        foreach (int frame in new[] { 12345, 1, 19999, 5000 })
        {
            Assert.True(decoder.SeekTo(frame * 8L));
            Assert.Equal(frame * 8L, decoder.PositionBytes);
            Assert.Equal(8, decoder.Read(buffer));
            Assert.Equal(frame, RampFrame(TestMedia.Floats(buffer)[0]));
        }
    }

    [Fact]
    public void AudioStartingAfterTheContainerStartIsLedInWithSilence()
    {
        // Video from 0 s, audio from 0.5 s.
        var path = TestMedia.Ffmpeg(".mkv", "-f lavfi -i testsrc=d=2:s=64x48:r=25 -itsoffset 0.5 -f lavfi -i sine=f=440:d=1.5 " +
            "-map 0:v -map 1:a -c:v mpeg4 -c:a flac");
        using var decoder = new PcmDecoder(path, rate => rate, null);
        var samples = ReadAll(decoder);
        Assert.Equal(2.0, samples.Length / 44100.0, 1);
        // Only the first 0.495 s must be exact zeros, leaving a margin before the audio starts at
        // 0.5 s.
        Assert.True(samples[..(int)(0.495 * 44100)].All(s => s == 0));
        Assert.Contains(samples[(int)(0.5 * 44100)..(int)(0.52 * 44100)], s => Math.Abs(s) > 0.05f);

        // A seek into the lead-in owes the rest of it as silence.
        Assert.True(decoder.SeekTo(decoder.Format.BlockAlign * 11025L));
        Assert.Equal(samples[11025..], ReadAll(decoder));
    }

    [Fact]
    public void UnreadableFilesFailToOpen()
    {
        var garbage = TestMedia.NewPath(".mp3");
        // Arbitrary bytes under an audio extension; opening them must throw.
        File.WriteAllBytes(garbage, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7919 % 251)).ToArray());
        Assert.Throws<InvalidOperationException>(() => new PcmDecoder(garbage, rate => rate, null));
        // A path that nothing was written to must also fail to open.
        Assert.Throws<InvalidOperationException>(() => new PcmDecoder(TestMedia.NewPath(".wav"), rate => rate, null));
    }
}
