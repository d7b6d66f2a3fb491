namespace MpcNe.Playback;

/// <summary>
/// Sample layouts the playback pipeline hands between stages; interleaved 32-bit float is the only
/// one the decoder produces.
/// </summary>
public enum AudioSampleType
{
    Float32,
}

/// <summary>
/// Interleaved PCM layout: one sample frame holds one sample per channel.
/// </summary>
public readonly record struct AudioFormat(int SampleRate, int Channels, AudioSampleType SampleType)
{
    public int BlockAlign => Channels * sizeof(float);

    public int BytesPerSecond => SampleRate * BlockAlign;

    public long BytesForTime(TimeSpan time) => AudioFormatExtensions.BytesForSeconds(this, time.TotalSeconds);
}

public static class AudioFormatExtensions
{
    public static TimeSpan TimeForBytes(this AudioFormat format, long bytes) =>
        format.BytesPerSecond <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromTicks((long)Math.Round(bytes * (double)TimeSpan.TicksPerSecond / format.BytesPerSecond));

    /// <summary>
    /// Whole sample frames only, so the result always falls on a frame boundary.
    /// </summary>
    public static long BytesForSeconds(this AudioFormat format, double seconds) =>
        (long)Math.Round(seconds * format.SampleRate) * format.BlockAlign;
}
