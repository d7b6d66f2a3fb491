/*
 * Tests StretchingAudioSource over SineSource, a 2 s stereo 440 Hz sine held in memory at 48 kHz
 * in float32. Output length is measured by its sample count and pitch by sign changes on the left
 * channel. Near allows a 3% error either way. ReadAll drains the stretcher in 4096-byte reads
 * until Read returns 0. Other tests inspect the RateSegment events, seeking on the stretched
 * timeline, and the byte-exact pass-through at tempo 1 without pitch.
 */
using System.Runtime.InteropServices;
using MpcNe.Playback;
using VeltaRio.Playback;
using Xunit;

namespace VeltaRio.Tests;

public class StretchTests
{
    /// <summary>2 s of a stereo sine at 48 kHz, read straight from memory.</summary>
    private sealed class SineSource : IAudioSource
    {
        /// <summary>
        /// i / 2 is integer division, so both channels of a frame share one phase. 192000 samples
        /// are 96000 frames, which is 2 s.
        /// </summary>
        public readonly float[] Samples = Enumerable.Range(0, 2 * 96000).Select(i => (float)(0.5 * Math.Sin(i / 2 * 2 * Math.PI * 440 / 48000))).ToArray();
        /// <summary>
        /// Measured in bytes, not samples or frames.
        /// </summary>
        private int _position;
        public AudioFormat Format { get; } = new(48000, 2, AudioSampleType.Float32);
        /// <summary>
        /// Each float sample is 4 bytes.
        /// </summary>
        public TimeSpan Duration => Format.TimeForBytes(Samples.Length * 4L);
        public TimeSpan Position => Format.TimeForBytes(_position);
        public bool CanSeek => true;
        public byte[]? CoverArtBytes => null;
        public int Read(Span<byte> destination)
        {
            var left = MemoryMarshal.AsBytes(Samples.AsSpan())[_position..];
            int count = Math.Min(left.Length, destination.Length);
            left[..count].CopyTo(destination);
            _position += count;
            return count;
        }
        /// <summary>
        /// Seek converts the time to a byte offset, so Read continues from that byte.
        /// </summary>
        public void Seek(TimeSpan position) => _position = (int)Format.BytesForTime(position);
    }

    private static float[] ReadAll(StretchingAudioSource stretch)
    {
        var output = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = stretch.Read(buffer)) > 0) output.Write(buffer, 0, read);
        return TestMedia.Floats(output.ToArray());
    }

    // Sign changes on the left channel: twice the frequency times the length.
    private static int Crossings(float[] samples)
    {
        int count = 0;
        // Counts a crossing whenever two consecutive left samples differ in sign.
        for (int i = 2; i < samples.Length; i += 2) if (samples[i - 2] < 0 != samples[i] < 0) count++;
        return count;
    }

    private static void Near(double expected, double actual) => Assert.InRange(actual, expected * 0.97, expected * 1.03);

    [Theory]
    [InlineData(2.0)]
    [InlineData(0.5)]
    [InlineData(0.3)] // below one atempo's floor: two chained stages
    public void TempoScalesTheLengthAndKeepsThePitch(double tempo)
    {
        var source = new SineSource();
        using var stretch = new StretchingAudioSource(source);
        stretch.SetTempo(tempo);
        var output = ReadAll(stretch);
        // Output length over input length should equal 1/tempo.
        Near(1 / tempo, output.Length / (double)source.Samples.Length);
        // At tempo 2 the output is half as long, so it has half the crossings; times the tempo
        // gives 1 when the pitch is unchanged.
        Near(1.0, Crossings(output) / (double)Crossings(source.Samples) * tempo);
    }

    [Fact]
    public void PitchShiftKeepsTheLengthAndRaisesTheFrequency()
    {
        var source = new SineSource();
        using var stretch = new StretchingAudioSource(source);
        // 1200 cents is one octave, so the frequency doubles.
        stretch.SetPitchCents(1200);
        var output = ReadAll(stretch);
        Near(1.0, output.Length / (double)source.Samples.Length);
        // The length stays the same while the crossings double.
        Near(2.0, Crossings(output) / (double)Crossings(source.Samples));
    }

    [Fact]
    public void TempoChangeOnARunningGraphIsRetunedInPlace()
    {
        using var stretch = new StretchingAudioSource(new SineSource());
        var segments = new List<StretchingAudioSource.RateSegment>();
        // The list collects every segment the stretcher starts: one for the first tempo, one for
        // the retune.
        stretch.RateSegmentStarted += segments.Add;
        stretch.SetTempo(1.5);
        var buffer = new byte[48000];
        // A full buffer comes back, so the graph is running before the tempo changes.
        Assert.Equal(buffer.Length, stretch.Read(buffer));

        stretch.SetTempo(2.0);
        Assert.True(stretch.Read(buffer) > 0);
        Assert.Equal(2, segments.Count);
        var retune = segments[1];
        Assert.Equal(2.0, retune.Tempo);
        // A retune keeps everything the graph holds, so nothing is skipped.
        Assert.Equal(TimeSpan.Zero, retune.Skipped);
        Assert.False(retune.DropPending);
        // The retune begins no earlier than the 48000 bytes already read.
        Assert.True(retune.From >= stretch.Format.TimeForBytes(48000));
    }

    [Fact]
    public void SeekAtTempoTwoKeepsPositionOnTheStretchedTimeline()
    {
        using var stretch = new StretchingAudioSource(new SineSource());
        stretch.SetTempo(2.0);
        // 48000 bytes read at tempo 2 before the seek.
        Assert.Equal(48000, stretch.Read(new byte[48000]));
        stretch.Seek(TimeSpan.FromSeconds(1.5));
        ReadAll(stretch);
        // After the seek, reading to the end leaves Position within 50 ms of Duration.
        Assert.InRange((stretch.Position - stretch.Duration).Duration().TotalSeconds, 0, 0.05);
    }

    [Fact]
    public void TempoOneWithoutPitchPassesBytesThroughUnchanged()
    {
        var source = new SineSource();
        using var stretch = new StretchingAudioSource(source);
        // At tempo 1 with no pitch shift the samples come back bit for bit.
        Assert.Equal(source.Samples, ReadAll(stretch));
        Assert.Equal(source.Duration, stretch.Position);
    }
}
