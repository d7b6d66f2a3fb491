using System.Runtime.InteropServices;
using NAudio.Wave;
using WavePlaybackState = NAudio.Wave.PlaybackState;
using VeltaRio.Configuration;

namespace MpcNe.Playback.Output;

/// <summary>
/// Plays the player's source on an ASIO device. The driver pulls float audio on its own callback;
/// every call into the driver runs on <see cref="AsioDriverThread"/>. The output is recreated when
/// the rate changes or the driver asks for a reset, and audio then resumes only after the DAC
/// margin has passed as silence, so the converter settles before the first sample is heard.
/// </summary>
public sealed class AsioAudioSink : IAudioSink
{
    public static readonly int[] ResampleRateOptions = [44100, 48000, 88200, 96000, 176400, 192000];

    private readonly AsioPlaybackMode _mode;
    private readonly int _resampleOutputRate;
    private readonly int _postResetDacMarginMs;
    private readonly Func<IAsioOutput> _outputFactory;
    /// <summary>
    /// Guards the source and the flags below between the driver callback and the player's thread;
    /// BeginSeek takes it, so a seek never overlaps a read in progress. No driver call is made
    /// while it is held.
    /// </summary>
    private readonly object _gate = new();
    private IAudioSource? _source;
    private bool _started;
    private bool _seeking;
    private bool _sourceEnded;
    private long _marginFrames;
    private long _framesDelivered;
    // Owned by the driver thread; the three below are read from others.
    private IAsioOutput? _output;
    private WaveFormat? _waveFormat;
    private volatile int _outputRate;
    private volatile int _latencyFrames;
    private bool _disposed;

    public AsioAudioSink(AsioPlaybackMode mode, int resampleOutputRate, int postResetDacMarginMs, Func<IAsioOutput>? outputFactory = null)
    {
        _mode = mode;
        _resampleOutputRate = resampleOutputRate;
        _postResetDacMarginMs = Math.Max(0, postResetDacMarginMs);
        _outputFactory = outputFactory ?? (() => new AsioOutput());
    }

    public event EventHandler? PlaybackStopped;
    public event EventHandler<Exception>? ErrorOccurred;

    public double Volume { get; set; } = 1.0;

    public int? RequiredChannels => 2;

    /// <summary>Source frames handed to the driver, less what the driver still holds; never negative.</summary>
    public TimeSpan OutputPosition
    {
        get
        {
            var rate = _outputRate;
            var frames = Interlocked.Read(ref _framesDelivered) - _latencyFrames;
            return rate <= 0 || frames <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(frames / (double)rate);
        }
    }

    public TimeSpan OutputLatency
    {
        get
        {
            var rate = _outputRate;
            return rate <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(_latencyFrames / (double)rate);
        }
    }

    /// <summary>
    /// Native keeps the source's rate when the driver can run at it; otherwise, and always in
    /// Resample mode, the decoder resamples to the chosen output rate. Called by the decoder
    /// after PrepareAsync, off the player's thread.
    /// </summary>
    public int ResolvePlaybackRate(int sourceRate)
    {
        if (_mode == AsioPlaybackMode.Resample)
        {
            return _resampleOutputRate;
        }
        var supported = AsioDriverThread.InvokeAsync(() => EnsureOutput().IsSampleRateSupported(sourceRate))
            .GetAwaiter().GetResult();
        return supported ? sourceRate : _resampleOutputRate;
    }

    public Task PrepareAsync(CancellationToken cancellationToken) =>
        AsioDriverThread.InvokeAsync(() => { EnsureOutput(); }).WaitAsync(cancellationToken);

    /// <summary>
    /// Makes <paramref name="source"/> what the driver plays. A driver already running at the
    /// source's format only swaps the source; a new format initialises the output, and a format
    /// change on an initialised output is a reset.
    /// </summary>
    public Task InitializeAsync(IAudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var format = WaveFormat.CreateIeeeFloatWaveFormat(source.Format.SampleRate, source.Format.Channels);
        lock (_gate)
        {
            _source = source;
            _started = false;
            _seeking = false;
            _sourceEnded = false;
            Interlocked.Exchange(ref _framesDelivered, 0);
        }
        return AsioDriverThread.InvokeAsync(() =>
        {
            if (_waveFormat == null)
            {
                Init(EnsureOutput(), format);
            }
            else if (!_waveFormat.Equals(format))
            {
                AsioDiagnosticLog.Line($"[ASIO] rate change {_waveFormat.SampleRate}Hz -> {format.SampleRate}Hz; resetting the output");
                Reset(format);
            }
        });
    }

    /// <summary>Starts the driver; the source is read only after Start.</summary>
    public Task StartAsync(CancellationToken cancellationToken) =>
        AsioDriverThread.InvokeAsync(PlayOutput).WaitAsync(cancellationToken);

    public void Start()
    {
        lock (_gate)
        {
            _started = true;
            _sourceEnded = false;
        }
        Post(PlayOutput);
    }

    public void Pause()
    {
        lock (_gate)
        {
            _started = false;
        }
        Post(() => _output?.Pause());
    }

    public void Stop()
    {
        lock (_gate)
        {
            _started = false;
        }
        Post(() => _output?.Stop());
    }

    public void BeginSeek()
    {
        lock (_gate)
        {
            _seeking = true;
        }
    }

    public void EndSeek()
    {
        lock (_gate)
        {
            _seeking = false;
            _sourceEnded = false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        lock (_gate)
        {
            _source = null;
            _started = false;
        }
        AsioDriverThread.InvokeAsync(DisposeOutput).Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>Runs a transport call on the driver thread without waiting; a failure is reported.</summary>
    private void Post(Action action)
    {
        AsioDriverThread.InvokeAsync(action).ContinueWith(
            t => ErrorOccurred?.Invoke(this, t.Exception!.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void PlayOutput()
    {
        if (_output is { } output && output.PlaybackState != WavePlaybackState.Playing)
        {
            output.Play();
        }
    }

    private IAsioOutput EnsureOutput()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_output == null)
        {
            var output = _outputFactory();
            output.PlaybackStopped += OnOutputStopped;
            output.DriverResetRequest += OnDriverResetRequest;
            _output = output;
        }
        return _output;
    }

    /// <summary>A failed Init disposes the output, which cannot be initialised twice; the next open makes a new one.</summary>
    private void Init(IAsioOutput output, WaveFormat format)
    {
        try
        {
            output.Init(new SinkWaveProvider(this, format));
        }
        catch
        {
            DisposeOutput();
            throw;
        }
        _waveFormat = format;
        _outputRate = format.SampleRate;
        _latencyFrames = output.PlaybackLatency;
        AsioDiagnosticLog.Line($"[ASIO] output at {format.SampleRate}Hz/{format.Channels}ch latency={_latencyFrames} frames");
    }

    /// <summary>
    /// Replaces the output with a new one at <paramref name="format"/>, plays it again if the old
    /// one was playing, and holds the source back for the DAC margin.
    /// </summary>
    private void Reset(WaveFormat format)
    {
        var wasPlaying = _output?.PlaybackState == WavePlaybackState.Playing;
        DisposeOutput();
        var output = EnsureOutput();
        Init(output, format);
        lock (_gate)
        {
            _marginFrames = (long)format.SampleRate * _postResetDacMarginMs / 1000;
        }
        if (wasPlaying)
        {
            output.Play();
        }
    }

    private void DisposeOutput()
    {
        if (_output is not { } output)
        {
            return;
        }
        // Detached first, so the old device's last stop is not taken for the end of the media.
        output.PlaybackStopped -= OnOutputStopped;
        output.DriverResetRequest -= OnDriverResetRequest;
        _output = null;
        _waveFormat = null;
        try
        {
            output.Dispose();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[ASIO] dispose failed: {ex.Message}");
        }
    }

    private void OnDriverResetRequest(object? sender, EventArgs e)
    {
        AsioDiagnosticLog.Line("[ASIO] driver asked for a reset");
        Post(() =>
        {
            if (!_disposed && ReferenceEquals(sender, _output) && _waveFormat is { } format)
            {
                Reset(format);
            }
        });
    }

    /// <summary>
    /// The device stops when Fill queues a stop at the end of the source, and on a failure; a stop
    /// the player asked for is not reported, because the player has already left Playing.
    /// </summary>
    private void OnOutputStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            ErrorOccurred?.Invoke(this, e.Exception);
            return;
        }
        bool ended;
        lock (_gate)
        {
            ended = _sourceEnded;
            _sourceEnded = false;
        }
        if (ended)
        {
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The driver callback: silence while not started, seeking or inside the DAC margin, else the
    /// source with the volume applied. Returns 0 once the source has ended and queues a stop on the
    /// driver thread: AsioOut keeps pulling after a 0 read (its AutoStop is off), and the driver is
    /// not stopped from inside its own callback.
    /// </summary>
    private int Fill(Span<byte> buffer, int blockAlign)
    {
        int written = 0;
        int fromSource = 0;
        lock (_gate)
        {
            if (_source == null || !_started || _seeking)
            {
                buffer.Clear();
                return buffer.Length;
            }
            if (_marginFrames > 0)
            {
                written = (int)Math.Min(buffer.Length / blockAlign, _marginFrames) * blockAlign;
                buffer[..written].Clear();
                _marginFrames -= written / blockAlign;
            }
            // A handler run inline by the read may pause or seek; the rest of the buffer is then silence.
            while (written < buffer.Length && _started && !_seeking)
            {
                int read = _source.Read(buffer[written..]);
                if (read <= 0)
                {
                    _sourceEnded = true;
                    break;
                }
                written += read;
                fromSource += read;
            }
            if (written == 0)
            {
                // The callbacks after the end are silence until Start.
                _started = false;
            }
            ApplyVolume(buffer.Slice(written - fromSource, fromSource));
            Interlocked.Add(ref _framesDelivered, fromSource / blockAlign);
        }
        if (written == 0)
        {
            Post(() => _output?.Stop());
            return 0;
        }
        buffer[written..].Clear();
        return buffer.Length;
    }

    private void ApplyVolume(Span<byte> block)
    {
        var gain = (float)Volume;
        if (gain == 1f)
        {
            return;
        }
        foreach (ref var sample in MemoryMarshal.Cast<byte, float>(block))
        {
            sample *= gain;
        }
    }

    /// <summary>What the driver is initialised with: the sink's Fill at one fixed float format.</summary>
    private sealed class SinkWaveProvider(AsioAudioSink owner, WaveFormat format) : IWaveProvider
    {
        public WaveFormat WaveFormat => format;

        public int Read(byte[] buffer, int offset, int count) =>
            owner.Fill(buffer.AsSpan(offset, count), format.BlockAlign);
    }
}
