using System.Diagnostics;
using MpcNe.Playback.Output;

namespace VeltaRio;

/// <summary>
/// Opens a related file or folder with the Windows shell. Failures are logged instead of thrown.
/// </summary>
internal static class ShellLauncher
{
    public static void Open(string target)
    {
        try
        {
            // UseShellExecute lets the shell pick the handler for a file or folder path. The
            // returned process may be null, which using tolerates.
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[MiCo-Shell] could not open {target}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
