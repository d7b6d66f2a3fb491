/*
 * Opens a file with FFmpegVideoDecoder.TryOpen, logs path details and the stream format, then
 * reads every frame in order. While reading it counts PTS steps that go backward and tracks the
 * smallest and largest forward gap. It finishes by logging totals, wall-clock decode rate and a
 * one-line verdict. An exception on open and the no-video-stream case both log and return early,
 * while path-resolution errors are only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding
{
    /// <summary>
    /// Stand-alone diagnostic: open a video file with FFmpegVideoDecoder, decode every
    /// video frame, and log PTS / format / regression. No DX, no presentation — just
    /// proves (or disproves) that the decode pipeline is monotonic on this file.
    /// Output goes to AsioDiagnosticLog under the "VideoProbe" header.
    /// </summary>
    public static class VideoProbe
    {
        public static void Run(string path)
        {
            AsioDiagnosticLog.Header($"VideoProbe — {Path.GetFileName(path)}");
            AsioDiagnosticLog.Line($"[VideoProbe] path raw=[{path}] len={path.Length} exists={File.Exists(path)}");
            // Path resolution is purely informational; its exceptions are logged and the raw path
            // is still handed to TryOpen.
            try
            {
                var full = Path.GetFullPath(path);
                var fi   = new FileInfo(full);
                AsioDiagnosticLog.Line(
                    $"[VideoProbe] path full=[{full}] fi.Exists={fi.Exists} size={(fi.Exists ? fi.Length : -1)}");
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[VideoProbe] path resolve threw: {ex.GetType().Name}: {ex.Message}");
            }

            FFmpegVideoDecoder? decoder;
            try
            {
                // A null result means no usable video stream, distinct from an exception, which
                // means opening failed.
                decoder = FFmpegVideoDecoder.TryOpen(path, null, null);
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[VideoProbe] open failed: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            if (decoder is null)
            {
                AsioDiagnosticLog.Line($"[VideoProbe] no playable video stream (audio-only / cover-art) — nothing to probe");
                return;
            }

            // Disposes the decoder when the block exits, including when an exception escapes the
            // read loop.
            using (decoder)
            {
                var f = decoder.Format;
                AsioDiagnosticLog.Line(
                    $"[VideoProbe] format {f.Width}x{f.Height} pixfmt={f.PixelFormat} fps={f.AvgFrameRate:F3} " +
                    $"frameInterval={f.FrameInterval.TotalMilliseconds:F2}ms duration={decoder.Duration.TotalSeconds:F2}s canSeek={decoder.CanSeek}");

                int frameCount = 0;
                int regressions = 0;
                var firstPts = TimeSpan.Zero;
                var lastPts  = TimeSpan.MinValue;
                // Sentinel values meaning no forward gap was seen yet; the summary prints them as
                // 0.
                var minGapMs = double.MaxValue;
                var maxGapMs = double.MinValue;

                var sw = Stopwatch.StartNew();
                // Reading stops on either a false return or a null frame.
                while (decoder.TryReadFrame(out var frame) && frame is not null)
                {
                    using (frame)
                    {
                        if (frameCount == 0)
                        {
                            firstPts = frame.Pts;
                            AsioDiagnosticLog.Line(
                                $"[VideoProbe] firstFrame pts={frame.Pts.TotalSeconds:F4}s — non-zero hints at unnormalised start_time (Blu-ray m2ts symptom)");
                        }
                        else
                        {
                            // The gap is computed before the comparison so a regression log shows
                            // it negative: prev 1.000s, current 0.960s gives -40.00ms, which is
                            // counted but not added to min/max.
                            var gapMs = (frame.Pts - lastPts).TotalMilliseconds;
                            if (frame.Pts < lastPts)
                            {
                                regressions++;
                                // Every regression is counted, but only the first 10 are logged,
                                // to bound log size.
                                if (regressions <= 10)
                                    AsioDiagnosticLog.Line(
                                        $"[VideoProbe] PTS REGRESSION #{regressions} at frame {frameCount}: " +
                                        $"pts={frame.Pts.TotalSeconds:F4}s < prev={lastPts.TotalSeconds:F4}s (gap={gapMs:F2}ms)");
                            }
                            else
                            {
                                // Equal timestamps give a 0ms gap and are treated as forward
                                // steps, so minGap can be 0.
                                if (gapMs < minGapMs) minGapMs = gapMs;
                                if (gapMs > maxGapMs) maxGapMs = gapMs;
                            }
                        }

                        // Updated even after a regression, so the next gap is measured from the
                        // regressed frame rather than the earlier peak.
                        lastPts = frame.Pts;
                        frameCount++;
                    }
                }
                sw.Stop();

                // The rate guard avoids division by zero; for example, 240 frames in 2.0s logs
                // 120.0fps.
                AsioDiagnosticLog.Line(
                    $"[VideoProbe] DONE frames={frameCount} regressions={regressions} " +
                    $"firstPts={firstPts.TotalSeconds:F3}s lastPts={lastPts.TotalSeconds:F3}s " +
                    $"gapMs[min={(minGapMs == double.MaxValue ? 0 : minGapMs):F2} max={(maxGapMs == double.MinValue ? 0 : maxGapMs):F2}] " +
                    $"decodeWall={sw.Elapsed.TotalSeconds:F2}s decodeRate={(sw.Elapsed.TotalSeconds > 0 ? frameCount / sw.Elapsed.TotalSeconds : 0):F1}fps");
                // Only strictly decreasing PTS counts as a regression, so repeated timestamps
                // still produce the OK line.
                AsioDiagnosticLog.Line(regressions == 0
                    ? "[VideoProbe] RESULT: PTS strictly monotonic — decode pipeline OK"
                    : $"[VideoProbe] RESULT: {regressions} PTS regression(s) — investigate before building presenter");
            }
        }
    }
}
