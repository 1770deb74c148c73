/*
 * Starts the WPF client as a single instance. A second launch signals the running instance and
 * shuts down. The primary instance sets up shell identity and localization, shows the main window
 * and then listens for activation signals. Each signal brings the window forward and opens any
 * pending notification activation.
 */
using System.Windows;
using VALLALIO.CyleRa.Client.Localization;
using VALLALIO.CyleRa.Client.Notifications;
using VALLALIO.CyleRa.Client.Startup;

namespace VALLALIO.CyleRa.Client;

public partial class App : Application
{
    private WindowsSingleInstanceCoordinator? _singleInstance;

    public static ClientLocalizationService LocalizationService { get; private set; } = default!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The launch arguments are queued before the single-instance check, so this happens on
        // every launch, including one that is about to shut down.
        NotificationActivationQueue.Enqueue(e.Args);

        _singleInstance = new WindowsSingleInstanceCoordinator();
        if (!_singleInstance.IsPrimaryInstance)
        {
            _singleInstance.SignalPrimaryInstance();
            // A secondary instance releases the coordinator right after signalling, so OnExit has
            // nothing left to dispose.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        WindowsShellIdentity.Initialize();
        // This must be set before any window is created, because windows and dialogs read
        // App.LocalizationService in their constructors.
        LocalizationService = new ClientLocalizationService();
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // The listener starts only after MainWindow is assigned and shown, so activation signals
        // find a window to bring forward.
        _singleInstance.StartActivationListener(ActivateMainWindow);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }

    internal void ActivateMainWindow()
    {
        if (MainWindow is not { } window)
            return;

        if (!window.IsVisible)
            window.Show();

        if (window.WindowState == WindowState.Minimized)
            SystemCommands.RestoreWindow(window);

        window.Activate();
        window.Focus();
        // This runs on every activation, so pending notification activations are opened whenever
        // the window is brought forward.
        if (window is MainWindow mainWindow)
            mainWindow.OpenPendingNotificationActivationAsync();
    }
}
