/*
 * Edits a shared UserSettings object through a dialog, writing nothing into it until OK is
 * clicked. The constructor copies each setting into a control and snaps each numeric value to the
 * nearest entry of a fixed choice array, so every combo's items and the index it selects line up
 * with that array. The amount rows are built in code, and each row is stored with its choice array
 * and a setter. OnOkClick maps each selected index back through the same arrays, assigns the
 * settings, calls Save, and sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using VeltaRio.Configuration;
using VeltaRio.Localization;
using MpcNe.Configuration;
using MpcNe.Playback.Output;

namespace VeltaRio;

/// <summary>
/// Simple settings dialog: window/location, loop, seek amounts, resume and ASIO playback options.
/// </summary>
public partial class SettingsWindow : Window
{
    private const double RowVerticalMargin = 2;
    /// <summary>
    /// Right margin on each label, which sets the space between the label and its combobox.
    /// </summary>
    private const double LabelToInputGap = 16;
    /// <summary>Minimum dropdown width so wide amounts such as "1000 msec" fit.</summary>
    private const double AmountComboMinWidth = 140;

    /// <summary>
    /// Only OnOkClick assigns properties on this object, so closing the dialog any other way leaves
    /// it unchanged.
    /// </summary>
    private readonly UserSettings _settings;
    /// <summary>
    /// Called only from OnCaptureFixedClick to read the owner window's current geometry.
    /// </summary>
    private readonly Func<WindowGeometry> _captureOwnerGeometry;
    /// <summary>
    /// Pending fixed-window geometry, starting from the saved value. Null shows the "unset" text,
    /// and the value is copied back on OK even when the fixed mode is not selected.
    /// </summary>
    private WindowGeometry? _fixedWindow;
    /// <summary>
    /// The Choices array is the one the combo's items were built from, so a selected index maps
    /// straight back to its value, which Set then writes on OK.
    /// </summary>
    private readonly List<(ComboBox Combo, int[] Choices, Action<int> Set)> _amountCombos = [];

    public SettingsWindow(UserSettings settings, Func<WindowGeometry> captureOwnerGeometry)
    {
        // Both checks run before InitializeComponent, so a null argument fails before any UI is
        // built.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(captureOwnerGeometry);
        _settings = settings;
        _captureOwnerGeometry = captureOwnerGeometry;

        InitializeComponent();

        // Window / location.
        _fixedWindow = _settings.FixedWindow;
        // If the stored mode is neither value, both radios stay unchecked and OK saves
        // LastPosition.
        StartupLastRadio.IsChecked = _settings.WindowStartup == WindowStartupMode.LastPosition;
        StartupFixedRadio.IsChecked = _settings.WindowStartup == WindowStartupMode.Fixed;
        RememberWindowCheck.IsChecked = _settings.RememberWindowOnExit;
        RefreshFixedWindowText();

        // Loop.
        GapCombo.ItemsSource = AppDefaults.LoopGapChoicesSeconds.Select(FormatGap).ToList();
        // Example: choices {0.5, 1, 2} and a stored 1.4 give distances 0.9, 0.4 and 0.6, so index
        // 1 is selected.
        GapCombo.SelectedIndex = NearestIndex(AppDefaults.LoopGapChoicesSeconds, _settings.LoopGapSeconds);
        RepeatCombo.ItemsSource = AppDefaults.LoopRepeatChoices.Select(FormatRepeat).ToList();
        RepeatCombo.SelectedIndex = NearestIndex(AppDefaults.LoopRepeatChoices, _settings.LoopRepeatCount);

        // Playback.
        ResumeCheck.IsChecked = _settings.ResumeOnOpen;

        // Amounts grid.
        BuildAmounts();

        // This must run after InitializeComponent because it uses the ASIO controls.
        InitializeAsio();
    }

    // --- ASIO playback options ---

    /// <summary>Fills the ASIO options and selects the current playback mode and the configured
    /// resample output sample rate.</summary>
    private void InitializeAsio()
    {
        AsioRateCombo.ItemsSource = AsioAudioSink.ResampleRateOptions.Select(FormatRate).ToList();
        AsioRateCombo.SelectedIndex = NearestIndex(
            AsioAudioSink.ResampleRateOptions, _settings.AsioResampleOutputSampleRate);
        AsioDacMarginCombo.ItemsSource = AppDefaults.AsioDacMarginChoicesMs
            .Select(ms => LocalizationService.L("Unit_MillisecondsFormat", ms)).ToList();
        AsioDacMarginCombo.SelectedIndex = NearestIndex(
            AppDefaults.AsioDacMarginChoicesMs, _settings.AsioPostResetDacMarginMs);

        AsioNativeRadio.IsChecked = _settings.AsioPlaybackMode == AsioPlaybackMode.Native;
        AsioResampleRadio.IsChecked = _settings.AsioPlaybackMode == AsioPlaybackMode.Resample;
        // Applies the dimming once for the mode just loaded.
        UpdateAsioRateEnabled();
    }

    private static string FormatRate(int hz) =>
        LocalizationService.L("Unit_KiloHertzFormat", hz / 1000.0);

    /// <summary>
    /// Shared handler for the radio buttons, which recomputes the rate section's state.
    /// </summary>
    private void OnAsioModeChanged(object sender, RoutedEventArgs e) => UpdateAsioRateEnabled();

    /// <summary>The resample rate combobox matters only when resampling is selected; dim it
    /// otherwise (the value is kept across toggles).</summary>
    private void UpdateAsioRateEnabled()
    {
        // IsChecked is a nullable bool, so an indeterminate state counts as not resampling.
        var resample = AsioResampleRadio.IsChecked == true;
        AsioRateSection.IsEnabled = resample;
        // The section is both disabled and faded, and its selection is still read and saved on OK.
        AsioRateSection.Opacity = resample ? 1.0 : 0.5;
    }

    // --- Event handlers ---

    private void OnCaptureFixedClick(object sender, RoutedEventArgs e)
    {
        // The capture replaces any earlier geometry and selects the fixed mode, so OK saves it as
        // the startup position.
        _fixedWindow = _captureOwnerGeometry();
        StartupFixedRadio.IsChecked = true;
        RefreshFixedWindowText();
    }

    private void RefreshFixedWindowText()
    {
        FixedWindowText.Text = _fixedWindow is { } g
            ? LocalizationService.L("Settings_Window_FixedFormat", g.Left, g.Top, g.Width, g.Height)
            : LocalizationService.L("Settings_Window_FixedUnset");
    }

    private static string FormatGap(double seconds) =>
        LocalizationService.L("Unit_SecondsFormat", seconds);

    /// <summary>
    /// A repeat count of 0 is shown as infinite.
    /// </summary>
    private static string FormatRepeat(int count) =>
        count == 0
            ? LocalizationService.L("Repeat_Infinite")
            : LocalizationService.L("Repeat_Format", count);

    /// <summary>Index of the choice closest to <paramref name="value"/>, so an out-of-list
    /// configured amount snaps to the nearest choice instead of losing the selection.</summary>
    private static int NearestIndex(double[] choices, double value)
    {
        // Starts from index 0, so an array with zero or one entry returns 0.
        var best = 0;
        for (int i = 1; i < choices.Length; i++)
        {
            // The strict comparison keeps the earlier index on a tie. For example, 150 against
            // {100, 200} stays at 0.
            if (Math.Abs(choices[i] - value) < Math.Abs(choices[best] - value)) best = i;
        }
        return best;
    }

    /// <summary>
    /// Widens the ints to doubles so both overloads share one search.
    /// </summary>
    private static int NearestIndex(int[] choices, int value) =>
        NearestIndex(choices.Select(c => (double)c).ToArray(), value);

    /// <summary>
    /// Label/combobox rows in two auto-sized columns.
    /// </summary>
    private void BuildAmounts()
    {
        // These two auto-width columns hold the labels and the comboboxes, and they are added once
        // because BuildAmounts runs only from the constructor.
        AmountsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AmountsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var jumpChoices = AppDefaults.JumpAmountChoicesMs;
        var loopChoices = AppDefaults.LoopAdjustChoicesMs;

        // The three jump rows share one choice array, but each lambda writes its own setting.
        AddAmountRow(LocalizationService.L("Settings_Amount_JumpShort"), jumpChoices, _settings.JumpShortMs, v => _settings.JumpShortMs = v);
        AddAmountRow(LocalizationService.L("Settings_Amount_JumpMedium"), jumpChoices, _settings.JumpMediumMs, v => _settings.JumpMediumMs = v);
        AddAmountRow(LocalizationService.L("Settings_Amount_JumpLong"), jumpChoices, _settings.JumpLongMs, v => _settings.JumpLongMs = v);
        AddAmountRow(LocalizationService.L("Settings_Amount_AdjustFine"), loopChoices, _settings.LoopAdjustFineMs, v => _settings.LoopAdjustFineMs = v);
        AddAmountRow(LocalizationService.L("Settings_Amount_AdjustCoarse"), loopChoices, _settings.LoopAdjustCoarseMs, v => _settings.LoopAdjustCoarseMs = v);
        AddAmountRow(LocalizationService.L("Settings_Amount_TempoStep"), AppDefaults.TempoStepChoicesPercent, _settings.TempoStepPercent,
            v => _settings.TempoStepPercent = v,
            format: percent => LocalizationService.L("Unit_PercentFormat", percent));
        AddAmountRow(LocalizationService.L("Settings_Amount_PitchFineStep"), AppDefaults.PitchFineStepChoicesCents, _settings.PitchFineStepCents,
            v => _settings.PitchFineStepCents = v,
            format: cents => LocalizationService.L("Unit_CentsFormat", cents));
    }

    private void AddAmountRow(string label, int[] choices, int current, Action<int> set,
        Func<int, string>? format = null)
    {
        // Values are shown in milliseconds unless a formatter is passed, as the tempo and pitch
        // rows do.
        format ??= ms => LocalizationService.L("Unit_MillisecondsFormat", ms);
        // The row count before adding becomes the new row's index, so rows stack in call order.
        var row = AmountsGrid.RowDefinitions.Count;
        AmountsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, RowVerticalMargin, LabelToInputGap, RowVerticalMargin),
        };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 0);
        AmountsGrid.Children.Add(text);

        var combo = new ComboBox
        {
            ItemsSource = choices.Select(format).ToList(),
            SelectedIndex = NearestIndex(choices, current),
            MinWidth = AmountComboMinWidth,
            Margin = new Thickness(0, RowVerticalMargin, 0, RowVerticalMargin),
        };
        Grid.SetRow(combo, row);
        Grid.SetColumn(combo, 1);
        AmountsGrid.Children.Add(combo);
        // Registers the row so OnOkClick can write its selection back.
        _amountCombos.Add((combo, choices, set));
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        _settings.WindowStartup = StartupFixedRadio.IsChecked == true
            ? WindowStartupMode.Fixed
            : WindowStartupMode.LastPosition;
        _settings.RememberWindowOnExit = RememberWindowCheck.IsChecked == true;
        _settings.FixedWindow = _fixedWindow;

        // SelectedIndex is -1 when nothing is selected, and the stored value is then kept.
        if (GapCombo.SelectedIndex >= 0)
            _settings.LoopGapSeconds = AppDefaults.LoopGapChoicesSeconds[GapCombo.SelectedIndex];
        if (RepeatCombo.SelectedIndex >= 0)
            _settings.LoopRepeatCount = AppDefaults.LoopRepeatChoices[RepeatCombo.SelectedIndex];

        _settings.ResumeOnOpen = ResumeCheck.IsChecked == true;

        // Unlike the loop combos, these rows clamp the index, so a -1 selection writes the first
        // choice.
        foreach (var (combo, choices, set)in _amountCombos)
            set(choices[Math.Clamp(combo.SelectedIndex, 0, choices.Length - 1)]);

        // ASIO playback options.
        _settings.AsioPlaybackMode = AsioResampleRadio.IsChecked == true
            ? AsioPlaybackMode.Resample
            : AsioPlaybackMode.Native;
        // The rate is saved even in Native mode, so a later switch to Resample keeps it.
        if (AsioRateCombo.SelectedIndex >= 0)
        {
            _settings.AsioResampleOutputSampleRate =
                AsioAudioSink.ResampleRateOptions[AsioRateCombo.SelectedIndex];
        }
        if (AsioDacMarginCombo.SelectedIndex >= 0)
            _settings.AsioPostResetDacMarginMs = AppDefaults.AsioDacMarginChoicesMs[AsioDacMarginCombo.SelectedIndex];

        // Save runs only after every field has been assigned, and setting DialogResult to true
        // then closes the modal dialog.
        _settings.Save();
        DialogResult = true;
    }
}
