/*
 * Two immutable response records report an import's row total and per-kind counts for companies,
 * banks and field definitions through one shared counts type.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Preview adds the issue list, a truncation flag, validity flags and three fingerprint strings.
/// </summary>
public sealed record MetadataImportPreviewResponse(
    int RowCount,
    MetadataImportPreviewCounts Companies,
    MetadataImportPreviewCounts Banks,
    MetadataImportPreviewCounts FieldDefinitions,
    IReadOnlyList<MetadataImportPreviewIssue> Issues,
    bool IssuesTruncated,
    bool IsValid,
    bool HasProposedChanges,
    bool WritesPerformed,
    string ContentFingerprint,
    string ReferenceFingerprint,
    string PreviewFingerprint);

/// <summary>
/// Apply adds an operation id, a changed-entity total, a cursor and a replay flag.
/// </summary>
public sealed record MetadataImportApplyResponse(
    Guid OperationId,
    int RowCount,
    MetadataImportPreviewCounts Companies,
    MetadataImportPreviewCounts Banks,
    MetadataImportPreviewCounts FieldDefinitions,
    int ChangedEntityCount,
    long Cursor,
    bool IsReplay,
    bool WritesPerformed);
