/*
 * Immutable records carrying diagram analysis results, share listings and principals eligible for
 * sharing; they hold data only and compare by value, as records do.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Points to one diagram element through its page id and element id together.
/// </summary>
public sealed record DrawioAnalysisElementReferenceDto(
    string PageId,
    string ElementId);

public sealed record DrawioAnalysisFindingDto(
    string Code,
    string Severity,
    string Message,
    IReadOnlyList<DrawioAnalysisElementReferenceDto> Elements);

public sealed record DrawioAnalysisResponse(
    Guid DiagramId,
    long Version,
    string AnalysisType,
    string XmlSha256,
    DateTimeOffset GeneratedAtUtc,
    string Summary,
    IReadOnlyDictionary<string, long> Metrics,
    IReadOnlyList<DrawioAnalysisFindingDto> Findings);

public sealed record DrawioShareDto(
    Guid PrincipalId,
    string ObjectId,
    string DisplayName,
    DrawioDiagramRole Role,
    long Version);

/// <summary>
/// IsReplay is optional and is false whenever a caller leaves it out.
/// </summary>
public sealed record DrawioShareListResponse(
    Guid DiagramId,
    long AccessRevision,
    IReadOnlyList<DrawioShareDto> Items,
    bool IsReplay = false);

public sealed record DrawioEligiblePrincipalDto(
    Guid PrincipalId,
    string ObjectId,
    string DisplayName);
