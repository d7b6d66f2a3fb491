/*
 * Chooses stream URLs for playback from a JSON `formats` array. ParseFormats turns each element
 * into a FormatEntry, filling in defaults for missing fields. Select then walks its tiers in
 * order, filters entries with the Is… predicates, ranks them with the Pick helpers and returns the
 * first tier that yields a URL. Muxed tiers fill only VideoUrl, while the split tiers need both a
 * video pick and an audio pick to succeed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MpcNe.Playback.Decoding
{
    // Picks a playable {video, audio} URL pair from yt-dlp's info-dict `formats` array.
    // Preference ladder, highest first:
    //   1. Muxed HLS — `protocol` contains "m3u8" and both `vcodec` and `acodec` are non-`none`.
    //   2. DASH mp4 video-only + DASH m4a audio-only when both are available.
    //   3. Progressive muxed mp4 fallback.
    //
    // Video rungs are bounded by `maxHeight`; audio picks are ordered by language_preference,
    // then bitrate.
    internal static class HlsFormatSelector
    {
        /// <summary>
        /// Default ceiling for Height; entries with no height never pass the height-bounded
        /// predicates, whatever the limit.
        /// </summary>
        private const int MaxHeightDefault = 1080;
        private const string HlsProtocolMarker = "m3u8";
        private const string HttpsProtocol = "https";
        private const string ExtMp4 = "mp4";
        private const string ExtM4a = "m4a";
        private const string CodecNone = "none";
        /// <summary>
        /// Sort key used when language_preference is absent, so such entries rank equal to an
        /// explicit preference of 0.
        /// </summary>
        private const int UnknownLanguagePreference = 0;

        // Returns null when no acceptable pair exists.
        public static SelectionResult? Select(JsonElement formats, int maxHeight = MaxHeightDefault)
        {
            // A non-array input yields an empty list, so every tier finds nothing and Select
            // returns null.
            var entries = ParseFormats(formats);

            // 1. Muxed HLS at the chosen height.
            var muxedHlsWithoutLanguage = PickByBitrate(
                entries.Where(f => IsHlsMuxedWithinHeight(f, maxHeight) && f.Language == null));
            // An empty candidate set gives default(FormatEntry), whose Url is null; checking Url
            // is how every tier detects that nothing matched.
            if (muxedHlsWithoutLanguage.Url != null)
                return new SelectionResult(muxedHlsWithoutLanguage.Url, null);

            // Reached only when every muxed HLS candidate carries a language, and these are still
            // ranked purely by bitrate.
            var muxedHlsAny = PickByBitrate(entries.Where(f => IsHlsMuxedWithinHeight(f, maxHeight)));
            if (muxedHlsAny.Url != null)
                return new SelectionResult(muxedHlsAny.Url, null);

            // 2. DASH video-only + DASH m4a audio-only.
            var dashVideoMp4 = PickByBitrate(
                entries.Where(f => IsDashVideoWithinHeight(f, maxHeight) && f.Ext == ExtMp4));
            var dashAudioM4a = PickByLanguageThenBitrate(
                entries.Where(f => IsDashAudio(f) && f.Ext == ExtM4a));
            // Both halves must be found; an mp4 video hit without m4a audio falls through to the
            // container-agnostic pass below.
            if (dashVideoMp4.Url != null && dashAudioM4a.Url != null)
                return new SelectionResult(dashVideoMp4.Url, dashAudioM4a.Url);

            // More permissive: accept any container for DASH video at or under maxHeight and any DASH audio.
            var dashVideoAny = PickByBitrate(
                entries.Where(f => IsDashVideoWithinHeight(f, maxHeight)));
            var dashAudioAny = PickByLanguageThenBitrate(
                entries.Where(IsDashAudio));
            if (dashVideoAny.Url != null && dashAudioAny.Url != null)
                return new SelectionResult(dashVideoAny.Url, dashAudioAny.Url);

            // 3. Progressive muxed (mp4) fallback as a last resort.
            var progressive = PickByLanguageThenBitrate(
                entries.Where(f => IsProgressiveMuxedWithinHeight(f, maxHeight)));
            if (progressive.Url != null)
                return new SelectionResult(progressive.Url, null);

            return null;
        }

        /// <summary>
        /// Example: A has language_preference 10 and tbr 128, B has none and tbr 256; A ranks 10
        /// against B's 0 and wins despite the lower bitrate. Sorting is stable, so full ties keep
        /// array order.
        /// </summary>
        private static FormatEntry PickByLanguageThenBitrate(IEnumerable<FormatEntry> candidates) =>
            candidates.OrderByDescending(LanguagePreferenceOf).ThenByDescending(TbrOf).FirstOrDefault();

        private static FormatEntry PickByBitrate(IEnumerable<FormatEntry> candidates) =>
            candidates.OrderByDescending(TbrOf).FirstOrDefault();

        private static int LanguagePreferenceOf(FormatEntry f) => f.LanguagePreference ?? UnknownLanguagePreference;
        /// <summary>
        /// A missing tbr ranks as 0, below any positive bitrate.
        /// </summary>
        private static double TbrOf(FormatEntry f) => f.Tbr ?? 0;

        /// <summary>
        /// Any protocol string containing the marker qualifies. Because a missing protocol was
        /// defaulted to "", Contains never sees null.
        /// </summary>
        private static bool IsHlsMuxedWithinHeight(FormatEntry f, int maxHeight) =>
            !string.IsNullOrEmpty(f.Url)
            && f.Protocol.Contains(HlsProtocolMarker)
            && f.VCodec != CodecNone
            && f.ACodec != CodecNone
            && f.Height is { } h && h <= maxHeight;

        /// <summary>
        /// Split video means protocol exactly "https" with acodec "none"; missing codec fields were
        /// defaulted to "none", so an entry lacking vcodec cannot count as video.
        /// </summary>
        private static bool IsDashVideoWithinHeight(FormatEntry f, int maxHeight) =>
            !string.IsNullOrEmpty(f.Url)
            && f.Protocol == HttpsProtocol
            && f.VCodec != CodecNone
            && f.ACodec == CodecNone
            && f.Height is { } h && h <= maxHeight;

        private static bool IsDashAudio(FormatEntry f) =>
            !string.IsNullOrEmpty(f.Url)
            && f.Protocol == HttpsProtocol
            && f.VCodec == CodecNone
            && f.ACodec != CodecNone;

        /// <summary>
        /// Same test as the muxed HLS one except the protocol must equal "https"; the extension is
        /// not checked here.
        /// </summary>
        private static bool IsProgressiveMuxedWithinHeight(FormatEntry f, int maxHeight) =>
            !string.IsNullOrEmpty(f.Url)
            && f.Protocol == HttpsProtocol
            && f.VCodec != CodecNone
            && f.ACodec != CodecNone
            && f.Height is { } h && h <= maxHeight;

        private static List<FormatEntry> ParseFormats(JsonElement formats)
        {
            var entries = new List<FormatEntry>();
            if (formats.ValueKind != JsonValueKind.Array) return entries;

            foreach (var entry in formats.EnumerateArray())
            {
                // Strings default to "" so comparisons never hit null, codecs default to "none" so
                // an absent field reads as no stream, and numeric fields stay null.
                entries.Add(new FormatEntry(
                    Url: YtdlpJsonHelper.ReadString(entry, "url") ?? "",
                    Protocol: YtdlpJsonHelper.ReadString(entry, "protocol") ?? "",
                    Ext: YtdlpJsonHelper.ReadString(entry, "ext") ?? "",
                    VCodec: YtdlpJsonHelper.ReadString(entry, "vcodec") ?? CodecNone,
                    ACodec: YtdlpJsonHelper.ReadString(entry, "acodec") ?? CodecNone,
                    Height: YtdlpJsonHelper.ReadInt(entry, "height"),
                    Tbr: YtdlpJsonHelper.ReadDouble(entry, "tbr"),
                    Language: YtdlpJsonHelper.ReadString(entry, "language"),
                    LanguagePreference: YtdlpJsonHelper.ReadInt(entry, "language_preference")));
            }

            return entries;
        }

        /// <summary>
        /// A null AudioUrl means VideoUrl carries both audio and video.
        /// </summary>
        public readonly record struct SelectionResult(string VideoUrl, string? AudioUrl);

        private readonly record struct FormatEntry(
            string Url,
            string Protocol,
            string Ext,
            string VCodec,
            string ACodec,
            int? Height,
            double? Tbr,
            string? Language,
            int? LanguagePreference);
    }
}
