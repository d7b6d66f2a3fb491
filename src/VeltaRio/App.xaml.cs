/*
 * Runs the start-up and shutdown of the player. OnStartup first settles which copy is the single
 * running instance, using a per-session named mutex and a signal pipe. A copy that loses asks the
 * winner to come forward and then shuts down. The winner starts the diagnostic log, applies the
 * saved UI culture and checks that the FFmpeg libraries sit beside the executable. It then opens
 * the pipe server, warms the preflight pool and shows the main window. OnExit stops the workers
 * and the pipe listener, and only then lets go of the mutex.
 */
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;

using System.IO;
using System.Windows;

using VeltaRio.Configuration;
using VeltaRio.Localization;

namespace VeltaRio;

/// <summary>
/// MiCo Fine. The application shell: first-instance arbitration, the
/// main window's start-up, and the exit path that winds down the
/// background workers.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// How long a second copy waits for the first instance's mutex when the
    /// first instance does not answer on the pipe.
    /// </summary>
    private static readonly TimeSpan FirstInstanceHandoverWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Held from a successful claim until OnExit; while it is set, this process is the first
    /// instance.
    /// </summary>
    private Mutex? _instanceMutex;

    /// <summary>
    /// Cancels the pipe server loop; null before the server starts and after the listener has been
    /// stopped.
    /// </summary>
    private CancellationTokenSource? _instanceListenerStop;

    /// <summary>
    /// The signal channel belongs to the first instance only; a second
    /// instance stands down before opening one.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The instance check comes before everything else, so a copy that stands down starts no
        // log session, pipe server or window.
        if (!TryTakeFirstInstanceRole())
        {
            Shutdown(0);
            return;
        }

        AsioDiagnosticLog.StartSession();
        AsioDiagnosticLog.Line($"[Boot] {LocalizationService.L("App_Name")} starting");
        // Settings and culture are applied before the FFmpeg check, so the missing-library message
        // below appears in the user's chosen language; with no saved culture, the system's
        // preferred one is used.
        UserSettings initialSettings = UserSettings.Load();
        LocalizationService.SetCulture(
            initialSettings.UiCulture ?? LocalizationService.PreferredCultureForSystem());
        AsioDiagnosticLog.Line($"[Boot] UI language: {LocalizationService.CurrentCulture}");
        // Both checks look only in the executable's folder; if either library is absent, the
        // process exits with code 1 before any worker or pipe server exists.
        if (!FFmpegInitializer.HasBundledLibraries() || !HasBundledAvfilter())
        {
            AsioDiagnosticLog.Line("[Boot] FFmpeg DLLs missing from EXE folder; exiting");
            System.Windows.MessageBox.Show(
                LocalizationService.L("Error_FFmpegMissing"),
                LocalizationService.L("App_Name"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // The pipe server starts only after every check has passed, so a later launch is only ever
        // answered by a copy that goes on to show a window.
        _instanceListenerStop = new CancellationTokenSource();
        SingleInstancePipe.StartServer(OnSecondInstanceSignal, _instanceListenerStop.Token);

        // Warm the preflight pool ahead of the first playback.
        WarmPreflightPool.PreWarm();

        // Application.MainWindow is set explicitly so that OnSecondInstanceSignal can find this
        // window through it.
        MainWindow main = new(initialSettings);
        MainWindow = main;

        // Closing the main window stops accepting signals from later launches.
        main.Closing += (_, _) => StopSecondInstanceListener();

        main.Show();
    }

    /// <summary>
    /// Stops accepting signals from later launches. Called when the main
    /// window closes and from OnExit.
    /// </summary>
    private void StopSecondInstanceListener()
    {
        // The order is cancel, dispose, then null. The null makes a second call a no-op, such as
        // the call from OnExit after the Closing handler has already run.
        _instanceListenerStop?.Cancel();
        _instanceListenerStop?.Dispose();
        _instanceListenerStop = null;
    }

    /// <summary>
    /// A second instance asked us to come to the front.
    /// </summary>
    private void OnSecondInstanceSignal()
    {
        // BeginInvoke queues the work on the UI dispatcher and returns at once, so the window is
        // only touched there, whatever thread the pipe server calls back on; if MainWindow is not
        // a MainWindow, the cast gives null and nothing happens.
        Dispatcher.BeginInvoke(() =>
        {
            (MainWindow as MainWindow)?.BringToFront();
        });
    }

    /// <summary>
    /// Takes the mutex at once if it is free. Otherwise signals the first
    /// instance; if that goes unanswered, waits a few seconds for the mutex
    /// to be let go and takes over as the first instance, or stands down.
    /// </summary>
    private bool TryTakeFirstInstanceRole()
    {
        if (TryBecomeFirstInstance(TimeSpan.Zero))
        {
            return true;
        }

        // The mutex is already taken, so another copy holds it; a successful signal means that
        // copy is listening and will come forward.
        if (SingleInstancePipe.TrySignal())
        {
            AsioDiagnosticLog.Line("[MiCo-Instance] second instance; asked the first one to come forward");
            AsioDiagnosticLog.ContinueSession();
            return false;
        }

        AsioDiagnosticLog.Line("[MiCo-Instance] no answer from the first one; waiting for it to let go");
        // No answer can mean the holder has not opened its pipe yet. Waiting up to
        // FirstInstanceHandoverWait lets this copy take over if the mutex is released within that
        // time.
        if (TryBecomeFirstInstance(FirstInstanceHandoverWait))
        {
            AsioDiagnosticLog.Line("[MiCo-Instance] took over as the first instance");
            return true;
        }

        // The first instance still holds the mutex; leave the work to it.
        AsioDiagnosticLog.Line("[MiCo-Instance] the first one is still starting up; leaving it to it");
        AsioDiagnosticLog.ContinueSession();
        return false;
    }

    private bool TryBecomeFirstInstance(TimeSpan wait)
    {
        // The Local\ prefix scopes the name to the current session. With initiallyOwned false,
        // ownership comes only from WaitOne, and a wait of TimeSpan.Zero makes that a non-blocking
        // test.
        Mutex mutex = new(false, "Local\\VeltaRio.SingleInstance.D773C99C-F828-474A-A3A3-B6B3BD144C29", out _);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(wait, false);
        }
        catch (AbandonedMutexException)
        {
            // A previous instance died without releasing; the state is ours now.
            acquired = true;
        }

        // A mutex that was not acquired is disposed at once, so _instanceMutex only ever keeps the
        // owning handle.
        if (!acquired)
        {
            mutex.Dispose();
            return false;
        }

        _instanceMutex = mutex;
        return true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The warm pool goes first, before the driver thread drains.
        WarmPreflightPool.Shutdown();
        // The warm pool shuts down before the driver thread drains. The pipe listener stops next,
        // and the mutex is released only after these shutdown calls have returned.
        AsioDriverThread.ShutdownAfterDrain();

        StopSecondInstanceListener();

        if (_instanceMutex is { } mutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that is swallowed here so Dispose still runs.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not owned by the calling thread; fine.
            }

            mutex.Dispose();
            _instanceMutex = null;
        }

        base.OnExit(e);
    }

    private static bool HasBundledAvfilter()
    {
        string baseDirectory = AppContext.BaseDirectory;
        // Only the file's existence in the executable folder is checked; the library is not loaded
        // here.
        string avfilterPath = Path.Combine(
            baseDirectory,
            FFmpegInitializer.BundledLibraryFileName("avfilter"));
        return File.Exists(avfilterPath);
    }
}
