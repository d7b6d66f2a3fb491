using System.IO;

namespace VeltaRio.Configuration;

/// <summary>
/// Where VeltaRio keeps its files: one folder under the user's application data.
/// </summary>
public static class AppPaths
{
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VeltaRio");

    public static string DiagnosticLogPath => Path.Combine(AppDataDirectory, "diagnostic.log");

    public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");
}
