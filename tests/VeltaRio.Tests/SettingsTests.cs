/*
 * Covers UserSettings saving and loading, AppDefaults, KeyBindingResolver, SingleInstancePipe and
 * LocalizationService. The settings file lives at AppPaths.SettingsPath, which TestMedia's module
 * initializer places under a per-process temp folder through XDG_CONFIG_HOME. Settings are
 * compared by their JSON serialisation, so one assertion covers every serialised property. The UI
 * culture is process-wide, so every culture check sits in a single test that restores the previous
 * culture in a finally block.
 */
using System.IO;
using System.Text.Json;
using VeltaRio.Configuration;
using VeltaRio.Input;
using VeltaRio.Localization;
using Xunit;

namespace VeltaRio.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad_GarbageOrMissingFileGivesDefaults()
    {
        // Includes a negative, fractional window position and a binding set to null, to test
        // values that a careless save could drop or round.
        UserSettings saved = new()
        {
            UiCulture = "ja",
            WindowStartup = WindowStartupMode.Fixed,
            FixedWindow = new WindowGeometry(10, 20, 800, 600),
            LastWindow = new WindowGeometry(-5.5, 30, 1024, 700),
            RememberWindowOnExit = false,
            LoopGapSeconds = 0.5,
            LoopRepeatCount = 3,
            ResumeOnOpen = false,
            JumpShortMs = 200,
            JumpMediumMs = 2000,
            JumpLongMs = 60000,
            LoopAdjustFineMs = 5,
            LoopAdjustCoarseMs = 500,
            TempoStepPercent = 2,
            PitchFineStepCents = 25,
            AsioPlaybackMode = AsioPlaybackMode.Resample,
            AsioResampleOutputSampleRate = 96000,
            AsioPostResetDacMarginMs = 200,
            KeyBindings = { [AppAction.PlayPause] = "Ctrl+P", [AppAction.Stop] = null },
            Files = { ["/m/a.wav"] = new FileState { PositionSeconds = 12.5, LoopStartSeconds = 1, LoopEndSeconds = 2.25, LoopEnabled = true } },
        };
        saved.Save();

        UserSettings loaded = UserSettings.Load();
        // Comparing serialised text avoids needing equality on UserSettings and catches any
        // property that failed to round-trip.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        // A null binding survives as a key with a null value. That keeps it apart from a missing
        // key, which the resolver treats as the default.
        Assert.True(loaded.KeyBindings.ContainsKey(AppAction.Stop));
        // TempoStepPercent 2 is exposed as the fraction 0.02.
        Assert.Equal(0.02, loaded.TempoStep);

        string defaults = JsonSerializer.Serialize(new UserSettings());
        // Truncated, invalid JSON must load as defaults, not throw.
        File.WriteAllText(AppPaths.SettingsPath, "{ \"JumpShortMs\": [garbage");
        Assert.Equal(defaults, JsonSerializer.Serialize(UserSettings.Load()));
        File.Delete(AppPaths.SettingsPath);
        // With the file gone, Load also gives defaults.
        Assert.Equal(defaults, JsonSerializer.Serialize(UserSettings.Load()));
    }

    [Fact]
    public void DefaultsAreChoicesAndBindEveryActionOnce()
    {
        UserSettings d = new();
        // Each default must be one of the values in its AppDefaults choice list.
        Assert.Contains(d.LoopGapSeconds, AppDefaults.LoopGapChoicesSeconds);
        Assert.Contains(d.LoopRepeatCount, AppDefaults.LoopRepeatChoices);
        Assert.Contains(0, AppDefaults.LoopRepeatChoices);
        Assert.All(new[] { d.JumpShortMs, d.JumpMediumMs, d.JumpLongMs }, v => Assert.Contains(v, AppDefaults.JumpAmountChoicesMs));
        Assert.All(new[] { d.LoopAdjustFineMs, d.LoopAdjustCoarseMs }, v => Assert.Contains(v, AppDefaults.LoopAdjustChoicesMs));
        Assert.Contains(d.TempoStepPercent, AppDefaults.TempoStepChoicesPercent);
        Assert.Contains(d.PitchFineStepCents, AppDefaults.PitchFineStepChoicesCents);
        Assert.Contains(d.AsioPostResetDacMarginMs, AppDefaults.AsioDacMarginChoicesMs);

        // Sorting both sides makes order irrelevant: every action has exactly one default entry
        // and there are no extra keys.
        Assert.Equal(Enum.GetValues<AppAction>().Order(), AppDefaults.DefaultKeyBindings.Keys.Order());
        string?[] gestures = [.. AppDefaults.DefaultKeyBindings.Values];
        // Distinct also counts null once, so two actions that are both unbound by default would
        // fail this check.
        Assert.Equal(gestures.Length, gestures.Distinct().Count());
    }

    [Fact]
    public void OverrideWinsNullUnbindsAndNoOverrideGivesDefault()
    {
        KeyBindingResolver resolver = new(new Dictionary<AppAction, string?>
        {
            [AppAction.PlayPause] = "Ctrl+P",
            [AppAction.Stop] = null,
        });

        Assert.Equal("Ctrl+P", resolver.GetGesture(AppAction.PlayPause));
        // An explicit null unbinds the action rather than falling back to the default.
        Assert.Null(resolver.GetGesture(AppAction.Stop));
        // An action with no override gets its default gesture.
        Assert.Equal(AppDefaults.DefaultKeyBindings[AppAction.OpenFile], resolver.GetGesture(AppAction.OpenFile));
    }

    [Fact]
    public void SignalReachesRunningServerAndFailsWhenNoneRuns()
    {
        using SemaphoreSlim signalled = new(0);
        using CancellationTokenSource stop = new();
        // The callback releases the semaphore, so each Wait below sees exactly one delivered
        // signal.
        SingleInstancePipe.StartServer(() => signalled.Release(), stop.Token);

        Assert.True(SingleInstancePipe.TrySignal());
        Assert.True(signalled.Wait(TimeSpan.FromSeconds(5)));
        // A second signal checks that the server keeps listening after serving the first.
        Assert.True(SingleInstancePipe.TrySignal());
        Assert.True(signalled.Wait(TimeSpan.FromSeconds(5)));

        stop.Cancel();
        // The listener closes on its own task; give it a moment to go.
        bool answered = true;
        // Up to 50 tries of 100 ms, giving the listener about 5 s to shut down.
        for (int i = 0; i < 50 && answered; i++)
        {
            Thread.Sleep(100);
            answered = SingleInstancePipe.TrySignal();
        }

        Assert.False(answered);
    }
}

/// <summary>These switch the process-wide UI language, so they share one test.</summary>
public class LocalizationTests
{
    [Fact]
    public void TextFollowsCultureWithAmountsAndEveryKeyInBothTables()
    {
        // Saved so that the finally block can put back the culture other tests expect.
        string before = LocalizationService.CurrentCulture;
        try
        {
            LocalizationService.SetCulture("ja-JP");
            // "ja-JP" is stored as the neutral "ja".
            Assert.Equal("ja", LocalizationService.CurrentCulture);
            Assert.Equal("3 回", LocalizationService.L("Repeat_Format", 3));
            Assert.Equal("テンポを 5% 上げる", Label(AppAction.TempoUp));

            LocalizationService.SetCulture("en");
            Assert.Equal("en", LocalizationService.CurrentCulture);
            Assert.Equal("0.5 s", LocalizationService.L("Unit_SecondsFormat", 0.5));
            // A missing key returns the key itself.
            Assert.Equal("No_Such_Key", LocalizationService.L("No_Such_Key"));
            Assert.Equal("Jump back 500 ms", Label(AppAction.JumpBackShort));
            Assert.Equal("Jump forward 2000 ms", Label(AppAction.JumpForwardMedium));
            Assert.Equal("Jump back 30000 ms", Label(AppAction.JumpBackLong));
            Assert.Equal("Move A earlier 20 ms", Label(AppAction.LoopStartEarlierFine));
            Assert.Equal("Move B later 200 ms", Label(AppAction.LoopEndLaterCoarse));
            Assert.Equal("Tempo down 5%", Label(AppAction.TempoDown));
            Assert.Equal("Pitch up 10 cents", Label(AppAction.PitchUpFine));
            // The status line passes TimeSpans, and "-" for a loop point that is not set.
            Assert.Equal("Loop 0:00:01.005 - - (on)", LocalizationService.L("Status_LoopFormat", TimeSpan.FromMilliseconds(1005), "-", "on"));

            // Both tables hold exactly the same keys.
            Assert.Equal(Strings.En.Keys.Order(), Strings.Ja.Keys.Order());
            // No action's label falls back to a raw "Action_" key.
            Assert.All(Enum.GetValues<AppAction>(), a => Assert.DoesNotContain("Action_", Label(a)));
        }
        finally
        {
            LocalizationService.SetCulture(before);
        }
    }

    /// <summary>
    /// Arguments in order: the three jump amounts in ms, the fine and coarse loop adjustments in
    /// ms, the tempo step as a fraction (0.05 shows as 5%), and the fine pitch step in cents.
    /// </summary>
    private static string Label(AppAction action) => ActionText.Name(action, 500, 2000, 30000, 20, 200, 0.05, 10);
}
