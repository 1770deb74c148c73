namespace VALLALIO.CyleRa.Contracts;

/// <summary>Immutable result returned by governed schema mutation commands.</summary>
public sealed record SchemaMutationResponse(
    string EntityType,
    Guid EntityId,
    long Version,
    bool IsArchived,
    bool IsReplay);

/// <summary>Immutable audit event for administrative display.</summary>
public sealed record AuditEventDto(
    long Id,
    string ActorObjectId,
    string ActorDisplayName,
    string TargetType,
    Guid TargetId,
    string Action,
    Guid OperationId,
    string CorrelationId,
    DateTimeOffset TimestampUtc,
    string? TargetName = null,
    string? Details = null);

/// <summary>Bounded governed audit-event page with no opaque next-page token.</summary>
public sealed record PagedAuditEventsResponse(
    IReadOnlyList<AuditEventDto> Items,
    int Offset,
    int Limit,
    bool HasMore);
