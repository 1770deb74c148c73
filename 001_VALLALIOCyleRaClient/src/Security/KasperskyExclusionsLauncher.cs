/*
 * Finds Kaspersky's interface executable, first through installed-application lookups and then by
 * scanning the Kaspersky Lab folders under both Program Files roots. It starts the executable
 * through the shell and returns false when nothing is found or the start fails.
 */
using System.Diagnostics;
using System.IO;

namespace VALLALIO.CyleRa.Client.Security;

/// <summary>Opens the installed Kaspersky interface, where the user adds exclusions with Kaspersky's own confirmations.</summary>
public static class KasperskyExclusionsLauncher
{
    public static bool TryOpenInstalledInterface()
    {
        // The search order is avpui.exe, then avp.exe, then the x86 folder, then the 64-bit
        // folder.
        var path = SafeBrowserLauncher.InstalledApplicationPath("avpui.exe")
            ?? SafeBrowserLauncher.InstalledApplicationPath("avp.exe")
            ?? FindUnder(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
            ?? FindUnder(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        if (path is null) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // A null process from shell execution counts as failure.
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static string? FindUnder(string programFiles)
    {
        var root = Path.Combine(programFiles, "Kaspersky Lab");
        // An empty special-folder path or a missing Kaspersky Lab folder gives null; otherwise the
        // first subfolder holding avpui.exe wins.
        if (string.IsNullOrEmpty(programFiles) || !Directory.Exists(root)) return null;
        return Directory.EnumerateDirectories(root)
            .Select(folder => Path.Combine(folder, "avpui.exe"))
            .FirstOrDefault(File.Exists);
    }
}
