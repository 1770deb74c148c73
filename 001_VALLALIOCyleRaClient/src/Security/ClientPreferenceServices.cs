/*
 * Two services read their settings from JSON in local application data when constructed and
 * replace Settings in memory only after a successful save. LocalPreferenceFile turns read failures
 * into null and write failures into false, so a missing or corrupt file falls back to defaults and
 * a failed save keeps the old settings.
 */
using System.IO;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Security;

/// <summary>The clipboard auto-clear preference, kept beside the other local preferences.</summary>
public sealed class ClientSecurityPreferenceService
{
    private readonly string _preferencePath = LocalPreferenceFile.PathFor("security-preferences.json");

    public ClientSecurityPreferenceService(int clipboardClearSeconds)
    {
        // A readable stored file wins over the constructor argument, and a stored file with
        // auto-clear disabled yields 0 seconds, meaning never. The argument applies only when no
        // file loads.
        Settings = LocalPreferenceFile.Load<ClientSecuritySettings>(_preferencePath) is { } stored
            ? ClientSecuritySettings.FromSeconds(stored.IsClipboardAutoClearEnabled ? stored.ClipboardClearSeconds : 0)
            : ClientSecuritySettings.FromSeconds(clipboardClearSeconds);
    }

    public ClientSecuritySettings Settings { get; private set; }

    /// <summary>Saves the auto-clear delay in seconds; 0 means never.</summary>
    public bool Save(int clipboardClearSeconds)
    {
        var settings = ClientSecuritySettings.FromSeconds(clipboardClearSeconds);
        // When the save fails, Settings keeps its old value and the caller gets false.
        if (!LocalPreferenceFile.Save(_preferencePath, settings)) return false;
        Settings = settings;
        return true;
    }
}

/// <summary>Window size, column widths and the edit-in-cell switch of the matrix.</summary>
public sealed class ClientLayoutPreferenceService
{
    private readonly string _preferencePath = LocalPreferenceFile.PathFor("layout-preferences.json");

    public ClientLayoutPreferenceService()
    {
        // A missing or unreadable file gives default settings, normalized the same way as saved
        // ones.
        Settings = (LocalPreferenceFile.Load<ClientLayoutSettings>(_preferencePath) ?? new ClientLayoutSettings()).Normalize();
    }

    public ClientLayoutSettings Settings { get; private set; }

    public bool Save(
        double fieldColumnWidth,
        IReadOnlyDictionary<Guid, double> bankColumnWidths,
        double windowWidth,
        double windowHeight,
        bool isWindowMaximized,
        bool? editInCellEnabled = null)
    {
        // A null editInCellEnabled keeps the current switch. Stored widths come first and new
        // widths are keyed by their "D" Guid string, so GroupBy with Last lets new values win. For
        // example, stored {A:120} and new {A:150, B:90} give {A:150, B:90}; banks not passed keep
        // their stored widths.
        var settings = new ClientLayoutSettings(
            windowWidth,
            windowHeight,
            isWindowMaximized,
            fieldColumnWidth,
            editInCellEnabled ?? Settings.EditInCellEnabled,
            Settings.BankColumnWidths
                .Concat(bankColumnWidths.Select(pair => KeyValuePair.Create(pair.Key.ToString("D"), pair.Value)))
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value)).Normalize();
        if (!LocalPreferenceFile.Save(_preferencePath, settings)) return false;
        Settings = settings;
        return true;
    }
}

internal static class LocalPreferenceFile
{
    internal static string PathFor(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VALLALIO.CyleRa",
        fileName);

    /// <summary>
    /// A missing file raises FileNotFoundException, an IOException, so it returns null like
    /// malformed JSON does.
    /// </summary>
    internal static T? Load<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    internal static bool Save<T>(string path, T value)
    {
        try
        {
            // The folder is created on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
