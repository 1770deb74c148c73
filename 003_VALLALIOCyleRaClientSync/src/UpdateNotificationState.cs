using System.IO;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The reminder of an available update, and whether the user has read it.</summary>
public sealed record UpdateNotificationState(string Version, int Build, bool IsRead)
{
    /// <summary>The reminder after a check: none when up to date, kept when the same update is seen again.</summary>
    public static UpdateNotificationState? Observe(UpdateNotificationState? current, ManualUpdateDecision decision)
    {
        if (decision.Availability != ManualUpdateAvailability.UpdateAvailable)
        {
            return null;
        }

        var version = decision.RemoteVersion.ToString(3);
        return current is not null && current.Version == version && current.Build == decision.RemoteBuild
            ? current
            : new UpdateNotificationState(version, decision.RemoteBuild, false);
    }

    public bool IsNewerThan(Version installedVersion, int installedBuild) =>
        System.Version.TryParse(Version, out var version)
        && (version.CompareTo(installedVersion) > 0 || (version.CompareTo(installedVersion) == 0 && Build > installedBuild));

    /// <summary>The stored reminder, unless it is missing, unreadable or already installed.</summary>
    public static UpdateNotificationState? Load(string path, Version installedVersion, int installedBuild)
    {
        try
        {
            var state = JsonSerializer.Deserialize<UpdateNotificationState>(File.ReadAllText(path));
            return state is not null && state.IsNewerThan(installedVersion, installedBuild) ? state : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    public static void Save(string path, UpdateNotificationState? state)
    {
        if (state is null)
        {
            File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }
}
