/*
 * Exercises FFmpegInitializer's helpers: which protocol whitelist a path gets, which sources count
 * as network sources, how a source location is bucketed, and whether Probe finds the libraries in
 * the application directory.
 */
using FFmpeg.AutoGen;
using MpcNe.Playback.Decoding;
using Xunit;

namespace VeltaRio.Tests;

public class FFmpegInitializerTests
{
    [Fact]
    public void ConcatPathsGetTheDvdWhitelistAndOthersTheNetworkOne()
    {
        // The concat prefix matches in any case and gets the DVD whitelist; a plain .VOB path gets
        // the general one.
        Assert.Equal(FFmpegInitializer.DvdProtocolWhitelist, FFmpegInitializer.ResolveProtocolWhitelist("CONCAT:/a.VOB|/b.VOB"));
        Assert.Equal(FFmpegInitializer.ProtocolWhitelist, FFmpegInitializer.ResolveProtocolWhitelist("/media/a.VOB"));
        // The general whitelist must not let a path join several files.
        Assert.DoesNotContain("concat", FFmpegInitializer.ProtocolWhitelist);
    }

    [Fact]
    public void OnlyHttpAndHttpsAreNetworkSources()
    {
        // The scheme matches in any case; ftp and the empty string are not network sources.
        Assert.True(FFmpegInitializer.IsNetworkSource("HTTPS://example.invalid/a.m3u8"));
        Assert.True(FFmpegInitializer.IsNetworkSource("http://127.0.0.1/a.mp4"));
        Assert.False(FFmpegInitializer.IsNetworkSource("ftp://127.0.0.1/a.mp4"));
        Assert.False(FFmpegInitializer.IsNetworkSource(""));
    }

    [Fact]
    public void SourceLocationBucketsUrlsUncConcatAndLocalPaths()
    {
        Assert.Equal("url", FFmpegInitializer.DescribeSourceLocation("https://example.invalid/v"));
        Assert.Equal("nas", FFmpegInitializer.DescribeSourceLocation(@"\\server\share\a.mp4"));
        // A concat path with parts counts as local; a bare prefix or a relative path is unknown.
        Assert.Equal("local", FFmpegInitializer.DescribeSourceLocation("concat:/tmp/a.VOB|/tmp/b.VOB"));
        Assert.Equal("unknown", FFmpegInitializer.DescribeSourceLocation("concat:"));
        Assert.Equal("unknown", FFmpegInitializer.DescribeSourceLocation("relative.mp4"));
    }

    [Fact]
    public void ProbeFindsFFmpeg71UnderItsWindowsNamesBesideTheAssemblies()
    {
        // Laid out as on Windows: the DLL names Probe looks for, linked to the libraries copied here.
        var links = new[] { "avcodec", "avformat", "avutil", "swresample", "swscale" }.ToDictionary(
            name => Path.Combine(AppContext.BaseDirectory, FFmpegInitializer.BundledLibraryFileName(name)),
            name => $"lib{name}.so.{ffmpeg.LibraryVersionMap[name]}");
        // With the links removed first, Probe must fail, so a later success comes from the links
        // alone.
        foreach (var link in links.Keys) File.Delete(link);
        Assert.False(FFmpegInitializer.Probe().Available);
        try
        {
            foreach (var (link, library) in links) File.CreateSymbolicLink(link, library);
            var probe = FFmpegInitializer.Probe();
            Assert.True(probe.Available);
            Assert.StartsWith("7.1", probe.Version);
            Assert.Equal(AppContext.BaseDirectory, probe.Path);
            Assert.Equal("avfilter-10.dll", FFmpegInitializer.BundledLibraryFileName("avfilter"));
        }
        finally
        {
            // Removes the links even when an assertion failed.
            foreach (var link in links.Keys) File.Delete(link);
        }
    }
}
