/*
 * Looks on Windows for a separately installed OpenVPN client and returns a display name for the
 * first one found; it returns null when none is found or when not on Windows. The checks run in a
 * fixed order: known executable paths under Program Files, then uninstall entries in the machine
 * and user hives across the 64-bit and 32-bit registry views, then a fixed set of service keys.
 * Access errors on a registry location are swallowed, so one unreadable location does not stop the
 * remaining checks.
 */
using System.IO;
using Microsoft.Win32;

namespace VALLALIO.CyleRa.Client.Vpn;

internal static class VpnInstalledClientConflictDetector
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    internal static string? Detect()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var knownExecutables = new[]
        {
            (Path.Combine(programFiles, "OpenVPN Connect", "OpenVPNConnect.exe"), "OpenVPN Connect"),
            (Path.Combine(programFiles, "OpenVPN", "bin", "openvpn-gui.exe"), "OpenVPN GUI"),
            (Path.Combine(programFilesX86, "OpenVPN Connect", "OpenVPNConnect.exe"), "OpenVPN Connect")
        };
        foreach (var (path, name) in knownExecutables)
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return name;

        // Four hive and view combinations are probed, and the first uninstall DisplayName that
        // matches is returned trimmed.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallKey, writable: false);
                foreach (var name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var item = uninstall?.OpenSubKey(name, writable: false);
                    if (item?.GetValue("DisplayName") is string display && IsOpenVpnProductName(display))
                        return display.Trim();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }

        foreach (var (serviceName, displayName) in new[] {
            ("agent_ovpnconnect", "OpenVPN Connect service"),
            ("OpenVPNServiceLegacy", "OpenVPN GUI service"),
            ("OpenVPNService", "OpenVPN service")
        })
        {
            try
            {
                // Only the presence of the service key is checked; the service's state is not
                // read.
                using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, writable: false);
                if (service is not null) return displayName;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return null;
    }

    /// <summary>
    /// Matches any non-blank name that contains OpenVPN in any letter case. Names that contain
    /// VALLALIO CyleRa are rejected, so the product's own entries are never reported as a conflict.
    /// </summary>
    internal static bool IsOpenVpnProductName(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase) &&
        !value.Contains("VALLALIO CyleRa", StringComparison.OrdinalIgnoreCase);
}
