/*
 * Response record for a realtime subscription, giving session id, lease and presence revisions and
 * a UTC expiry.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record DrawioRealtimeSubscriptionResponse(
    Guid DiagramId,
    Guid SessionId,
    long LeaseRevision,
    long PresenceRevision,
    DateTimeOffset ExpiresAtUtc);
