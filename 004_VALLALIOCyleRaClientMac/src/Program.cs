/*
 * Starts the Avalonia desktop app in explicit shutdown mode, so the process ends only when
 * Shutdown is called, not when windows close.
 */
using Avalonia;

namespace VALLALIO.CyleRa.Client.Mac;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
