/*
 * Shows an editor for the keyboard shortcut of every action that has a default binding. The
 * constructor copies the current gestures into a working dictionary. It then builds one grid row
 * per action, holding a label, a read-only capture box and Default and Clear buttons, each tagged
 * with its action so the shared handlers can find the row. Every edit changes only the working
 * copy, then recolours clashing rows and enables or disables OK. The user settings are changed and
 * saved only in the OK handler; Cancel leaves them untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using VeltaRio.Configuration;
using VeltaRio.Input;
using VeltaRio.Localization;

namespace VeltaRio;

/// <summary>Interaction logic for KeyBindingsWindow.xaml.</summary>
public partial class KeyBindingsWindow : Window
{
    /// <summary>Fixed width of the action-label column; a literal width (rather
    /// than an auto one) keeps every row's columns aligned.</summary>
    private const double ActionLabelColumnWidth = 220;
    /// <summary>
    /// AddColumnDefinitions applies both widths to the header and to every row, so changing one
    /// here moves all of them together.
    /// </summary>
    private const double GestureColumnWidth = 160;
    private const double RowVerticalMargin = 2;
    private const double InnerControlRightMargin = 8;
    private const double ButtonGap = 4;

    /// <summary>Compact padding for the per-row Default / Clear buttons.</summary>
    private static readonly Thickness RowButtonPadding = new(8, 2, 8, 2);

    /// <summary>
    /// The action labels describe jump amounts and pitch steps the user can
    /// configure, so they are built from the current settings.
    /// </summary>
    private string ActionLabel(AppAction action) =>
        Localization.ActionText.Name(
            action,
            _settings.JumpShortMs,
            _settings.JumpMediumMs,
            _settings.JumpLongMs,
            _settings.LoopAdjustFineMs,
            _settings.LoopAdjustCoarseMs,
            _settings.TempoStep,
            _settings.PitchFineStepCents);

    private readonly UserSettings _settings;
    /// <summary>
    /// Working copy of the bindings, with one entry per key of AppDefaults.DefaultKeyBindings; null
    /// means the action is unbound. It is written back to _settings only by OnOkClick.
    /// </summary>
    private readonly Dictionary<AppAction, string?> _editing = [];
    /// <summary>
    /// Filled by BuildRow for every action, so the handlers can update any action's row directly,
    /// without searching the visual tree.
    /// </summary>
    private readonly Dictionary<AppAction, TextBox> _captureBoxes = [];
    private readonly Dictionary<AppAction, TextBlock> _actionLabels = [];

    public KeyBindingsWindow(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;

        // The header grid and the panel are declared in the XAML; this
        // constructor only populates the column headers and the per-action
        // capture rows.
        InitializeComponent();
        BuildHeader();

        // The resolver supplies the gesture in effect for each action, given the stored bindings.
        // This loop must run before the rows are built, because BuildRow reads _editing[action]
        // for each box's first text.
        KeyBindingResolver resolver = new KeyBindingResolver(_settings.KeyBindings);
        foreach (AppAction action in AppDefaults.DefaultKeyBindings.Keys)
        {
            _editing[action] = resolver.GetGesture(action);
        }

        foreach (AppAction action in AppDefaults.DefaultKeyBindings.Keys)
        {
            KeyBindingsPanel.Children.Add(BuildRow(action));
        }

        // Runs once at start because the stored bindings may already share a gesture; in that case
        // OK starts disabled.
        RefreshConflictMarks();
    }

    /// <summary>Applies the same column widths to the header grid and to every
    /// row grid, so their columns line up.</summary>
    private static void AddColumnDefinitions(Grid grid)
    {
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ActionLabelColumnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GestureColumnWidth) });
        // The two auto-sized columns hold the Default and Clear buttons; the header fills only the
        // first two.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }

    private void BuildHeader()
    {
        AddColumnDefinitions(KeyHeaderGrid);

        TextBlock actionHeader = new()
        {
            Text = LocalizationService.L("KeyBindings_ColumnAction"),
            FontWeight = FontWeights.SemiBold
        };
        Grid.SetColumn(actionHeader, 0);
        KeyHeaderGrid.Children.Add(actionHeader);

        TextBlock keyHeader = new()
        {
            Text = LocalizationService.L("KeyBindings_ColumnKey"),
            FontWeight = FontWeights.SemiBold
        };
        Grid.SetColumn(keyHeader, 1);
        KeyHeaderGrid.Children.Add(keyHeader);
    }

    private UIElement BuildRow(AppAction action)
    {
        Grid rowGrid = new Grid { Margin = new Thickness(0, RowVerticalMargin, 0, RowVerticalMargin) };
        AddColumnDefinitions(rowGrid);

        TextBlock label = new TextBlock
        {
            Text = ActionLabel(action),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0)
        };
        Grid.SetColumn(label, 0);
        rowGrid.Children.Add(label);
        _actionLabels[action] = label;

        // Read-only keeps typed characters out of the box, so its text changes only through
        // OnCaptureKeyDown and the two buttons. The Tag carries the action to the shared handler.
        TextBox captureBox = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            Text = _editing[action] ?? string.Empty,
            Tag = action,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, InnerControlRightMargin, 0)
        };

        captureBox.GotFocus += (_, _) =>
            // Clicking (or tabbing) into a gesture cell selects its text at
            // once, so the existing value is visibly ready to be replaced
            // rather than needing a separate arming step.
            captureBox.SelectAll();
        // PreviewKeyDown tunnels, so the handler sees each key before the TextBox does and can
        // mark it handled.
        captureBox.PreviewKeyDown += OnCaptureKeyDown;

        Grid.SetColumn(captureBox, 1);
        rowGrid.Children.Add(captureBox);
        _captureBoxes[action] = captureBox;

        Button defaultButton = new Button
        {
            Content = LocalizationService.L("KeyBindings_Default"),
            Tag = action,
            Margin = new Thickness(0, 0, ButtonGap, 0),
            Padding = RowButtonPadding
        };

        defaultButton.Click += OnDefaultClick;
        Grid.SetColumn(defaultButton, 2);
        rowGrid.Children.Add(defaultButton);

        Button clearButton = new Button
        {
            Content = LocalizationService.L("KeyBindings_Clear"),
            Tag = action,
            Padding = RowButtonPadding
        };

        clearButton.Click += OnClearClick;
        Grid.SetColumn(clearButton, 3);
        rowGrid.Children.Add(clearButton);

        return rowGrid;
    }

    private void OnCaptureKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { Tag: AppAction action } box)
        {
            return;
        }

        // Alt+X arrives as Key.System with the real key in e.SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Pressing Ctrl alone returns here unhandled. When K follows, Keyboard.Modifiers still
        // reports Control, so Format receives ModifierKeys.Control and Key.K together.
        if (KeyBindingResolver.IsModifierKey(key))
        {
            return; // waiting for the key that completes the chord
        }

        // Unmodified Tab is left alone so it keeps moving focus between cells.
        if (key == Key.Tab
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            return;
        }

        // From here on the key is consumed even if the gesture is refused below. Shift+Tab gets
        // this far because its modifiers are not None.
        e.Handled = true;
        string gesture = KeyBindingResolver.Format(Keyboard.Modifiers, key);

        // When nothing matches, FirstOrDefault gives a pair with a null Value. The test therefore
        // compares Value rather than Key, since the default AppAction may itself be a real action.
        KeyValuePair<AppAction, string?> conflict =
            _editing.FirstOrDefault(kv => kv.Key != action && kv.Value == gesture);
        if (conflict.Value == gesture)
        {
            MessageBox.Show(
                this,
                LocalizationService.L("KeyBindings_Conflict", gesture, ActionLabel(conflict.Key)),
                LocalizationService.L("KeyBindings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // A refused gesture leaves both the working copy and the box text unchanged.
            return;
        }

        _editing[action] = gesture;
        box.Text = gesture;
        RefreshConflictMarks();
    }

    private void OnDefaultClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppAction action })
        {
            return;
        }

        // The action came from a row built from the keys of DefaultKeyBindings, so this lookup
        // finds it; a null default leaves the box empty. Nothing prompts here, so a restored
        // default may clash with another row and is only marked.
        string? defaultGesture = AppDefaults.DefaultKeyBindings[action];
        _editing[action] = defaultGesture;
        _captureBoxes[action].Text = defaultGesture ?? string.Empty;
        RefreshConflictMarks();
    }

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppAction action })
        {
            return;
        }

        // Null unbinds the action and is left out of the conflict count, so clearing one side of a
        // clash re-enables OK.
        _editing[action] = null;
        _captureBoxes[action].Text = string.Empty;
        RefreshConflictMarks();
    }

    /// <summary>
    /// Typing a gesture that another action already uses is refused, but
    /// restoring a default can still collide with another row's binding.
    /// The labels of the offending rows are coloured, and OK stays disabled
    /// so the settings are never saved with an ambiguous gesture.
    /// </summary>
    private void RefreshConflictMarks()
    {
        // Counts how many actions use each gesture, skipping unbound ones. For example, two
        // actions on the same gesture give it a count of 2, so both labels are coloured and OK is
        // disabled.
        Dictionary<string, int> sharedGestureCount = _editing.Values
            .Where(g => g is not null)
            .GroupBy(g => g!)
            .ToDictionary(x => x.Key, x => x.Count());

        bool anyConflict = false;
        foreach (KeyValuePair<AppAction, string?> pair in _editing)
        {
            (AppAction action, string? gesture) = pair;
            bool conflicted = gesture is not null
                && sharedGestureCount.TryGetValue(gesture, out int count)
                && count > 1;
            anyConflict |= conflicted;

            if (conflicted)
            {
                _actionLabels[action].Foreground = AppDefaults.KeyConflictForeground;
            }
            else
            {
                // ClearValue removes the local colour, so the label falls back to its inherited or
                // styled foreground instead of a fixed one.
                _actionLabels[action].ClearValue(TextBlock.ForegroundProperty);
            }
        }

        OkButton.IsEnabled = !anyConflict;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // The stored dictionary is rebuilt to hold only differences from the defaults. A gesture
        // equal to its default is left out. A cleared action whose default is non-null is stored
        // as null, so the unbinding survives saving.
        _settings.KeyBindings.Clear();
        foreach ((AppAction action, string? gesture) in _editing)
        {
            if (gesture != AppDefaults.DefaultKeyBindings[action])
            {
                _settings.KeyBindings[action] = gesture;
            }
        }

        _settings.Save();
        // When the window was shown with ShowDialog, setting DialogResult closes it and makes
        // ShowDialog return true; the IsCancel button closes it with false without reaching this
        // handler.
        DialogResult = true;
    }
}
