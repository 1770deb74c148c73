/*
 * Filters recovery events from a service status so each ID is yielded once, remembering the 128
 * most recent IDs. It also maps reason and status strings to fixed resource keys.
 */
namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Emits each SYSTEM-owned recovery event exactly once in a bounded operator log.</summary>
public sealed class VpnRecoveryLog
{
    private readonly HashSet<Guid> _seen = new();
    /// <summary>
    /// The set answers lookups while the queue keeps insertion order for eviction.
    /// </summary>
    private readonly Queue<Guid> _order = new();

    /// <summary>
    /// Yields lazily, so the seen state changes only as the caller enumerates.
    /// </summary>
    public IEnumerable<VpnRecoveryEvent> Observe(VpnServiceStatus? status)
    {
        foreach (VpnRecoveryEvent recoveryEvent in status?.RecoveryEvents ?? [])
        {
            if (!_seen.Add(recoveryEvent.Id)) continue;
            _order.Enqueue(recoveryEvent.Id);
            while (_order.Count > 128) _seen.Remove(_order.Dequeue());
            yield return recoveryEvent;
        }
    }

    /// <summary>Resolve only well-known recovery keys; unknown Service markup is never trusted.</summary>
    public static string ReasonKey(string reason) => reason switch
    {
        "connectivity_probe_failed" => "VpnRecoveryReasonInternet",
        "tunnel_unavailable" => "VpnRecoveryReasonTunnel",
        _ => "VpnRecoveryReasonNetwork"
    };

    /// <summary>
    /// Unknown statuses fall back to the failed key.
    /// </summary>
    public static string StatusKey(string status) => status switch
    {
        "started" => "VpnRecoveryStarted",
        "completed" => "VpnRecoveryCompleted",
        "waitingForNetwork" => "VpnRecoveryWaitingNetwork",
        "waitingForAuthorization" => "VpnRecoveryWaitingAuthorization",
        "cancelled" => "VpnRecoveryCancelled",
        _ => "VpnRecoveryFailed"
    };
}
