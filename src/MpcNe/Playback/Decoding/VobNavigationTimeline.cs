using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// One continuous timeline over a DVD VOB set. Each cell of a title restarts its timestamps, so
/// FFmpeg alone would jump back at every cell boundary. The NAV pack of every VOBU gives its start
/// and end (VOBU_S_PTM, VOBU_E_PTM, 90 kHz); a VOBU whose start jumps back (or far forward) from the
/// previous VOBU's end gets an offset that continues the timeline. Packets are mapped to their VOBU
/// by byte position over the whole concatenated set, as FFmpeg's concat protocol counts it.
/// Offsets and lastOffsetTicks are in 90 kHz units.
/// </summary>
public sealed unsafe class VobNavigationTimeline : IDisposable
{
    private const int SectorSize = 2048;
    private static readonly AVRational NavTimeBase = new() { num = 1, den = 90000 };

    // A forward jump larger than this between one VOBU's end and the next one's start is a new
    // cell rather than a pause in the stream.
    private const long MaxForwardJump = 90000;

    private readonly long[] _positions;
    private readonly long[] _starts; // continuous start: VOBU_S_PTM + offset
    private readonly long[] _offsets;
    private readonly long _end;      // continuous end of the last VOBU

    private VobNavigationTimeline(List<(long Position, long Start, long Offset)> vobus, long end)
    {
        _positions = vobus.Select(v => v.Position).ToArray();
        _starts = vobus.Select(v => v.Start).ToArray();
        _offsets = vobus.Select(v => v.Offset).ToArray();
        _end = end;
    }

    /// <summary>
    /// Null unless every path is a .VOB file (or a concat: list of them) and the set holds NAV
    /// packs.
    /// </summary>
    public static VobNavigationTimeline? TryStart(IReadOnlyList<string> paths)
    {
        var files = paths
            .SelectMany(p => p.StartsWith("concat:", StringComparison.OrdinalIgnoreCase) ? p["concat:".Length..].Split('|') : [p])
            .ToArray();
        if (files.Length == 0 || !files.All(f => f.EndsWith(".VOB", StringComparison.OrdinalIgnoreCase) && File.Exists(f)))
            return null;

        var sw = Stopwatch.StartNew();
        var streams = files.Select(f => new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read)).ToArray();
        try
        {
            long totalSectors = streams.Sum(s => s.Length) / SectorSize;
            var sector = new byte[SectorSize];
            var vobus = new List<(long Position, long Start, long Offset)>();
            long offset = 0, previousEnd = 0;
            int runs = 0;
            for (long n = 0; n < totalSectors;)
            {
                if (!ReadSector(streams, n, sector) || !TryReadNav(sector, out long start, out long end, out long lastSector))
                {
                    n++;
                    continue;
                }
                if (vobus.Count == 0 || start < previousEnd || start - previousEnd > MaxForwardJump)
                {
                    offset = vobus.Count == 0 ? 0 : previousEnd + offset - start;
                    runs++;
                }
                vobus.Add((n * SectorSize, start + offset, offset));
                previousEnd = end;
                // The DSI's end address jumps straight to the next VOBU; the sectors in between are
                // read one by one only when that lands on no NAV pack.
                long next = n + lastSector + 1;
                n = lastSector > 0 && (next == totalSectors || (ReadSector(streams, next, sector) && TryReadNav(sector, out _, out _, out _)))
                    ? next
                    : n + 1;
            }
            if (vobus.Count == 0) return null;

            var timeline = new VobNavigationTimeline(vobus, previousEnd + offset);
            AsioDiagnosticLog.Line($"[Vob] {vobus.Count} VOBUs in {runs} timestamp runs over {files.Length} file(s), " +
                $"{vobus[0].Start / 90000.0:F3}s..{timeline._end / 90000.0:F3}s, scanned in {sw.ElapsedMilliseconds}ms");
            return timeline;
        }
        finally
        {
            foreach (var s in streams) s.Dispose();
        }
    }

    // Reads sector n of the concatenated files; false past the end or on a short read.
    private static bool ReadSector(FileStream[] streams, long n, byte[] sector)
    {
        long position = n * SectorSize;
        foreach (var s in streams)
        {
            if (position < s.Length)
            {
                s.Position = position;
                return s.ReadAtLeast(sector, SectorSize, throwOnEndOfStream: false) == SectorSize;
            }
            position -= s.Length;
        }
        return false;
    }

    // A NAV pack: pack header, system header, then private stream 2 with the PCI (substream 0)
    // and, 1024 bytes in, the DSI (substream 1).
    private static bool TryReadNav(byte[] s, out long start, out long end, out long lastSector)
    {
        start = end = lastSector = 0;
        if (!IsStartCode(s, 0, 0xBA)) return false;
        int p = 14 + (s[13] & 7);
        if (!IsStartCode(s, p, 0xBB)) return false;
        p += 6 + BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(p + 4));
        if (p + 26 > s.Length || !IsStartCode(s, p, 0xBF) || s[p + 6] != 0x00) return false;
        // PCI general info: nv_pck_lbn(4), vobu_cat(2), reserved(2), vobu_uop_ctl(4), vobu_s_ptm(4), vobu_e_ptm(4).
        int pci = p + 7;
        start = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(pci + 12));
        end = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(pci + 16));
        // DSI general info: nv_pck_scr(4), nv_pck_lbn(4), vobu_ea(4) = the VOBU's last sector.
        int dsi = p + 6 + BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(p + 4));
        if (dsi + 19 <= s.Length && IsStartCode(s, dsi, 0xBF) && s[dsi + 6] == 0x01)
            lastSector = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(dsi + 15));
        return end > start;
    }

    private static bool IsStartCode(byte[] s, int p, byte code) =>
        p + 6 <= s.Length && s[p] == 0 && s[p + 1] == 0 && s[p + 2] == 1 && s[p + 3] == code;

    // The VOBU holding byte position pos: the last one starting at or before it.
    private int VobuAt(long pos)
    {
        int i = Array.BinarySearch(_positions, pos);
        return Math.Max(0, i >= 0 ? i : ~i - 1);
    }

    /// <summary>
    /// Shifts the packet's pts/dts by the offset of the VOBU at packet->pos; a packet without a
    /// position (assembled by a parser) keeps the last offset.
    /// </summary>
    public void ApplyOffset(AVPacket* packet, AVRational streamTimeBase, ref long lastOffsetTicks, bool isAudio, string decoderLabel, CancellationToken cancellationToken)
    {
        if (packet->pos >= 0)
        {
            long offset = _offsets[VobuAt(packet->pos)];
            if (offset != lastOffsetTicks)
                AsioDiagnosticLog.Line($"[Vob] {decoderLabel}: offset {offset / 90000.0:F3}s from byte {packet->pos}");
            lastOffsetTicks = offset;
        }
        if (lastOffsetTicks == 0) return;
        long shift = ffmpeg.av_rescale_q(lastOffsetTicks, NavTimeBase, streamTimeBase);
        if (packet->pts != ffmpeg.AV_NOPTS_VALUE) packet->pts += shift;
        if (packet->dts != ffmpeg.AV_NOPTS_VALUE) packet->dts += shift;
    }

    /// <summary>
    /// Byte-seeks to the VOBU covering targetPts (continuous timeline, stream time base). Targets
    /// before the first VOBU land on it and targets past the end on the last one, so the decoder
    /// finds the start or runs out, as it would in one file.
    /// </summary>
    public int SeekToVobu(AVFormatContext* formatCtx, long targetPts, AVRational streamTimeBase, ref long lastOffsetTicks, string decoderLabel)
    {
        long target = ffmpeg.av_rescale_q(targetPts, streamTimeBase, NavTimeBase);
        int i = Array.BinarySearch(_starts, target);
        i = Math.Max(0, i >= 0 ? i : ~i - 1);
        int code = ffmpeg.av_seek_frame(formatCtx, -1, _positions[i], ffmpeg.AVSEEK_FLAG_BYTE);
        if (code >= 0) lastOffsetTicks = _offsets[i];
        AsioDiagnosticLog.Line($"[Vob] {decoderLabel}: seek to {target / 90000.0:F3}s -> VOBU {i} at byte {_positions[i]} (code {code})");
        return code;
    }

    /// <summary>The whole timeline's length, measured from the container start.</summary>
    public TimeSpan DurationFrom(double containerStartSec) => TimeSpan.FromSeconds(Math.Max(0, _end / 90000.0 - containerStartSec));

    // Nothing is held: the scan closes its files.
    public void Dispose() { }
}
