using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;
using MpcNe.Playback.Decoding;

namespace VeltaRio.Playback;

/// <summary>
/// Shows the video decoder's software frames in a WPF Image. Every call, and the render loop on
/// CompositionTarget.Rendering, runs on the UI thread, so the decoder is only read there.
/// </summary>
public sealed class WpfVideoSink : IVideoSink
{
    private readonly Image _image;
    private FFmpegVideoDecoder? _decoder;
    private MediaClock? _clock;
    private WriteableBitmap? _bitmap;
    /// <summary>A frame read ahead whose Pts was still after the clock; it is shown once due.</summary>
    private VideoFrame? _pending;
    private bool _started;

    public WpfVideoSink(Image image) => _image = image;

    /// <summary>WriteableBitmap takes CPU memory only, so frames are decoded in software.</summary>
    public AVHWDeviceType? HardwareDecodeDevice => null;

    public void Initialize(FFmpegVideoDecoder decoder, MediaClock clock)
    {
        DropPending();
        _decoder = decoder;
        _clock = clock;
        // A fresh bitmap per file, so the Image never keeps showing the previous file's frame.
        _bitmap = null;
        EnsureBitmap(decoder.Format.Width, decoder.Format.Height);
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        CompositionTarget.Rendering += OnRendering;
    }

    public void Pause()
    {
        _started = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    public void Stop()
    {
        Pause();
        DropPending();
    }

    public void BeginSeek() => DropPending();

    /// <summary>
    /// While paused nothing else would draw, so the frame at the sought position is shown at once.
    /// </summary>
    public void EndSeek()
    {
        DropPending();
        if (!_started)
        {
            RenderCurrentFrame();
        }
    }

    public void RenderCurrentFrame()
    {
        DropPending();
        if (_decoder != null && _decoder.TryReadFrame(out VideoFrame? frame) && frame != null)
        {
            Show(frame);
        }
    }

    /// <summary>
    /// Reads until a frame lies after the clock; the latest frame already due is shown and the
    /// ones before it are dropped, so a late decoder catches up instead of falling behind.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (_decoder == null || _clock == null)
        {
            return;
        }
        TimeSpan now = _clock.Now;
        VideoFrame? due = null;
        while (_pending != null || (_decoder.TryReadFrame(out _pending) && _pending != null))
        {
            if (_pending.Pts > now)
            {
                break;
            }
            due?.Dispose();
            due = _pending;
            _pending = null;
        }
        if (due != null)
        {
            Show(due);
        }
    }

    private void Show(VideoFrame frame)
    {
        EnsureBitmap(frame.Width, frame.Height);
        _bitmap!.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Data, frame.Stride, 0);
        frame.Dispose();
    }

    /// <summary>A new file, or a size change inside one, gets a bitmap of the frame's size.</summary>
    private void EnsureBitmap(int width, int height)
    {
        if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _image.Source = _bitmap;
        }
    }

    private void DropPending()
    {
        _pending?.Dispose();
        _pending = null;
    }
}
