using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MpcNe.Playback.Decoding;

/// <summary>Shared JSON field readers for yt-dlp playlists and extractors.</summary>
internal static class YtdlpJsonHelper
{
    public static string? ReadString(JsonElement obj, string key)
    {
        // A property of any other kind, such as a number or null, reads as null rather than
        // throwing.
        return obj.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;
    }

    /// <summary>
    /// Returns null when the key is absent, not a number, or outside Int32 range, so a fractional
    /// or huge value never throws.
    /// </summary>
    public static int? ReadInt(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return e.TryGetInt32(out var v) ? v : null;
    }

    /// <summary>
    /// Returns null when the key is absent or its value is not a JSON number.
    /// </summary>
    public static double? ReadDouble(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return e.TryGetDouble(out var v) ? v : null;
    }
}

/// <summary>
/// Resolves a URL to playable stream URLs via external yt-dlp.exe usage.
/// </summary>
public static class YtdlpResolver
{
    private const string ExecutableName = "yt-dlp.exe";

    /// <summary>Timeout for the <c>--version</c> probe.</summary>
    private const int VersionProbeTimeoutMs = 3000;

    /// <summary>Resolve timeout. yt-dlp must reach the network; allow enough time but not forever.</summary>
    private const int ResolveTimeoutMs = 30000;

    /// <summary>
    /// Playlist resolution can take considerably longer than a single video, so it gets a
    /// more generous limit.
    /// </summary>
    private const int PlaylistResolveTimeoutMs = 60000;

    /// <summary>
    /// Prevent runaway playlists (hundreds/thousands of entries) from overwhelming
    /// the queue UI.
    /// </summary>
    private const int MaxPlaylistEntryCount = 500;

    /// <summary>
    /// Locates yt-dlp.exe and reads its version. The result is unavailable when the
    /// executable is not found or the version cannot be read.
    /// </summary>
    public static YtdlpProbeResult Probe()
    {
        // The search list is returned even when nothing is found, so the status UI can show where
        // it looked.
        var searchPaths = GetSearchPaths();
        var path = ResolveExecutablePath();
        if (path is null)
        {
            return new YtdlpProbeResult(false, string.Empty, string.Empty, searchPaths);
        }

        // Pure read only: version text for status UI. Any failure leaves Available false.
        try
        {
            string version = ReadVersion(path);
            return new YtdlpProbeResult(true, path, version, searchPaths);
        }
        catch
        {
            return new YtdlpProbeResult(false, string.Empty, string.Empty, searchPaths);
        }
    }

    /// <summary>
    /// The ordered list of locations probed for <c>yt-dlp.exe</c>
    /// (see <see cref="YtdlpProbeResult.SearchPaths"/>).
    /// </summary>
    public static IReadOnlyList<string> GetSearchPaths()
    {
        return ExternalToolResolver.GetSearchPaths();
    }

    private static string? ResolveExecutablePath()
    {
        return ExternalToolResolver.FindOnPathOrAppDir(ExecutableName);
    }

    /// <summary>
    /// Resolves the given URL (non-playlist) and returns the selected combination of
    /// video and audio stream URLs, together with the title and extractor name.
    /// </summary>
    public static async Task<YtdlpStreamPair> ResolveStreamUrlsAsync(
        string url,
        CancellationToken ct)
    {
        using JsonDocument doc = ParseJson(await RunJsonQueryAsync(new[] { "--no-playlist", "-j", "--", url }, ResolveTimeoutMs, ct));
        // The JsonDocument is disposed at the end of this method, so only strings copied out of it
        // may escape.
        JsonElement root = doc.RootElement;

        if (!root.TryGetProperty("formats", out JsonElement formats))
        {
            throw new InvalidOperationException("yt-dlp JSON has no 'formats' field");
        }

        // The selector caps the height at its default, 1080; a null selection means nothing usable
        // remained.
        var selection = HlsFormatSelector.Select(formats);
        if (selection is null)
        {
            throw new InvalidOperationException("No playable format found in yt-dlp output");
        }

        var sel = selection.Value;
        string? title = YtdlpJsonHelper.ReadString(root, "title");
        string? extractor = YtdlpJsonHelper.ReadString(root, "extractor");
        return new YtdlpStreamPair(sel.VideoUrl, sel.AudioUrl, title, extractor);
    }

    /// <summary>
    /// Resolves a playlist URL to its ordered entries via <c>yt-dlp --flat-playlist -J</c> (does
    /// not resolve individual stream URLs; they are resolved lazily on play).
    /// </summary>
    public static async Task<YtdlpPlaylistResult> ResolvePlaylistEntriesAsync(
        string url,
        CancellationToken ct)
    {
        using JsonDocument doc = ParseJson(await RunJsonQueryAsync(
            new[]
            {
                "--flat-playlist",
                "--playlist-items", $"1:{MaxPlaylistEntryCount}",
                "-J",
                "--",
                url
            },
            PlaylistResolveTimeoutMs,
            ct));
        JsonElement root = doc.RootElement;

        string? title = YtdlpJsonHelper.ReadString(root, "title");
        var entries = new List<YtdlpPlaylistEntryInfo>();

        // playlist_count can be larger than the number of returned entries when the
        // playlist exceeds MaxPlaylistEntryCount.
        if (root.TryGetProperty("entries", out JsonElement entriesElement) && entriesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement entry in entriesElement.EnumerateArray())
            {
                // Entries without a url are skipped.
                string? entryUrl = YtdlpJsonHelper.ReadString(entry, "url");
                if (string.IsNullOrEmpty(entryUrl))
                {
                    continue;
                }

                entries.Add(new YtdlpPlaylistEntryInfo(entryUrl, YtdlpJsonHelper.ReadString(entry, "title")));
            }
        }

        // totalCount never drops below the number of entries kept. For example, 500 entries kept
        // with playlist_count 1200 reports 1200; a missing or smaller count keeps 500.
        int totalCount = entries.Count;
        if (root.TryGetProperty("playlist_count", out JsonElement countElement)
            && countElement.ValueKind == JsonValueKind.Number
            && countElement.TryGetInt32(out int parsedCount)
            && parsedCount > totalCount)
        {
            totalCount = parsedCount;
        }

        return new YtdlpPlaylistResult(title, totalCount, entries);
    }

    /// <summary>
    /// Runs yt-dlp with the given args, drains stdout and stderr, waits for exit with a hard
    /// timeout, then returns stdout on exit code 0; a non-zero exit throws with the stderr text.
    /// </summary>
    private static async Task<string> RunJsonQueryAsync(
        IReadOnlyList<string> arguments,
        int timeoutMs,
        CancellationToken ct)
    {
        // The path is looked up again on every run, so a tool installed or removed after Probe is
        // picked up here.
        var psi = new ProcessStartInfo(ResolveExecutablePath() ?? throw new FileNotFoundException("yt-dlp.exe not found"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        // Arguments are added via ArgumentList so no manual quoting is needed.
        foreach (string arg in arguments)
        {
            psi.ArgumentList.Add(arg);
        }

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start yt-dlp.exe");

        // One linked token covers both caller cancellation and the hard timeout, so either one
        // aborts the reads and the wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeoutMs);

        string stdout, stderr;
        try
        {
            // Both pipes are read at the same time so that a full stderr buffer cannot stall
            // yt-dlp while stdout is being read.
            var stdoutTask = p.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = p.StandardError.ReadToEndAsync(timeoutCts.Token);

            stdout = await stdoutTask;
            stderr = await stderrTask;

            await p.WaitForExitAsync(timeoutCts.Token);
        }
        catch
        {
            // On timeout or cancellation the whole tree is killed so that child processes started
            // by yt-dlp do not outlive the call. Kill failures are ignored so the original
            // exception is rethrown.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        // stdout is returned only on exit code 0; otherwise the trimmed stderr text becomes the
        // exception message.
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException($"yt-dlp exited with code {p.ExitCode}: {stderr.Trim()}");
        }

        return stdout;
    }

    private static JsonDocument ParseJson(string stdout)
    {
        try
        {
            return JsonDocument.Parse(stdout);
        }
        catch (JsonException ex)
        {
            // JSON errors are rethrown as InvalidOperationException so callers see the same
            // exception type as for the other yt-dlp failures.
            throw new InvalidOperationException($"Failed to parse yt-dlp JSON: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs <c>yt-dlp.exe --version</c> and returns the trimmed output. Throws if
    /// the process fails to start or its exit or output do not complete within the timeout.
    /// </summary>
    private static string ReadVersion(string exePath)
    {
        var psi = new ProcessStartInfo(exePath, "--version")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start yt-dlp.exe");
        // Reading starts before the wait so that a full output pipe cannot keep the process from
        // exiting.
        Task<string> stdout = p.StandardOutput.ReadToEndAsync();
        Task<string> stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(VersionProbeTimeoutMs))
        {
            try
            {
                p.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            throw new TimeoutException("yt-dlp --version timed out");
        }

        // Drain both pipes with a bound, too, so a handle still held open after exit
        // cannot block this read forever.
        if (!Task.WaitAll([stdout, stderr], VersionProbeTimeoutMs))
        {
            throw new TimeoutException("yt-dlp --version stream drain timed out");
        }

        // stderr is drained only to free the pipe; its text is discarded.
        return stdout.Result.Trim();
    }
}
