using VeltaRio.Input;

namespace VeltaRio.Localization;

/// <summary>Localized labels of the actions, carrying the amount each one uses.</summary>
public static class ActionText
{
    /// <summary>
    /// The label of <paramref name="action"/>; jumps, loop-point moves, tempo and fine pitch steps
    /// show their configured amount (tempoStep is a fraction, shown as a percentage).
    /// </summary>
    public static string Name(AppAction action, int jumpShortMs, int jumpMediumMs, int jumpLongMs,
        int loopAdjustFineMs, int loopAdjustCoarseMs, double tempoStep, int pitchFineStepCents)
    {
        object? amount = action switch
        {
            AppAction.JumpBackShort or AppAction.JumpForwardShort => jumpShortMs,
            AppAction.JumpBackMedium or AppAction.JumpForwardMedium => jumpMediumMs,
            AppAction.JumpBackLong or AppAction.JumpForwardLong => jumpLongMs,
            AppAction.LoopStartEarlierFine or AppAction.LoopStartLaterFine
                or AppAction.LoopEndEarlierFine or AppAction.LoopEndLaterFine => loopAdjustFineMs,
            AppAction.LoopStartEarlierCoarse or AppAction.LoopStartLaterCoarse
                or AppAction.LoopEndEarlierCoarse or AppAction.LoopEndLaterCoarse => loopAdjustCoarseMs,
            AppAction.TempoUp or AppAction.TempoDown => tempoStep * 100,
            AppAction.PitchUpFine or AppAction.PitchDownFine => pitchFineStepCents,
            _ => null,
        };
        string key = "Action_" + action;
        return amount is null ? LocalizationService.L(key) : LocalizationService.L(key, amount);
    }
}
