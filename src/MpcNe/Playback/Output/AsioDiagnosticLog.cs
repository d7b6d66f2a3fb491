using System.Globalization;
using System.IO;
using MpcNe.Configuration;

namespace MpcNe.Playback.Output;

/// <summary>
/// The program's one diagnostic log, at AppSettings.DiagnosticLogPath. Lines are time stamped and
/// may come from any thread. Until a session starts they are kept in memory; StartSession begins
/// the file afresh with them, ContinueSession appends them to the file of the instance that is
/// already running.
/// </summary>
public static class AsioDiagnosticLog
{
    private static readonly object _lock = new();
    private static readonly List<string> _pending = [];
    private static string? _sessionPath;

    public static void Line(string text)
    {
        var stamped = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} " +
            $"[{Environment.CurrentManagedThreadId}] {text}";
        lock (_lock)
        {
            if (_sessionPath is null)
            {
                _pending.Add(stamped);
                return;
            }
            TryAppend(_sessionPath, [stamped]);
        }
    }

    public static void Header(string title) => Line($"===== {title} =====");

    public static void StartSession() => Begin(append: false);

    public static void ContinueSession() => Begin(append: true);

    private static void Begin(bool append)
    {
        lock (_lock)
        {
            var path = AppSettings.DiagnosticLogPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (!append)
                {
                    File.WriteAllText(path, string.Empty);
                }
            }
            catch (Exception)
            {
                // The log is best effort; a folder that cannot be written leaves lines unwritten.
            }
            _sessionPath = path;
            TryAppend(path, _pending);
            _pending.Clear();
        }
    }

    private static void TryAppend(string path, IEnumerable<string> lines)
    {
        try
        {
            File.AppendAllLines(path, lines);
        }
        catch (Exception)
        {
            // A log write must never break playback.
        }
    }
}
