using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VeltaRio.Input;

namespace VeltaRio.Configuration;

/// <summary>
/// The user's settings, kept as JSON at <see cref="AppPaths.SettingsPath"/>. Each property starts
/// at its default, so a file that lacks a property (or is missing) gives the default for it.
/// </summary>
public sealed class UserSettings
{
    /// <summary>Enums are written by name, so the file stays readable and survives reordering.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Null follows the system's UI language.</summary>
    public string? UiCulture { get; set; }
    public WindowStartupMode WindowStartup { get; set; } = WindowStartupMode.LastPosition;
    public WindowGeometry? FixedWindow { get; set; }
    public WindowGeometry? LastWindow { get; set; }
    public bool RememberWindowOnExit { get; set; } = true;
    public double LoopGapSeconds { get; set; }
    /// <summary>0 repeats without end.</summary>
    public int LoopRepeatCount { get; set; }
    public bool ResumeOnOpen { get; set; } = true;
    public int JumpShortMs { get; set; } = 1000;
    public int JumpMediumMs { get; set; } = 5000;
    public int JumpLongMs { get; set; } = 30000;
    public int LoopAdjustFineMs { get; set; } = 10;
    public int LoopAdjustCoarseMs { get; set; } = 100;
    public int TempoStepPercent { get; set; } = 5;
    [JsonIgnore]
    public double TempoStep => TempoStepPercent / 100.0;
    public int PitchFineStepCents { get; set; } = 10;
    public AsioPlaybackMode AsioPlaybackMode { get; set; } = AsioPlaybackMode.Native;
    public int AsioResampleOutputSampleRate { get; set; } = 48000;
    public int AsioPostResetDacMarginMs { get; set; } = 100;
    /// <summary>Only the differences from AppDefaults.DefaultKeyBindings; null unbinds.</summary>
    public Dictionary<AppAction, string?> KeyBindings { get; set; } = [];
    /// <summary>Per-file state, keyed by the file's full path.</summary>
    public Dictionary<string, FileState> Files { get; set; } = [];

    /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
    public static UserSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(AppPaths.SettingsPath), JsonOptions)
                ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions: a first run.
            return new UserSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.AppDataDirectory);
        File.WriteAllText(AppPaths.SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
    }
}

/// <summary>What is remembered per file: where playback was and its A-B loop.</summary>
public sealed class FileState
{
    public double PositionSeconds { get; set; }
    public double? LoopStartSeconds { get; set; }
    public double? LoopEndSeconds { get; set; }
    public bool LoopEnabled { get; set; }
}
