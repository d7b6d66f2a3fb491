/*
 * Runs HlsFormatSelector.Select over format lists written inline. The Select helper swaps single
 * quotes for double quotes before parsing, and it caps height at 1080 unless a test passes a lower
 * cap. The tests cover the order of preference between muxed HLS, a DASH video and audio pair, and
 * progressive files, then how HLS entries and DASH audio are ranked within their rung.
 */
using System.Text.Json;
using MpcNe.Playback.Decoding;
using Xunit;

namespace VeltaRio.Tests;

public class HlsFormatSelectorTests
{
    private static HlsFormatSelector.SelectionResult? Select(string formats, int maxHeight = 1080) =>
        HlsFormatSelector.Select(JsonDocument.Parse(formats.Replace('\'', '"')).RootElement, maxHeight);

    private const string DashVideo = "{'url':'dv','protocol':'https','ext':'mp4','vcodec':'avc1','acodec':'none','height':720,'tbr':900}";
    private const string DashAudio = "{'url':'da','protocol':'https','ext':'m4a','vcodec':'none','acodec':'mp4a','tbr':128}";
    private const string Progressive = "{'url':'pm','protocol':'https','ext':'mp4','vcodec':'avc1','acodec':'mp4a','height':360,'tbr':500}";

    [Fact]
    public void LadderPrefersMuxedHlsThenDashPairThenProgressive()
    {
        var hls = "{'url':'hls','protocol':'m3u8_native','vcodec':'avc1','acodec':'mp4a','height':720,'tbr':100}";
        // The muxed HLS entry wins although it is listed last.
        Assert.Equal(new("hls", null), Select($"[{Progressive},{DashVideo},{DashAudio},{hls}]"));
        // Without HLS, the DASH video and audio pair comes before the progressive file.
        Assert.Equal(new("dv", "da"), Select($"[{Progressive},{DashVideo},{DashAudio}]"));
        // DASH video with no DASH audio cannot form a pair, so the progressive file is chosen.
        Assert.Equal(new("pm", null), Select($"[{Progressive},{DashVideo}]"));
        // No entry qualifies, so the result is null; a root that is not an array gives null as
        // well.
        Assert.Null(Select("[{'url':'x','protocol':'ftp','vcodec':'avc1','acodec':'mp4a','height':360}]"));
        Assert.Null(Select("{'formats':'not an array'}"));
    }

    [Fact]
    public void MuxedHlsWithoutLanguageWinsOverTaggedAndHeightCapApplies()
    {
        var tagged = "{'url':'tagged','protocol':'m3u8','vcodec':'avc1','acodec':'mp4a','height':720,'tbr':5000,'language':'en'}";
        var plain = "{'url':'plain','protocol':'m3u8','vcodec':'avc1','acodec':'mp4a','height':480,'tbr':1000}";
        var tall = "{'url':'tall','protocol':'m3u8','vcodec':'avc1','acodec':'mp4a','height':2160,'tbr':9000}";
        var noHeight = "{'url':'noheight','protocol':'m3u8','vcodec':'avc1','acodec':'mp4a','tbr':9000}";
        // The untagged entry wins over the tagged one despite its lower bitrate; the 2160 entry is
        // above the cap.
        Assert.Equal(new("plain", null), Select($"[{tagged},{plain},{tall},{noHeight}]"));
        // With no untagged entry below the cap, the tagged one is taken.
        Assert.Equal(new("tagged", null), Select($"[{tagged},{tall}]"));
        // A cap of 360 rules out the only entry, which is 480 high.
        Assert.Null(Select($"[{plain}]", maxHeight: 360));
    }

    [Fact]
    public void DashAudioRanksByLanguagePreferenceThenBitrate()
    {
        var preferred = "{'url':'pref','protocol':'https','ext':'m4a','vcodec':'none','acodec':'mp4a','tbr':64,'language_preference':10}";
        var louder = "{'url':'loud','protocol':'https','ext':'m4a','vcodec':'none','acodec':'mp4a','tbr':256}";
        var webm = "{'url':'webm','protocol':'https','ext':'webm','vcodec':'none','acodec':'opus','tbr':160}";
        // A language preference outranks a higher bitrate, 64 against 256.
        Assert.Equal(new("dv", "pref"), Select($"[{DashVideo},{louder},{preferred}]"));
        // At equal preference, the higher bitrate wins.
        Assert.Equal(new("dv", "loud"), Select($"[{DashVideo},{DashAudio},{louder}]"));
        // Without m4a audio the looser rung takes any DASH audio.
        Assert.Equal(new("dv", "webm"), Select($"[{DashVideo},{webm}]"));
    }
}
