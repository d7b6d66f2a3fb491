using VeltaRio.Configuration;

namespace MpcNe.Configuration;

/// <summary>
/// Centralized paths for VeltaRio.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// These values come from AppPaths, so any change to the locations belongs there.
    /// </summary>
    public static string AppDataDirectory => AppPaths.AppDataDirectory;

    public static string DiagnosticLogPath => AppPaths.DiagnosticLogPath;
}
