using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Mac.ViewModels;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class App : Application
{
    /// <summary>Set by ExitApplication: from then on closing the window ends the app instead of hiding it.</summary>
    public static bool IsShuttingDown { get; internal set; }

    public static MacFunctionService? MacFunction { get; internal set; }

    public static MacTrayIcon? TrayIcon { get; internal set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = MacClientSettings.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            var viewModel = new MainWindowViewModel(new CyleRaApiClient(new HttpClient { BaseAddress = settings.ApiBaseUrl }), settings);
            var window = new MainWindow { DataContext = viewModel };
            MacFunction = new MacFunctionService(settings.ApiBaseUrl, viewModel);
            TrayIcon = new MacTrayIcon(this, window);
            // The window closes for real only on exit; the app ends once its cleanup has disposed the view model.
            window.Closed += async (_, _) =>
            {
                await viewModel.Disposed;
                TrayIcon?.Dispose();
                desktop.Shutdown();
            };
            desktop.MainWindow = window;
            TrayIcon.RefreshState();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Ends the app: the main window is closed for real, which runs its cleanup, and then the app exits.</summary>
    public static void ExitApplication()
    {
        if (IsShuttingDown)
        {
            return;
        }

        IsShuttingDown = true;
        TrayIcon?.Window.Close();
    }
}
