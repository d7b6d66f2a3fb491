using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFmpeg.AutoGen;

namespace MpcNe.Playback.Decoding;

public static class FFmpegInitializer
{
    private static readonly object _lock = new();
    private static bool _initialized;

    // Allowed I/O protocols for FFmpeg demuxing — restricts to local file, memory,
    // and standard network streaming protocols. Excludes dangerous protocols like
    // pipe, exec, subfile, concat, etc.
    public const string ProtocolWhitelist =
        "file,crypto,data,http,https,tcp,tls";

    // DVD VIDEO_TS / VOB paths are opened as concat: lists.
    public const string DvdProtocolWhitelist = "file,concat";

    private static readonly string[] RequiredLibraryPatterns =
    {
        "avcodec-*.dll",
        "avformat-*.dll",
        "avutil-*.dll",
        "swresample-*.dll",
        "swscale-*.dll"
    };

    public static string? ResolvedLibrariesPath { get; private set; }

    public static string ResolveProtocolWhitelist(string path)
    {
        return path.StartsWith("concat:", StringComparison.OrdinalIgnoreCase)
            ? DvdProtocolWhitelist
            : ProtocolWhitelist;
    }

    // Identify a URL source so FFmpeg's network behaviour can be tuned - a bounded
    // read timeout and reconnect on transient errors.
    private const string HttpScheme = "http://";
    private const string HttpsScheme = "https://";
    private const string UncPrefix = @"\\";

    // rw_timeout is in microseconds; 5s is generous for high-latency WAN links without
    // hanging forever on a truly dead socket.
    public const long NetworkRwTimeoutMicros = 5_000_000;

    // Location bucket tags returned by DescribeSourceLocation.
    private const string SourceLocationUrl = "url";
    private const string SourceLocationNas = "nas";
    private const string SourceLocationLocal = "local";
    private const string SourceLocationUnknown = "unknown";

    // Seek-window size (bytes) applied to network sources; larger than FFmpeg's
    // 4 KiB default.
    public const int NetworkShortSeekSizeBytes = 65536;

    public static bool IsNetworkSource(string path)
    {
        return !string.IsNullOrEmpty(path)
            && (path.StartsWith(HttpScheme, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(HttpsScheme, StringComparison.OrdinalIgnoreCase));
    }

    // Bucket a source path: URL (http/https), NAS (UNC or a network-drive letter),
    // local, or unknown.
    public static string DescribeSourceLocation(string path)
    {
        if (string.IsNullOrEmpty(path)) return SourceLocationUnknown;
        if (IsNetworkSource(path)) return SourceLocationUrl;
        if (path.StartsWith("concat:", StringComparison.OrdinalIgnoreCase))
        {
            path = path.Substring("concat:".Length).Split('|')[0];
            if (string.IsNullOrEmpty(path)) return SourceLocationUnknown;
        }
        try
        {
            if (path.StartsWith(UncPrefix, StringComparison.Ordinal)) return SourceLocationNas;
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return SourceLocationUnknown;
            return new DriveInfo(root).DriveType == DriveType.Network
                ? SourceLocationNas : SourceLocationLocal;
        }
        catch { return SourceLocationUnknown; }
    }

    // Apply network-hardening options to avformat_open_input's options dict, only for
    // http/https sources. rw_timeout bounds a stalled read; reconnect and
    // reconnect_on_network_error let a transient drop self-heal; short_seek_size
    // enlarges the seek window past FFmpeg's 4 KiB default.
    // Safe to call for local sources - it returns immediately without setting anything.
    public static unsafe void ApplyNetworkStreamOptions(AVDictionary** opts, string path)
    {
        if (!IsNetworkSource(path))
            return;
        ffmpeg.av_dict_set_int(opts, "rw_timeout", NetworkRwTimeoutMicros, 0);
        ffmpeg.av_dict_set_int(opts, "reconnect", 1, 0);
        ffmpeg.av_dict_set_int(opts, "reconnect_on_network_error", 1, 0);
        ffmpeg.av_dict_set_int(opts, "short_seek_size", NetworkShortSeekSizeBytes, 0);
    }

    // Opens a source for demuxing with its protocol whitelist and, for URLs, the network options;
    // returns avformat_open_input's code.
    public static unsafe int OpenInput(string path, AVFormatContext** formatCtx)
    {
        AVDictionary* options = null;
        ffmpeg.av_dict_set(&options, "protocol_whitelist", ResolveProtocolWhitelist(path), 0);
        ApplyNetworkStreamOptions(&options, path);
        int code = ffmpeg.avformat_open_input(formatCtx, path, null, &options);
        ffmpeg.av_dict_free(&options);
        return code;
    }

    // The container's start time, in seconds and in a stream's time base (0 when unknown);
    // decoders measure their positions from it.
    public static unsafe (double Seconds, long StreamPts) ContainerStart(AVFormatContext* formatCtx, AVRational streamTimeBase)
    {
        long startTime = formatCtx->start_time;
        return startTime == ffmpeg.AV_NOPTS_VALUE
            ? (0, 0)
            : (startTime / (double)ffmpeg.AV_TIME_BASE, ffmpeg.av_rescale_q(startTime, ffmpeg.av_get_time_base_q(), streamTimeBase));
    }

    public static bool HasBundledLibraries()
    {
        // Checks the application directory only.
        var dir = AppContext.BaseDirectory;
        return RequiredLibraryPatterns.All(pattern => Directory.EnumerateFiles(dir, pattern).Any());
    }

    public static void EnsureInitialized()
    {
        if (_initialized) return;
        lock (_lock)
        {
            if (_initialized) return;

            var libPath = AppContext.BaseDirectory;
            ffmpeg.RootPath = libPath;
            DynamicallyLoadedBindings.Initialize();

            ResolvedLibrariesPath = libPath;
            _initialized = true;
        }
    }

    public static FFmpegProbeResult Probe()
    {
        var searchPaths = GetSearchPaths();
        if (!HasBundledLibraries())
        {
            return new FFmpegProbeResult(false, string.Empty, string.Empty, searchPaths);
        }
        try
        {
            EnsureInitialized();
            var version = ffmpeg.av_version_info();
            return new FFmpegProbeResult(true, ResolvedLibrariesPath ?? string.Empty, version ?? string.Empty, searchPaths);
        }
        catch
        {
            return new FFmpegProbeResult(false, string.Empty, string.Empty, searchPaths);
        }
    }

    // The Windows file name FFmpeg.AutoGen loads for a library, e.g. "avfilter-10.dll".
    public static string BundledLibraryFileName(string name)
    {
        return $"{name}-{ffmpeg.LibraryVersionMap[name]}.dll";
    }

    public static IReadOnlyList<string> GetSearchPaths()
    {
        return new[] { AppContext.BaseDirectory };
    }
}
