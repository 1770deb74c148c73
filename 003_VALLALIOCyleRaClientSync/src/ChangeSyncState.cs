namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>State of the live change-notification connection.</summary>
public enum ChangeSyncState
{
    Disconnected,
    Connected,
    Reconnecting
}
