/*
 * Remembers the last VPN profile the user selected in a JSON file under the local application data
 * folder; the file is read once at construction and an in-memory copy is kept.
 */
using System.IO;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

internal sealed class VpnProfilePreferenceService
{
    private readonly string _preferencePath;

    internal VpnProfilePreferenceService()
    {
        _preferencePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa",
            "vpn-preferences.json");
        LastSelectedProfileId = ClientVpnPreferenceStore.Load(_preferencePath).LastSelectedProfileId;
    }

    internal Guid? LastSelectedProfileId { get; private set; }

    /// <summary>
    /// Returns false for an empty id or a failed write, and leaves the remembered id unchanged in
    /// both cases. Saving the id that is already remembered returns true without touching the file.
    /// </summary>
    internal bool Save(Guid profileId)
    {
        if (profileId == Guid.Empty) return false;
        if (LastSelectedProfileId == profileId) return true;
        try
        {
            ClientVpnPreferenceStore.Save(_preferencePath, new ClientVpnPreferences(profileId));
            LastSelectedProfileId = profileId;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}
