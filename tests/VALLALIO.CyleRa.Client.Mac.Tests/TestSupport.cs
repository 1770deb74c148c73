/*
 * Provides the shared plumbing for the Mac client tests. It boots Avalonia headlessly with Skia,
 * starts the server program as a child process on a free loopback port, and opens the real main
 * window against it. The UI is driven by raising click events and by polling conditions while the
 * dispatcher is pumped. StandInServer serves as an xUnit class fixture, so each test class gets
 * one server process for all of its tests, and Dispose kills that process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Mac;
using VALLALIO.CyleRa.Client.Mac.Tests;
using VALLALIO.CyleRa.Client.Mac.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace VALLALIO.CyleRa.Client.Mac.Tests;

public static class TestApp
{
    /// <summary>
    /// With UseHeadlessDrawing off, Skia does the real drawing instead of the headless drawing
    /// stub.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>The API stand-in from stubs/CyleRaServer, started from its built dll on a free loopback port.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // The configuration is the name of the folder above the base directory; for example,
        // bin/Debug/net10.0 gives Debug. The server dll is then looked up under that same
        // configuration.
        var configuration = root.Parent!.Name;
        while (!File.Exists(Path.Combine(root.FullName, "VALLALIOCyleRa.sln")))
        {
            root = root.Parent!;
        }

        // Binding port 0 lets the operating system choose a free port. The listener is stopped at
        // once so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        var dll = Path.Combine(root.FullName, "stubs", "CyleRaServer", "bin", configuration, "net10.0", "CyleRaServer.dll");
        // The URL is passed without its trailing slash.
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", BaseAddress.AbsoluteUri.TrimEnd('/')])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Output and error are read asynchronously into no-op handlers, so the child's pipes keep
        // draining and never fill up.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var probe = new HttpClient { BaseAddress = BaseAddress };
        // Polls the admin-lock endpoint every 100 ms until it succeeds. A non-success status also
        // throws HttpRequestException. After 150 failed attempts the exception is no longer
        // caught, and the constructor throws.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                probe.GetAsync("api/v1/administration/admin-lock").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                break;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                Thread.Sleep(100);
            }
        }
    }

    public Uri BaseAddress { get; }

    public CyleRaApiClient CreateApiClient() => new(new HttpClient { BaseAddress = BaseAddress });

    /// <summary>The real window with its view model against this server, shown and initialized.</summary>
    public async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenWindowAsync()
    {
        var settings = new MacClientSettings(BaseAddress, BaseAddress, 1);
        var viewModel = new MainWindowViewModel(CreateApiClient(), settings);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // Waits for the initial load, meaning entries are listed and QWS legal access is known,
        // before handing the window to a test.
        await Ui.UntilAsync(() => viewModel.Entries.Count > 0 && viewModel.CanAccessQwsLegal);
        return (window, viewModel);
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits, so no server is left running after the test
        // class.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

public static class Ui
{
    /// <summary>Lets the dispatcher run until the condition holds, for at most ten seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition, Func<string>? state = null)
    {
        // The condition is checked before every pass, so a condition that already holds returns
        // without running any jobs. Each pass runs queued dispatcher jobs, then yields for 20 ms.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"The window did not reach the expected state in time. {state?.Invoke()}");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Raises the routed Click event directly instead of simulating pointer input.
    /// </summary>
    public static void Click(Avalonia.Controls.Button button) =>
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
}
