/*
 * Immutable records describing one page of a diagram's version history: Offset, Limit and HasMore
 * frame the slice held in Versions.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record DrawioDiagramHistoryVersionDto(
    long Version,
    string Action,
    string? AuthorObjectId,
    string? AuthorDisplayName,
    DateTimeOffset CreatedAtUtc,
    int XmlSizeBytes,
    string XmlSha256);

public sealed record DrawioDiagramHistoryResponse(
    Guid DiagramId,
    IReadOnlyList<DrawioDiagramHistoryVersionDto> Versions,
    int Offset,
    int Limit,
    bool HasMore);
