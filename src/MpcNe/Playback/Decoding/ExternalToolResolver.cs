/*
 * Finds an external helper program by file name. It builds an ordered search list of the
 * application's base directory followed by the trimmed PATH entries, then returns the first
 * directory in that list that holds the file.
 */
using System.IO;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Finds external helper programs: the application folder first, then each PATH entry.
/// </summary>
public static class ExternalToolResolver
{
    public static IReadOnlyList<string> GetSearchPaths()
    {
        var paths = new List<string> { AppContext.BaseDirectory };
        var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Entries that are empty or only whitespace are dropped. A missing PATH variable leaves
        // only the application folder in the list.
        foreach (var entry in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            paths.Add(entry);
        }
        return paths;
    }

    public static string? FindOnPathOrAppDir(string fileName)
    {
        foreach (var directory in GetSearchPaths())
        {
            try
            {
                var candidate = Path.Combine(directory, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // A malformed PATH entry is skipped.
            }
        }
        // Null means no directory in the list held the file; YtdlpResolver treats that as the tool
        // not being found.
        return null;
    }
}
