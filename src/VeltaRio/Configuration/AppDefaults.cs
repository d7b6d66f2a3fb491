using System.Windows.Media;
using VeltaRio.Input;

namespace VeltaRio.Configuration;

/// <summary>
/// Fixed amounts of the player and the choices the dialogs list. Every property but
/// DefaultKeyBindings is a getter, and that one holds no WPF type, so loading this class touches
/// no WPF type until a WPF-typed member is read.
/// </summary>
public static class AppDefaults
{
    /// <summary>0 plays the loop again at once.</summary>
    public static double[] LoopGapChoicesSeconds => [0, 0.5, 1, 2, 3, 5];

    /// <summary>0 repeats without end.</summary>
    public static int[] LoopRepeatChoices => [0, 1, 2, 3, 5, 10, 20];

    public static int[] JumpAmountChoicesMs => [100, 200, 500, 1000, 2000, 3000, 5000, 10000, 30000, 60000];

    public static int[] LoopAdjustChoicesMs => [5, 10, 20, 50, 100, 200, 500, 1000];

    public static int[] TempoStepChoicesPercent => [1, 2, 5, 10, 25];

    public static int[] PitchFineStepChoicesCents => [1, 5, 10, 25, 50];

    public static int[] AsioDacMarginChoicesMs => [0, 20, 50, 100, 200, 500];

    /// <summary>
    /// The gesture of every action, in KeyBindingResolver.Format's form; no two actions share one.
    /// Only keys whose Key name has no alias are used, so Format gives back the same text.
    /// </summary>
    public static IReadOnlyDictionary<AppAction, string?> DefaultKeyBindings { get; } = new Dictionary<AppAction, string?>
    {
        [AppAction.OpenFile] = "Ctrl+O",
        [AppAction.PlayPause] = "Space",
        [AppAction.Stop] = "S",
        [AppAction.JumpBackShort] = "Left",
        [AppAction.JumpForwardShort] = "Right",
        [AppAction.JumpBackMedium] = "Shift+Left",
        [AppAction.JumpForwardMedium] = "Shift+Right",
        [AppAction.JumpBackLong] = "Ctrl+Left",
        [AppAction.JumpForwardLong] = "Ctrl+Right",
        [AppAction.SetLoopStart] = "A",
        [AppAction.SetLoopEnd] = "B",
        [AppAction.ToggleLoop] = "L",
        [AppAction.ClearLoop] = "C",
        [AppAction.ClearLoopStart] = "Shift+A",
        [AppAction.ClearLoopEnd] = "Shift+B",
        [AppAction.LoopStartEarlierFine] = "Q",
        [AppAction.LoopStartLaterFine] = "W",
        [AppAction.LoopStartEarlierCoarse] = "Shift+Q",
        [AppAction.LoopStartLaterCoarse] = "Shift+W",
        [AppAction.LoopEndEarlierFine] = "E",
        [AppAction.LoopEndLaterFine] = "R",
        [AppAction.LoopEndEarlierCoarse] = "Shift+E",
        [AppAction.LoopEndLaterCoarse] = "Shift+R",
        [AppAction.TempoUp] = "Ctrl+Up",
        [AppAction.TempoDown] = "Ctrl+Down",
        [AppAction.TempoReset] = "T",
        [AppAction.PitchUpFine] = "Shift+Up",
        [AppAction.PitchDownFine] = "Shift+Down",
        [AppAction.PitchUpSemitone] = "Ctrl+Shift+Up",
        [AppAction.PitchDownSemitone] = "Ctrl+Shift+Down",
        [AppAction.PitchReset] = "P",
        [AppAction.VolumeUp] = "Up",
        [AppAction.VolumeDown] = "Down",
    };

    /// <summary>A getter, not a field: a static Brush would load WPF with the class.</summary>
    public static Brush KeyConflictForeground => Brushes.Red;

    /// <summary>The PCM cache decodes and keeps audio in chunks of this length.</summary>
    public static TimeSpan CacheChunkLength => TimeSpan.FromSeconds(1);

    /// <summary>
    /// A cache seek lands this far before the chunk start and decodes up to it, so the decoder's
    /// output has settled by the first byte the chunk keeps.
    /// </summary>
    public static TimeSpan CacheSeekPreroll => TimeSpan.FromMilliseconds(100);

    /// <summary>Fade out and in at the loop's B-to-A jump, short enough not to be heard as a gap.</summary>
    public static TimeSpan LoopEdgeFade => TimeSpan.FromMilliseconds(5);
}
