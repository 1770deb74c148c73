using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// One committed Drawio operation that can be sent to clients as part of a
/// catch-up response.
/// </summary>
/// <param name="OperationId">Stable identifier for optimistic deduplication.</param>
/// <param name="SessionId">
/// Client-provided collaboration session id correlated with this mutation.
/// </param>
/// <param name="Revision">Monotonic revision assigned by the backend.</param>
/// <param name="ClientSequence">
/// Per-session counter used by clients to detect catch-up gaps.
/// </param>
/// <param name="ProtocolVersion">
/// Payload version for the operation body.
/// </param>
/// <param name="Patch">Serialized operation body.</param>
/// <param name="CreatedAtUtc">Creation timestamp for the persisted operation row.</param>
public sealed record DrawioOperationDto(
    Guid OperationId,
    Guid SessionId,
    long Revision,
    long ClientSequence,
    int ProtocolVersion,
    string Patch,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Confirms a committed mutation and tells the client the server-assigned
/// ordering position.
/// </summary>
/// <param name="DiagramId">Diagram the operation belongs to.</param>
/// <param name="SessionId">Authoritative realtime session identifier.</param>
/// <param name="OperationId">Client-supplied operation identifier.</param>
/// <param name="Revision">Server-assigned revision.</param>
/// <param name="ClientSequence">Echo of the client's per-session counter.</param>
/// <param name="CreatedAtUtc">Timestamp when the revision was created.</param>
/// <param name="IsReplay">
/// True when the operation was already known and the response represents a
/// retry-safe replay rather than a new mutation.
/// </param>
public sealed record DrawioOperationResponse(
    Guid DiagramId,
    Guid SessionId,
    Guid OperationId,
    long Revision,
    long ClientSequence,
    DateTimeOffset CreatedAtUtc,
    bool IsReplay = false);

/// <summary>
/// Catch-up payload containing either individual forward patches or a safe
/// whole-document snapshot when the client fell behind retention windows.
/// </summary>
/// <param name="DiagramId">Diagram being synchronized.</param>
/// <param name="RequestedAfterRevision">Revision requested by the client.</param>
/// <param name="LatestRevision">Current server frontier at response creation.</param>
/// <param name="RetentionFloorRevision">
/// Oldest revision still present in archived operation history.
/// </param>
/// <param name="SnapshotXml">
/// Full XML fallback used when the client revision is too old to replay from
/// retained operations.
/// </param>
/// <param name="SnapshotRevision">
/// Revision associated with <paramref name="SnapshotXml"/> when present.
/// </param>
/// <param name="HasMore">True when more operations remain beyond this page.</param>
/// <param name="Operations">
/// Forward patch history ordered oldest to newest.
/// </param>
public sealed record DrawioOperationCatchUpResponse(
    Guid DiagramId,
    long RequestedAfterRevision,
    long LatestRevision,
    long RetentionFloorRevision,
    string? SnapshotXml,
    long? SnapshotRevision,
    bool HasMore,
    IReadOnlyList<DrawioOperationDto> Operations);

/// <summary>
/// SignalR notification that the diagram has advanced to a newer server
/// revision and that clients should invoke catch-up.
/// </summary>
/// <param name="DiagramId">Diagram with new persisted operations.</param>
/// <param name="LatestRevision">Newest revision committed on the server.</param>
public sealed record DrawioOperationsChangedNotification(
    Guid DiagramId,
    long LatestRevision);

/// <summary>
/// Requests the backend's authoritative realtime session for an editor
/// session.
/// </summary>
/// <param name="OperationId">
/// Operation id tied to the editor session.
/// </param>
/// <param name="SessionId">
/// Realtime session id.
/// </param>
public sealed record OpenDrawioRealtimeSessionRequest(
    Guid OperationId,
    Guid SessionId);
