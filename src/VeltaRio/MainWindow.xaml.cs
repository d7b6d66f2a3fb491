/*
 * The main window is a thin shell over MiCoPlayer: a menu, the video image and a status line. Keys
 * go through KeyBindingResolver to Dispatch, which maps every AppAction onto one player call. Per
 * file, the position and the A-B loop are written into UserSettings.Files when another file is
 * opened and when the window closes, and read back after the next open of that file.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Win32;

using MpcNe.Playback;
using MpcNe.Playback.Output;

using VeltaRio.Configuration;
using VeltaRio.Input;
using VeltaRio.Localization;
using VeltaRio.Playback;

namespace VeltaRio;

public partial class MainWindow : Window
{
    private const double VolumeStep = 0.1;
    private const double SemitoneCents = 100;

    private readonly UserSettings _settings;
    private readonly WpfVideoSink _videoSink;
    private readonly DispatcherTimer _statusTimer;
    private KeyBindingResolver _resolver;
    private MiCoPlayer _player;

    public MainWindow(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        InitializeComponent();

        Title = LocalizationService.L("App_Name");
        FileMenu.Header = LocalizationService.L("Menu_File");
        OpenMenuItem.Header = LocalizationService.L("Menu_Open");
        ExitMenuItem.Header = LocalizationService.L("Menu_Exit");
        ToolsMenu.Header = LocalizationService.L("Menu_Tools");
        SettingsMenuItem.Header = LocalizationService.L("Menu_Settings");
        KeyBindingsMenuItem.Header = LocalizationService.L("Menu_KeyBindings");
        HelpMenu.Header = LocalizationService.L("Menu_Help");
        AboutMenuItem.Header = LocalizationService.L("Menu_About");

        WindowGeometry? placement = _settings.WindowStartup == WindowStartupMode.Fixed
            ? _settings.FixedWindow
            : _settings.LastWindow;
        if (placement != null)
        {
            Left = placement.Left;
            Top = placement.Top;
            Width = placement.Width;
            Height = placement.Height;
        }

        _resolver = new KeyBindingResolver(_settings.KeyBindings);
        _videoSink = new WpfVideoSink(VideoImage);
        // Built here on the UI thread, so the player posts its events back to it.
        _player = CreatePlayer();

        _statusTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => RefreshStatus(), Dispatcher);
        RefreshStatus();
    }

    /// <summary>A later launch asked this one to come forward.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Windows may refuse activation to a process in the background; a Topmost flip still
        // raises the window above the others.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private MiCoPlayer CreatePlayer()
    {
        AsioAudioSink sink = new(
            _settings.AsioPlaybackMode,
            _settings.AsioResampleOutputSampleRate,
            _settings.AsioPostResetDacMarginMs);
        MiCoPlayer player = new(sink, _videoSink);
        player.SetLoopOptions(TimeSpan.FromSeconds(_settings.LoopGapSeconds), _settings.LoopRepeatCount);
        player.StateChanged += (_, _) => RefreshStatus();
        player.LoopChanged += (_, _) => RefreshStatus();
        // The device failing, or the cache failing to fill; the status line says Error.
        player.ErrorOccurred += (_, ex) => ShowError("Error_PlaybackFailed", ex);
        return player;
    }

    private (AsioPlaybackMode, int, int) AsioSettings() =>
        (_settings.AsioPlaybackMode, _settings.AsioResampleOutputSampleRate, _settings.AsioPostResetDacMarginMs);

    private WindowGeometry CurrentGeometry()
    {
        // RestoreBounds is the normal-state placement, also while maximized or minimized.
        Rect bounds = RestoreBounds;
        return new WindowGeometry(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e) => await OpenFileAsync();

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private async void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var asioBefore = AsioSettings();
        SettingsWindow dialog = new(_settings, CurrentGeometry) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _player.SetLoopOptions(TimeSpan.FromSeconds(_settings.LoopGapSeconds), _settings.LoopRepeatCount);
        if (AsioSettings() == asioBefore)
        {
            return;
        }

        // The sink takes its ASIO settings only in its constructor, so a new sink and player
        // replace the old ones and the open file is reopened where it was.
        string? path = _player.CurrentPath;
        bool wasPlaying = _player.State == PlaybackState.Playing;
        SaveFileState();
        (double tempo, double pitch, double volume) = (_player.Tempo, _player.PitchCents, _player.Volume);
        _player.Dispose();
        _player = CreatePlayer();
        _player.Tempo = tempo;
        _player.PitchCents = pitch;
        _player.Volume = volume;
        RefreshStatus();
        if (path != null)
        {
            await OpenPathAsync(path, resume: true, play: wasPlaying);
        }
    }

    private void OnKeyBindingsClick(object sender, RoutedEventArgs e)
    {
        if (new KeyBindingsWindow(_settings) { Owner = this }.ShowDialog() == true)
        {
            _resolver = new KeyBindingResolver(_settings.KeyBindings);
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        _statusTimer.Stop();
        SaveFileState();
        if (_settings.RememberWindowOnExit)
        {
            _settings.LastWindow = CurrentGeometry();
        }
        _settings.Save();
        _player.Dispose();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys belong to the menu while it has the keyboard, so its arrows and Enter still work.
        if (MainMenu.IsKeyboardFocusWithin)
        {
            return;
        }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (_resolver.TryResolve(Keyboard.Modifiers, key, out AppAction action))
        {
            e.Handled = true;
            Dispatch(action);
        }
    }

    private void Dispatch(AppAction action)
    {
        switch (action)
        {
            case AppAction.OpenFile: _ = OpenFileAsync(); break;
            case AppAction.PlayPause:
                if (_player.State == PlaybackState.Playing) _player.Pause(); else _player.Play();
                break;
            case AppAction.Stop: _player.Stop(); break;
            case AppAction.JumpBackShort: JumpMs(-_settings.JumpShortMs); break;
            case AppAction.JumpForwardShort: JumpMs(_settings.JumpShortMs); break;
            case AppAction.JumpBackMedium: JumpMs(-_settings.JumpMediumMs); break;
            case AppAction.JumpForwardMedium: JumpMs(_settings.JumpMediumMs); break;
            case AppAction.JumpBackLong: JumpMs(-_settings.JumpLongMs); break;
            case AppAction.JumpForwardLong: JumpMs(_settings.JumpLongMs); break;
            case AppAction.SetLoopStart: _player.SetLoopStartHere(); break;
            case AppAction.SetLoopEnd: _player.SetLoopEndHere(); break;
            case AppAction.ToggleLoop: _player.ToggleLoop(); break;
            case AppAction.ClearLoop: _player.ClearLoop(); break;
            case AppAction.ClearLoopStart: _player.ClearLoopPoint(LoopPoint.Start); break;
            case AppAction.ClearLoopEnd: _player.ClearLoopPoint(LoopPoint.End); break;
            case AppAction.LoopStartEarlierFine: AdjustMs(LoopPoint.Start, -_settings.LoopAdjustFineMs); break;
            case AppAction.LoopStartLaterFine: AdjustMs(LoopPoint.Start, _settings.LoopAdjustFineMs); break;
            case AppAction.LoopStartEarlierCoarse: AdjustMs(LoopPoint.Start, -_settings.LoopAdjustCoarseMs); break;
            case AppAction.LoopStartLaterCoarse: AdjustMs(LoopPoint.Start, _settings.LoopAdjustCoarseMs); break;
            case AppAction.LoopEndEarlierFine: AdjustMs(LoopPoint.End, -_settings.LoopAdjustFineMs); break;
            case AppAction.LoopEndLaterFine: AdjustMs(LoopPoint.End, _settings.LoopAdjustFineMs); break;
            case AppAction.LoopEndEarlierCoarse: AdjustMs(LoopPoint.End, -_settings.LoopAdjustCoarseMs); break;
            case AppAction.LoopEndLaterCoarse: AdjustMs(LoopPoint.End, _settings.LoopAdjustCoarseMs); break;
            case AppAction.TempoUp: _player.Tempo += _settings.TempoStep; break;
            case AppAction.TempoDown: _player.Tempo -= _settings.TempoStep; break;
            case AppAction.TempoReset: _player.Tempo = 1.0; break;
            case AppAction.PitchUpFine: _player.PitchCents += _settings.PitchFineStepCents; break;
            case AppAction.PitchDownFine: _player.PitchCents -= _settings.PitchFineStepCents; break;
            case AppAction.PitchUpSemitone: _player.PitchCents += SemitoneCents; break;
            case AppAction.PitchDownSemitone: _player.PitchCents -= SemitoneCents; break;
            case AppAction.PitchReset: _player.PitchCents = 0; break;
            case AppAction.VolumeUp: _player.Volume = Math.Clamp(_player.Volume + VolumeStep, 0, 1); break;
            case AppAction.VolumeDown: _player.Volume = Math.Clamp(_player.Volume - VolumeStep, 0, 1); break;
        }
        RefreshStatus();
    }

    private void JumpMs(int ms) => _player.JumpBy(TimeSpan.FromMilliseconds(ms));

    private void AdjustMs(LoopPoint point, int ms) => _player.AdjustLoopPoint(point, TimeSpan.FromMilliseconds(ms));

    private async Task OpenFileAsync()
    {
        OpenFileDialog dialog = new() { Filter = LocalizationService.L("Open_Filter") };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenPathAsync(dialog.FileName, _settings.ResumeOnOpen, play: true);
        }
    }

    /// <summary>
    /// Saves the current file's state first, since the open closes that file. The saved loop is
    /// restored only after the open, because every open clears the loop points.
    /// </summary>
    private async Task OpenPathAsync(string path, bool resume, bool play)
    {
        SaveFileState();
        _settings.Save();
        _settings.Files.TryGetValue(path, out FileState? state);
        // An audio-only file must not keep showing the last file's picture.
        VideoImage.Source = null;
        MiCoPlayer player = _player;
        try
        {
            await player.OpenAsync(path, resume && state != null ? TimeSpan.FromSeconds(state.PositionSeconds) : null);
        }
        catch (MediaOpenSupersededException)
        {
            // A newer open or a player rebuild took over; it reports for itself.
            return;
        }
        catch (Exception ex)
        {
            // MediaSourceOpenException for an unreadable file, or the device failing to prepare.
            ShowError("Error_OpenFailed", ex);
            return;
        }

        if (state != null)
        {
            player.RestoreLoop(
                state.LoopStartSeconds is { } a ? TimeSpan.FromSeconds(a) : null,
                state.LoopEndSeconds is { } b ? TimeSpan.FromSeconds(b) : null,
                state.LoopEnabled);
        }
        if (play)
        {
            player.Play();
        }
    }

    private void ShowError(string key, Exception ex) =>
        MessageBox.Show(
            this,
            LocalizationService.L(key, ex.Message),
            LocalizationService.L("App_Name"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);

    private void SaveFileState()
    {
        if (_player.CurrentPath is not { } path)
        {
            return;
        }
        _settings.Files[path] = new FileState
        {
            PositionSeconds = _player.Position.TotalSeconds,
            LoopStartSeconds = _player.LoopStart?.TotalSeconds,
            LoopEndSeconds = _player.LoopEnd?.TotalSeconds,
            LoopEnabled = _player.LoopEnabled,
        };
    }

    private void RefreshStatus()
    {
        // The tables format the TimeSpans; a loop point that is not set is the text "-", which
        // the format passes by.
        string loop = _player.LoopStart == null && _player.LoopEnd == null
            ? LocalizationService.L("Status_LoopOff")
            : LocalizationService.L(
                "Status_LoopFormat",
                (object?)_player.LoopStart ?? "-",
                (object?)_player.LoopEnd ?? "-",
                LocalizationService.L(_player.LoopEnabled ? "Status_LoopEnabled" : "Status_LoopDisabled"));
        StatusText.Text = LocalizationService.L(
            "Status_Format",
            _player.Position,
            _player.Duration,
            LocalizationService.L("State_" + _player.State),
            loop,
            Math.Round(_player.Tempo * 100),
            Math.Round(_player.PitchCents));
    }
}
