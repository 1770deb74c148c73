/*
 * Immutable record contracts for diagram sharing: a list of eligible principals, requests to
 * grant, update and revoke a share or transfer ownership, and a block profile description.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// ManagedByAdministrator is reported once for the whole diagram, not per item.
/// </summary>
public sealed record DrawioEligiblePrincipalListResponse(
    Guid DiagramId,
    bool ManagedByAdministrator,
    IReadOnlyList<DrawioEligiblePrincipalDto> Items);

/// <summary>
/// Each request carries an OperationId and ExpectedAccessRevision; update and revoke name no
/// principal.
/// </summary>
public sealed record GrantDrawioShareRequest(
    Guid OperationId,
    long ExpectedAccessRevision,
    Guid PrincipalId,
    DrawioDiagramRole Role);

public sealed record UpdateDrawioShareRequest(
    Guid OperationId,
    long ExpectedAccessRevision,
    DrawioDiagramRole Role);

public sealed record RevokeDrawioShareRequest(
    Guid OperationId,
    long ExpectedAccessRevision);

public sealed record TransferDrawioOwnershipRequest(
    Guid OperationId,
    long ExpectedAccessRevision,
    Guid NewOwnerPrincipalId);

public sealed record DrawioBlockProfileDto(
    Guid Id,
    Guid PaletteId,
    string Key,
    string NameRu,
    string NameEn,
    string Style,
    long Version,
    bool Archived,
    DateTimeOffset UpdatedAtUtc);
