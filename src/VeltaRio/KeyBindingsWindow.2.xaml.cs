using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using VeltaRio.Configuration;
using VeltaRio.Input;
using VeltaRio.Localization;

namespace VeltaRio;

public partial class KeyBindingsWindow : Window
{
    private static readonly Thickness RowButtonPadding = new(8, 2, 8, 2);
    private const double ActionLabelColumnWidth = 220;
    private const double GestureColumnWidth = 160;
    private const double RowVerticalMargin = 2;
    private const double InnerControlRightMargin = 8;
    private const double ButtonGap = 4;
    private readonly UserSettings _settings;
    private readonly Dictionary<AppAction, string?> _editing = [];
    private readonly Dictionary<AppAction, TextBox> _captureBoxes = [];
    private readonly Dictionary<AppAction, TextBlock> _actionLabels = [];

    public KeyBindingsWindow(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        InitializeComponent();
        BuildHeader();
        KeyBindingResolver currentBindings = new(_settings.KeyBindings);
        // Rows and edits follow the default table's keys, so every action with a default gets
        // exactly one row.
        foreach (AppAction action in AppDefaults.DefaultKeyBindings.Keys)
            _editing[action] = currentBindings.GetGesture(action);

        foreach (AppAction action in AppDefaults.DefaultKeyBindings.Keys)
            KeyBindingsPanel.Children.Add(BuildRow(action));

        RefreshConflictMarks();
    }

    private string ActionLabel(AppAction action)
        => ActionText.Name(action, _settings.JumpShortMs, _settings.JumpMediumMs, _settings.JumpLongMs, _settings.LoopAdjustFineMs, _settings.LoopAdjustCoarseMs, _settings.TempoStep, _settings.PitchFineStepCents);

    // 列幅は本文行とヘッダー行の双方で共有する固定値（テキスト長で変動しないようにする）
    private static void AddColumnDefinitions(Grid grid)
    {
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ActionLabelColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }

    private void BuildHeader()
    {
        AddColumnDefinitions(KeyHeaderGrid);

        TextBlock actionHeader = new()
        {
            Text = LocalizationService.L("KeyBindings_ColumnAction"),
            FontWeight = FontWeights.SemiBold,
        };
        Grid.SetColumn(actionHeader, 0);
        KeyHeaderGrid.Children.Add(actionHeader);

        TextBlock keyHeader = new()
        {
            Text = LocalizationService.L("KeyBindings_ColumnKey"),
            FontWeight = FontWeights.SemiBold,
        };
        Grid.SetColumn(keyHeader, 1);
        KeyHeaderGrid.Children.Add(keyHeader);
    }

    private UIElement BuildRow(AppAction action)
    {
        Grid row = new() { Margin = new Thickness(0, RowVerticalMargin, 0, RowVerticalMargin) };
        AddColumnDefinitions(row);

        TextBlock label = new()
        {
            Text = ActionLabel(action),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
        };
        Grid.SetColumn(label, 0);
        row.Children.Add(label);
        _actionLabels[action] = label;

        TextBox box = new()
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            Text = _editing[action] ?? string.Empty,
            Tag = action,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0),
        };
        box.GotFocus += (_, _) => box.SelectAll();
        box.PreviewKeyDown += OnCaptureKeyDown;
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        _captureBoxes[action] = box;

        Button defaultButton = new()
        {
            Content = LocalizationService.L("KeyBindings_Default"),
            Tag = action,
            Margin = new Thickness(0, 0, ButtonGap, 0),
            Padding = RowButtonPadding,
        };
        defaultButton.Click += OnDefaultClick;
        Grid.SetColumn(defaultButton, 2);
        row.Children.Add(defaultButton);

        Button clearButton = new()
        {
            Content = LocalizationService.L("KeyBindings_Clear"),
            Tag = action,
            Padding = RowButtonPadding,
        };
        clearButton.Click += OnClearClick;
        Grid.SetColumn(clearButton, 3);
        row.Children.Add(clearButton);

        return row;
    }

    private void OnCaptureKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Tag carries the action so one handler serves every row's capture box.
        if (sender is not TextBox { Tag: AppAction action } box)
            return;

        // Alt combinations arrive as Key.System with the real key in SystemKey; without this,
        // Alt+letter would record as "System".
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A bare modifier press is ignored so the user can hold Ctrl or Shift and then press the
        // main key.
        if (KeyBindingResolver.IsModifierKey(key))
            return;
        // Plain Tab still moves focus so the dialog stays keyboard-navigable; Shift+Tab or
        // Ctrl+Tab is captured as a gesture.
        if (key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            return;

        // Marking the event handled keeps the key from reaching the read-only box or triggering
        // other commands while recording.
        e.Handled = true;
        string gesture = KeyBindingResolver.Format(Keyboard.Modifiers, key);
        // The null-gesture case cannot match here because gesture is never null, so a default
        // (empty) result has a null Value and fails the equality check below.
        var conflict = _editing.FirstOrDefault(kv => kv.Key != action && kv.Value == gesture);
        // A gesture already used by another action is rejected outright, so capture alone never
        // creates a duplicate; duplicates can only come from Default.
        if (conflict.Value == gesture)
        {
            MessageBox.Show(this,
                LocalizationService.L("KeyBindings_Conflict", gesture, ActionLabel(conflict.Key)),
                LocalizationService.L("KeyBindings_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _editing[action] = gesture;
        box.Text = gesture;
        RefreshConflictMarks();
    }

    private void OnDefaultClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppAction action })
            return;
        // Restoring a default may collide with a gesture the user assigned elsewhere; that
        // collision is not rejected but highlighted, and it disables OK.
        _editing[action] = AppDefaults.DefaultKeyBindings[action];
        _captureBoxes[action].Text = _editing[action] ?? string.Empty;
        RefreshConflictMarks();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppAction action })
            return;
        _editing[action] = null;
        _captureBoxes[action].Text = string.Empty;
        RefreshConflictMarks();
    }

    private void RefreshConflictMarks()
    {
        // Cleared actions (null) are excluded so several unbound actions never count as a conflict
        // with each other.
        Dictionary<string, int> gestureCounts = _editing.Values
            .Where(g => g != null)
            .GroupBy(g => g!)
            .ToDictionary(x => x.Key, x => x.Count());

        bool hasConflict = false;
        foreach ((AppAction action, string? gesture) in _editing)
        {
            // A gesture counts as conflicting only when two or more actions share it, e.g. counts
            // {"Ctrl+S": 2} mark both actions.
            bool conflict = gesture is not null && gestureCounts.TryGetValue(gesture, out int count) && count >= 2;
            hasConflict |= conflict;
            if (conflict)
                _actionLabels[action].Foreground = AppDefaults.KeyConflictForeground;
            else
                _actionLabels[action].ClearValue(TextBlock.ForegroundProperty);
        }

        // Saving is blocked while any duplicate remains, so stored bindings never map one gesture
        // to two actions.
        OkButton.IsEnabled = !hasConflict;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Rebuilding from empty drops overrides that have been set back to their default.
        _settings.KeyBindings.Clear();
        foreach ((AppAction action, string? gesture) in _editing)
        {
            // Only differences from the defaults are stored; a cleared action whose default is
            // bound is kept as a null override so the clear survives.
            if (gesture != AppDefaults.DefaultKeyBindings[action])
                _settings.KeyBindings[action] = gesture;
        }
        _settings.Save();
        DialogResult = true;
    }
}
