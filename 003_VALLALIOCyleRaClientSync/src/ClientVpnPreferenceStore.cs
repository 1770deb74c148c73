/*
 * Persists the last selected VPN profile id as web-style JSON. Load treats a missing, oversized,
 * unreadable or malformed file as no selection, and also a JSON null or an empty Guid. Save writes
 * through a temporary file and then replaces the target.
 */
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed record ClientVpnPreferences(Guid? LastSelectedProfileId = null);

/// <summary>Keeps the last chosen VPN profile in a small JSON file; a missing or damaged file reads as no choice.</summary>
public static class ClientVpnPreferenceStore
{
    internal const int MaximumFileBytes = 4096;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ClientVpnPreferences Load(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // The length is checked before reading, so a file over 4096 bytes is never loaded.
            if (!file.Exists || file.Length > MaximumFileBytes) return new ClientVpnPreferences();
            ClientVpnPreferences? preferences = JsonSerializer.Deserialize<ClientVpnPreferences>(File.ReadAllBytes(path), JsonOptions);
            return preferences is null || preferences.LastSelectedProfileId == Guid.Empty ? new ClientVpnPreferences() : preferences;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ClientVpnPreferences();
        }
    }

    public static void Save(string path, ClientVpnPreferences preferences)
    {
        // GetFullPath comes first so that a bare file name resolves to the current directory
        // instead of an empty directory name, which CreateDirectory would reject.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(preferences, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
