namespace MpcNe.Playback.Decoding;

/// <summary>Whether the FFmpeg libraries load, from where, their version, and where they were looked for.</summary>
public sealed record FFmpegProbeResult(bool Available, string Path, string Version, IReadOnlyList<string> SearchPaths);

/// <summary>Whether yt-dlp was found, its path and version, and the places searched in order.</summary>
public sealed record YtdlpProbeResult(bool Available, string Path, string Version, IReadOnlyList<string> SearchPaths);

/// <summary>The stream URLs yt-dlp picked for one page; AudioUrl is null for a muxed stream.</summary>
public sealed record YtdlpStreamPair(string VideoUrl, string? AudioUrl, string? Title, string? Extractor);

public sealed record YtdlpPlaylistResult(string? Title, int TotalCount, IReadOnlyList<YtdlpPlaylistEntryInfo> Entries);

public sealed record YtdlpPlaylistEntryInfo(string Url, string? Title);
