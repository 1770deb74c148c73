using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace VALLALIO.CyleRa.Client.Notifications;

/// <summary>
/// Gives the process its shell identity: the AppUserModelID its taskbar button and toasts carry, and
/// the current user's vallalio-cylera:// handler, which starts this executable with the activation URI.
/// </summary>
public static class WindowsShellIdentity
{
    public const string AppUserModelId = "VALLALIO.CyleRa.Client";

    public static void Initialize()
    {
        _ = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        if (Environment.ProcessPath is not { } executable)
            return;
        try
        {
            using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vallalio-cylera");
            protocol.SetValue(string.Empty, "URL:VALLALIO CyleRa");
            protocol.SetValue("URL Protocol", string.Empty);
            using var command = protocol.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{executable}\" \"%1\"");
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Without the handler, activations still work from a running client.
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
