/*
 * Says whether a manual update exists and which installer kind applies.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public enum ManualUpdateAvailability
{
    UpToDate,
    UpdateAvailable
}

public enum ManualUpdateArtifact
{
    WindowsSetup,
    MacDmg
}
