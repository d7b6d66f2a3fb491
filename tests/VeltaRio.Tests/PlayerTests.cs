/*
 * Plays generated WAV ramps through MiCoPlayer into an AsioAudioSink and checks, sample by sample,
 * what each StandInAsioOutput received. NewPlayer builds the sink with a factory that records
 * every output it creates, so Device is always the newest one, for example after a rate change or
 * a driver reset. Each ramp sample encodes its frame number, and Frames turns the left channel
 * back into those numbers. That lets a test assert exactly which frames played and in what order.
 * Until polls on the test thread and Ended awaits MediaEnded, both with a 10 s limit.
 */
using AsioStandIn;
using MpcNe.Playback;
using MpcNe.Playback.Output;
using VeltaRio.Configuration;
using VeltaRio.Playback;
using Xunit;

namespace VeltaRio.Tests;

/// <summary>The player on an AsioAudioSink whose device is the stand-in; 8 kHz stereo ramps, so a sample tells its frame.</summary>
public sealed class PlayerTests : IDisposable
{
    /// <summary>
    /// Locked because the factory may run on the player's threads while Device reads on the test
    /// thread. List order is creation order.
    /// </summary>
    private readonly List<StandInAsioOutput> _devices = [];
    private AsioAudioSink _sink = null!;
    /// <summary>
    /// Dispose disposes only the latest player, so tests that build several players dispose the
    /// earlier ones themselves.
    /// </summary>
    private MiCoPlayer? _player;

    private StandInAsioOutput Device
    {
        // With no output created yet, the index ^1 on the empty list throws.
        get { lock (_devices) return _devices[^1]; }
    }

    /// <summary>
    /// rates are the sample rates the created output accepts. mode, resampleRate and marginMs go
    /// unchanged to AsioAudioSink.
    /// </summary>
    private MiCoPlayer NewPlayer(int[] rates, AsioPlaybackMode mode = AsioPlaybackMode.Native, int resampleRate = 48000, int marginMs = 0)
    {
        // The factory runs every time the sink needs a new output, so one sink can produce several
        // devices.
        _sink = new AsioAudioSink(mode, resampleRate, marginMs, () =>
        {
            var device = new StandInAsioOutput(rates);
            lock (_devices) _devices.Add(device);
            return device;
        });
        return _player = new MiCoPlayer(_sink, null);
    }

    public void Dispose() => _player?.Dispose();

    /// <summary>
    /// The frame count truncates: 1.5 s at 8000 gives 12000 frames, numbered 0 to 11999.
    /// </summary>
    private static string Ramp(double seconds, int rate = 8000) => TestMedia.WriteWav(rate, 2, (int)(seconds * rate), TestMedia.Ramp);

    /// <summary>The decoded value of ramp frame n (16-bit, then float).</summary>
    private static float V(int n) => (float)(Math.Round(n % 20000 / 20000.0 * 32767) / 32768);

    /// <summary>Frame numbers of the non-silent left samples.</summary>
    private static List<int> Frames(float[] samples)
    {
        var frames = new List<int>();
        // Steps by 2 to read only the left channel of interleaved stereo.
        for (int i = 0; i < samples.Length; i += 2)
            if (samples[i] != 0) frames.Add((int)Math.Round(samples[i] * 32768.0 / 32767 * 20000));
        return frames;
    }

    /// <summary>Polls on the test's own thread: the thread pool can lag by a second on a busy machine.</summary>
    private static void Until(Func<bool> done)
    {
        // TickCount64 is in milliseconds, so this is a 10 s limit.
        var deadline = Environment.TickCount64 + 10000;
        while (!done())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException();
            Thread.Sleep(5);
        }
    }

    private static Task Ended(MiCoPlayer player)
    {
        var ended = new TaskCompletionSource();
        // TrySetResult does not throw if the event fires again after the task is already complete.
        player.MediaEnded += (_, _) => ended.TrySetResult();
        // Awaiting this throws TimeoutException if the end has not come within 10 s.
        return ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task PlaysTheFileToTheEndThenStopsAtTheStart()
    {
        var player = NewPlayer([8000]);
        // Subscribed before Play so that an early MediaEnded cannot be missed.
        var ended = Ended(player);
        await player.OpenAsync(Ramp(1.5));
        Assert.Equal(PlaybackState.Ready, player.State);
        player.Volume = 0.5;
        player.Play();
        await ended;

        // 12000 frames minus the silent frame 0 leaves 1 to 11999: every frame played exactly
        // once, in order, with nothing dropped or resampled.
        Assert.Equal(Enumerable.Range(1, 11999), Frames(Device.Received.Select(s => s * 2).ToArray()));
        Assert.Equal(PlaybackState.Stopped, player.State);
        // At the end the player stops and rewinds to zero.
        Assert.Equal(TimeSpan.Zero, player.Position);
    }

    [Fact]
    public async Task PauseSeekAndJumpMoveWhatTheDeviceReceivesNext()
    {
        // The file and the device are both at 48 kHz, so frames arrive unresampled.
        var player = NewPlayer([48000]);
        await player.OpenAsync(Ramp(13, 48000));
        player.Play();
        Until(() => Frames(Device.Received).Count > 1000);
        player.Pause();
        var paused = Frames(Device.Received).Count;
        Thread.Sleep(100);
        // No frame arrived in 100 ms, so Pause stops feeding the output at once.
        Assert.Equal(paused, Frames(Device.Received).Count);

        player.SeekTo(TimeSpan.FromSeconds(1));
        // Seeking while paused leaves the player paused and sets Position exactly.
        Assert.Equal(PlaybackState.Paused, player.State);
        Assert.Equal(TimeSpan.FromSeconds(1), player.Position);
        player.Play();
        Until(() => Frames(Device.Received).Count > paused + 500);
        player.Pause();
        // The first frame after resuming is frame 48000 (1 s), whose ramp value encodes 48000 %
        // 20000 = 8000.
        Assert.Equal(48000 % 20000, Frames(Device.Received)[paused]);

        // 11 s ahead lies beyond the cache's read-ahead: silence until it is decoded, then exactly the target.
        var before = Frames(Device.Received).Count;
        // The target is taken from Position before the jump.
        var target = player.Position + TimeSpan.FromSeconds(11);
        player.JumpBy(TimeSpan.FromSeconds(11));
        // A jump from pause resumes playing.
        Assert.Equal(PlaybackState.Playing, player.State);
        Until(() => Frames(Device.Received).Count > before);
        // Frames skips the silence that comes first, so index before is the first decoded frame
        // after the jump.
        Assert.Equal((int)Math.Round(target.TotalSeconds * 48000) % 20000, Frames(Device.Received)[before]);
    }

    [Fact]
    public async Task LoopPlaysTheStretchTheAskedTimesWithTheGapThenPausesAtA()
    {
        var player = NewPlayer([8000]);
        await player.OpenAsync(Ramp(1.5));
        // At 8 kHz, A is frame 2000 and B is frame 4000.
        var a = TimeSpan.FromSeconds(0.25);
        var b = TimeSpan.FromSeconds(0.5);
        player.RestoreLoop(a, b, enabled: true);
        // A gap of 0.1 s is 800 frames of silence between passes.
        player.SetLoopOptions(TimeSpan.FromSeconds(0.1), repeatCount: 2);
        player.Play();
        // After the repeats the player pauses and parks at A.
        Until(() => player.State == PlaybackState.Paused);
        Assert.Equal(a, player.Position);

        // A-B is 2000 frames, faded over 40 at B (and at A after a wrap); the gap is 800 frames.
        var left = Device.Received.Where((_, i) => i % 2 == 0).ToArray();
        // V(2000) is the exact float that frame A decodes to, so this finds where the first pass
        // begins.
        int first = Array.IndexOf(left, V(2000));
        for (int pass = 0; pass < 2; pass++)
        {
            // Each pass takes 2000 loop frames plus the 800-frame gap: 2800.
            int at = first + pass * 2800;
            for (int k = 0; k < 2000; k++)
            {
                // Inside a fade the sample may not exceed its full value times min(frames left to
                // B, frames since the wrap) / 40. For example, k = 1999 allows at most V(3999) /
                // 40. Every other frame must match exactly.
                if (k >= 1960 || (pass == 1 && k < 40)) Assert.InRange(left[at + k], 0, V(2000 + k) * Math.Min(2000 - k, pass == 1 ? k + 1 : 40) / 40f + 1e-6);
                else Assert.Equal(V(2000 + k), left[at + k]);
            }
            if (pass == 0) Assert.All(left[(at + 2000)..(at + 2800)], s => Assert.Equal(0f, s));
        }
        // 4800 = 2800 + 2000: after the second pass only silence follows, with no third pass.
        Assert.All(left[(first + 4800)..], s => Assert.Equal(0f, s));

        player.RestoreLoop(a, TimeSpan.FromSeconds(5), enabled: true);
        // A B at 5 s lies past the 1.5 s file, so the restore drops both points and disables the
        // loop.
        Assert.Null(player.LoopStart);
        Assert.Null(player.LoopEnd);
        Assert.False(player.LoopEnabled);

        player.RestoreLoop(a, b, enabled: false);
        player.SeekTo(TimeSpan.FromSeconds(1));
        player.ToggleLoop();
        Assert.True(player.LoopEnabled);
        // Enabling the loop from 1 s, which is outside A-B, moves the position to A.
        Assert.Equal(a, player.Position);

        player.ClearLoopPoint(LoopPoint.End);
        Assert.Equal(a, player.LoopStart);
        Assert.Null(player.LoopEnd);
        // Clearing B keeps A but turns the loop off.
        Assert.False(player.LoopEnabled);
    }

    [Fact]
    public async Task TempoTwoHalvesTheOutputAndPositionFollowsMediaTime()
    {
        var player = NewPlayer([8000]);
        var path = Ramp(3);
        // Set before OpenAsync; the tempo carries over to the file opened next.
        player.Tempo = 2;
        var ended = Ended(player);
        await player.OpenAsync(path);
        player.Play();
        Until(() => _sink.OutputPosition > TimeSpan.FromSeconds(0.3));
        player.Pause();
        // OutputPosition counts device time and Position counts media time, so at tempo 2 the
        // first is half of the second, within 50 ms.
        Assert.InRange((player.Position - 2 * _sink.OutputPosition).Duration().TotalSeconds, 0, 0.05);
        player.Play();
        await ended;
        // The 3 s file plays in about 1.5 s of output.
        Assert.InRange(_sink.OutputPosition.TotalSeconds, 1.45, 1.55);

        player.Tempo = 1;
        player.PitchCents = 300;
        ended = Ended(player);
        await player.OpenAsync(path);
        player.Play();
        await ended;
        // A 300-cent pitch shift at tempo 1 leaves the output about 3 s long.
        Assert.InRange(_sink.OutputPosition.TotalSeconds, 2.9, 3.1);
    }

    [Fact]
    public async Task NativeKeepsSupportedRatesResampleDoesNotAndResetsKeepTheDacMargin()
    {
        var player = NewPlayer([8000, 16000, 48000]);
        await player.OpenAsync(Ramp(0.5));
        // In Native mode a rate the device supports is kept.
        Assert.Equal(8000, Device.OutputWaveFormat.SampleRate);
        // A new rate recreates the output.
        await player.OpenAsync(Ramp(0.5, 16000));
        Assert.Equal(2, _devices.Count);
        // The first output is disposed before its replacement.
        Assert.True(_devices[0].IsDisposed);
        Assert.Equal(16000, Device.OutputWaveFormat.SampleRate);
        await player.OpenAsync(Ramp(0.5, 22050));
        // 22050 is unsupported, so the output opens at 48000, which is both resampleRate and a
        // rate the device accepts.
        Assert.Equal(48000, Device.OutputWaveFormat.SampleRate);
        player.Dispose();

        player = NewPlayer([8000, 44100], AsioPlaybackMode.Resample, resampleRate: 44100);
        await player.OpenAsync(Ramp(0.5));
        // Resample mode uses resampleRate even though the device supports the file's 8000.
        Assert.Equal(44100, Device.OutputWaveFormat.SampleRate);
        player.Dispose();

        // A rate the device lacks fails the open; the next open gets a fresh output and plays.
        player = NewPlayer([48000], resampleRate: 44100);
        // Neither 22050 nor resampleRate 44100 is supported, so the open fails even though 48000
        // is.
        await Assert.ThrowsAsync<ArgumentException>(() => player.OpenAsync(Ramp(0.5, 22050)));
        await player.OpenAsync(Ramp(0.5, 48000));
        player.Play();
        Until(() => Frames(Device.Received).Count > 1000);
        player.Dispose();

        _devices.Clear();
        // 100 ms at 8 kHz is 800 frames, or 1600 interleaved samples.
        player = NewPlayer([8000], marginMs: 100);
        await player.OpenAsync(Ramp(2));
        player.Play();
        Until(() => Frames(Device.Received).Count > 1000);
        var old = Device;
        old.RaiseDriverResetRequest();
        Until(() => _devices.Count == 2 && Frames(Device.Received).Count > 100);
        Assert.True(old.IsDisposed);
        var received = Device.Received;
        // The new output starts with at least the margin of silence.
        Assert.True(Array.FindIndex(received, s => s != 0) >= 2 * 800);
        var resumed = Frames(received);
        // Playback resumes after the last frame the old output got, so nothing repeats.
        Assert.True(resumed[0] > Frames(old.Received)[^1]);
        // The next 100 frames are consecutive, with no gap.
        Assert.Equal(Enumerable.Range(resumed[0], 100), resumed.Take(100));
    }

    [Fact]
    public async Task UnreadableFileFailsAndANewerOpenSupersedesAnOlder()
    {
        var player = NewPlayer([8000]);
        var bad = TestMedia.NewPath(".wav");
        // Five bytes cannot be parsed as a WAV.
        File.WriteAllBytes(bad, [1, 2, 3, 4, 5]);
        await Assert.ThrowsAsync<MediaSourceOpenException>(() => player.OpenAsync(bad));
        Assert.Equal(PlaybackState.Error, player.State);

        var (first, newer) = (Ramp(0.5), Ramp(0.5));
        var older = player.OpenAsync(first);
        await player.OpenAsync(newer);
        // The older OpenAsync, started first but never awaited, faults once the newer one takes
        // over.
        await Assert.ThrowsAsync<MediaOpenSupersededException>(() => older);
        Assert.Equal(newer, player.CurrentPath);
        Assert.Equal(PlaybackState.Ready, player.State);

        // Closed before Play: the output OpenAsync started stops with it.
        player.Close();
        // This PlaybackState is NAudio's device state, not the player's.
        Until(() => Device.PlaybackState != NAudio.Wave.PlaybackState.Playing);
    }
}
