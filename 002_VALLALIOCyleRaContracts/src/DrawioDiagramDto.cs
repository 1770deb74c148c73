/*
 * Immutable records for draw.io diagrams: a summary without the XML, a full diagram with nullable
 * XML, and a page of summaries.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// OwnerDisplayName defaults to null, so callers may leave it out; as an optional parameter it must
/// stay last.
/// </summary>
public sealed record DrawioDiagramSummaryDto(
    Guid Id,
    string? Name,
    string CreatedByObjectId,
    string CreatedByDisplayName,
    string UpdatedByObjectId,
    string UpdatedByDisplayName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    long CurrentVersion,
    bool Archived,
    DrawioDiagramRole AccessRole,
    string? OwnerDisplayName = null);

public sealed record DrawioDiagramDto(
    Guid Id,
    string? Name,
    string? Xml,
    string CreatedByObjectId,
    string CreatedByDisplayName,
    string UpdatedByObjectId,
    string UpdatedByDisplayName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    long CurrentVersion,
    bool Archived,
    DrawioDiagramRole AccessRole,
    bool IsReplay = false);

/// <summary>
/// HasMore is stored as given and is not worked out from Items, Offset or Limit.
/// </summary>
public sealed record DrawioDiagramListResponse(
    IReadOnlyList<DrawioDiagramSummaryDto> Items,
    int Offset,
    int Limit,
    bool HasMore);
