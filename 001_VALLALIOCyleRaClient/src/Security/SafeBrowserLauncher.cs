using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Security;

/// <summary>
/// Opens HTTPS links only, in the browser a matrix row names when that browser is installed;
/// the value is passed as one argument and never run as a command.
/// </summary>
public static class SafeBrowserLauncher
{
    private static readonly IReadOnlyDictionary<string, string> BrowserExecutables =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["internet_explorer"] = "iexplore.exe",
            ["edge"] = "msedge.exe",
            ["opera"] = "opera.exe",
            ["firefox"] = "firefox.exe",
            ["safari"] = "Safari.exe",
            ["chrome"] = "chrome.exe",
            ["chromium"] = "chromium.exe",
            ["gost"] = "chromium-gost.exe",
            ["yandex"] = "browser.exe",
            ["brave"] = "brave.exe",
            ["vivaldi"] = "vivaldi.exe"
        };

    /// <summary>Opens the link and returns its host.</summary>
    /// <exception cref="InvalidOperationException">The link is not HTTPS, or the named browser is unknown or missing.</exception>
    public static string Open(string url, string? browser)
    {
        if (!SafeHttpsLink.TryCreate(url, out var link))
            throw new InvalidOperationException("Only HTTPS links can be opened.");
        var startInfo = IsSystemDefault(browser)
            ? new ProcessStartInfo(link.Uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo(ResolveBrowser(browser!)) { UseShellExecute = false, ArgumentList = { link.Uri.AbsoluteUri } };
        try
        {
            using var process = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new InvalidOperationException("The browser could not be started.", exception);
        }

        return link.Hostname;
    }

    public static Task<string> OpenExternalAsync(string url, string? browser, IntPtr ownerWindow) =>
        Task.Run(() => Open(url, browser));

    /// <summary>
    /// From the matrix: a row that leaves the browser open ("any") asks before the system default
    /// opens the host; null means the user declined.
    /// </summary>
    public static async Task<string?> OpenFromMatrixAsync(string url, string? browser, IntPtr ownerWindow)
    {
        if (string.Equals(browser, "any", StringComparison.OrdinalIgnoreCase)
            && SafeHttpsLink.TryCreate(url, out var link))
        {
            var owner = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(window => new System.Windows.Interop.WindowInteropHelper(window).Handle == ownerWindow);
            var message = App.LocalizationService.Localization.Get("OpenHost", link.Hostname);
            var answer = owner is null
                ? MessageBox.Show(message, "CyleRa", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                : MessageBox.Show(owner, message, "CyleRa", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.OK) return null;
        }

        return await OpenExternalAsync(url, browser, ownerWindow);
    }

    private static bool IsSystemDefault(string? browser) =>
        string.IsNullOrWhiteSpace(browser)
        || string.Equals(browser, "default", StringComparison.OrdinalIgnoreCase)
        || string.Equals(browser, "any", StringComparison.OrdinalIgnoreCase);

    private static string ResolveBrowser(string browser)
    {
        if (!BrowserExecutables.TryGetValue(browser.Trim(), out var executable))
            throw new InvalidOperationException("The browser is not on the allowlist.");
        return InstalledApplicationPath(executable)
            ?? throw new InvalidOperationException("The browser is not installed.");
    }

    /// <summary>The registered path of an installed program (App Paths), if it exists on disk.</summary>
    internal static string? InstalledApplicationPath(string executable)
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{executable}");
            if (key?.GetValue(null) is string path && System.IO.File.Exists(path.Trim('"')))
                return path.Trim('"');
        }

        return null;
    }
}
