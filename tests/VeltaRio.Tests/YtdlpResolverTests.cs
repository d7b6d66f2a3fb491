/*
 * Tests YtdlpResolver by running a real yt-dlp executable against a small HTTP server on loopback
 * that serves pages from an in-memory dictionary. The constructor links yt-dlp.exe in the test
 * output folder to /usr/bin/yt-dlp if it is absent, starts the listener on a free port, and starts
 * the serve loop in the background. Each test fills _pages before calling the resolver, because
 * the server only sees pages present when a request arrives.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MpcNe.Playback.Decoding;
using Xunit;

namespace VeltaRio.Tests;

/// <summary>Debian's real yt-dlp, found as yt-dlp.exe beside the tests, against pages served on 127.0.0.1.</summary>
public sealed class YtdlpResolverTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back after Start to build _root.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Keys are request paths without the leading slash, such as "master.m3u8", and values are
    /// response bodies served with 200.
    /// </summary>
    private readonly Dictionary<string, string> _pages = [];
    private readonly string _root;

    public YtdlpResolverTests()
    {
        var link = Path.Combine(AppContext.BaseDirectory, "yt-dlp.exe");
        if (!File.Exists(link))
        {
            // An IOException, such as one raised when the link already exists, is ignored so
            // construction goes on.
            try { File.CreateSymbolicLink(link, "/usr/bin/yt-dlp"); } catch (IOException) { }
        }
        _listener.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        // The loop is not awaited and handles one connection at a time until the listener stops.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var request = await reader.ReadLineAsync() ?? "";
            // Reads and drops header lines up to the blank line or end of stream, so the reply
            // goes out only after the whole request has been read.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            // The request line "GET /master.m3u8 HTTP/1.1" yields "master.m3u8", while a malformed
            // line yields "", which matches no page.
            var name = request.Split(' ').ElementAtOrDefault(1)?.TrimStart('/') ?? "";
            var found = _pages.TryGetValue(name, out var body);
            var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
            // Content-Length and Connection: close tell the client where the body ends, and the
            // using statements close the socket after the write.
            var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray());
        }
    }

    public void Dispose() => _listener.Stop();

    [Fact]
    public async Task HlsMasterResolvesToTheBestMuxedVariantUnderTheHeightCap()
    {
        _pages["master.m3u8"] = "#EXTM3U\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360,CODECS=\"avc1.4d401e,mp4a.40.2\"\nlow/index.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=2800000,RESOLUTION=1280x720,CODECS=\"avc1.4d401f,mp4a.40.2\"\nmid/index.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=9000000,RESOLUTION=2560x1440,CODECS=\"avc1.640032,mp4a.40.2\"\nhigh/index.m3u8\n";

        var pair = await YtdlpResolver.ResolveStreamUrlsAsync(_root + "master.m3u8", CancellationToken.None);

        // Expects the 720p variant rather than the 1440p one, as the height cap in the test name
        // requires.
        Assert.Equal(_root + "mid/index.m3u8", pair.VideoUrl);
        // The variants are muxed, with both video and audio codecs, so no separate audio URL is
        // expected.
        Assert.Null(pair.AudioUrl);
        Assert.Equal("master", pair.Title);
    }

    [Fact]
    public async Task RssFeedResolvesToItsEntriesInOrder()
    {
        _pages["feed.xml"] = "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Practice feed</title>" +
            $"<item><title>First</title><link>{_root}one.mp3</link><enclosure url=\"{_root}one.mp3\" type=\"audio/mpeg\" length=\"1\"/></item>" +
            $"<item><title>Second</title><link>{_root}two.mp3</link><enclosure url=\"{_root}two.mp3\" type=\"audio/mpeg\" length=\"1\"/></item>" +
            "</channel></rss>";

        var playlist = await YtdlpResolver.ResolvePlaylistEntriesAsync(_root + "feed.xml", CancellationToken.None);

        Assert.Equal("Practice feed", playlist.Title);
        Assert.Equal(2, playlist.TotalCount);
        Assert.Equal([new(_root + "one.mp3", "First"), new(_root + "two.mp3", "Second")], playlist.Entries);
    }

    [Fact]
    public async Task AFailingYtdlpRunSurfacesAsInvalidOperation()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => YtdlpResolver.ResolveStreamUrlsAsync(_root + "missing.m3u8", CancellationToken.None));
        // No page is registered under this name, so the server replies 404, and that status must
        // appear in the message.
        Assert.Contains("404", error.Message);
    }

    [Fact]
    public void ProbeReportsTheVersionAndWhereItLooked()
    {
        var probe = YtdlpResolver.Probe();

        Assert.True(probe.Available);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "yt-dlp.exe"), probe.Path);
        Assert.Matches(@"^\d{4}\.\d{2}\.\d{2}", probe.Version);
        // The test output folder must be the first place searched.
        Assert.Equal(AppContext.BaseDirectory, probe.SearchPaths[0]);
        Assert.Contains("/usr/bin", probe.SearchPaths);
    }
}
