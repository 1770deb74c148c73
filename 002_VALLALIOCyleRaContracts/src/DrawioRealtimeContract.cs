/*
 * Timing and capacity constants for Draw.io realtime sessions, their leases, cleanup and
 * participants.
 */
namespace VALLALIO.CyleRa.Contracts;

public static class DrawioRealtimeContract
{
    public const int HeartbeatIntervalSeconds = 15;
    /// <summary>
    /// 45 seconds spans three of the 15-second heartbeat intervals.
    /// </summary>
    public const int LeaseDurationSeconds = 45;
    public const int CleanupIntervalSeconds = 15;
    public const int ClosedSessionRetentionHours = 24;
    public const int MaxParticipants = 200;
    public const int MaxSessionsPerPrincipal = 8;
}
