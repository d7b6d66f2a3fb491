/*
 * A stand-in for an ASIO driver (a device), used where no ASIO hardware exists. It pulls from the
 * provider at the device's pace on its own thread (a buffer of N frames every N/rate seconds,
 * divided by a speed-up factor so tests run faster than real time), keeps the float samples it
 * received for inspection, runs only at the rates it is given, raises DriverResetRequest on
 * demand and raises PlaybackStopped when stopped. As NAudio's AsioOut with its defaults, Init
 * throws for a rate the device lacks and on a second call, and the device keeps pulling after the
 * provider ends (Read returns 0): only Stop stops it.
 */
using MpcNe.Playback.Output;
using NAudio.Wave;

namespace AsioStandIn;

public sealed class StandInAsioOutput(int[] supportedRates, double speed = 8) : IAsioOutput
{
    private const int FramesPerBuffer = 256;
    private readonly List<float> _received = [];
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;
    private volatile bool _disposed;
    private bool _initialized;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public event EventHandler? DriverResetRequest;

    /// <summary>Like a real driver's: the buffer it is playing while the next is filled.</summary>
    public int PlaybackLatency => FramesPerBuffer;
    public PlaybackState PlaybackState => _state;
    public WaveFormat OutputWaveFormat => _provider!.WaveFormat;
    public float Volume { get; set; } = 1f;
    public bool IsDisposed => _disposed;

    /// <summary>Float samples received so far, interleaved.</summary>
    public float[] Received
    {
        get
        {
            lock (_received)
            {
                return [.. _received];
            }
        }
    }

    public bool IsSampleRateSupported(int sampleRate) => supportedRates.Contains(sampleRate);

    public void RaiseDriverResetRequest() => DriverResetRequest?.Invoke(this, EventArgs.Empty);

    public void Init(IWaveProvider waveProvider)
    {
        // Marked before the rate is checked, so an Init that failed still counts.
        if (_initialized) throw new InvalidOperationException("Already initialised this output; dispose it and create a new one");
        _initialized = true;
        if (!IsSampleRateSupported(waveProvider.WaveFormat.SampleRate)) throw new ArgumentException("SampleRate is not supported");
        _provider = waveProvider;
    }

    public void Play()
    {
        _state = PlaybackState.Playing;
        _thread ??= new Thread(Pump) { IsBackground = true, Name = "StandInAsioOutput" };
        if (!_thread.IsAlive)
        {
            _thread.Start();
        }
    }

    public void Pause() => _state = PlaybackState.Paused;

    public void Stop()
    {
        _state = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
        _state = PlaybackState.Stopped;
        _disposed = true;
        if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }
    }

    private void Pump()
    {
        var format = _provider!.WaveFormat;
        var buffer = new byte[FramesPerBuffer * format.BlockAlign];
        var period = TimeSpan.FromSeconds(FramesPerBuffer / (double)format.SampleRate / speed);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var due = TimeSpan.Zero;
        while (!_disposed)
        {
            // A device that fell behind (a stalled callback) carries on at its pace instead of
            // catching up in a burst.
            due = TimeSpan.FromTicks(Math.Max(due.Ticks, clock.Elapsed.Ticks - period.Ticks)) + period;
            var wait = due - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            if (_state != PlaybackState.Playing)
            {
                continue;
            }
            // Held across the read, so a reader of Received sees every buffer already taken.
            lock (_received)
            {
                _received.AddRange(Floats(buffer.AsSpan(0, _provider.Read(buffer, 0, buffer.Length))));
            }
        }
    }

    private static float[] Floats(ReadOnlySpan<byte> bytes) =>
        System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
}
