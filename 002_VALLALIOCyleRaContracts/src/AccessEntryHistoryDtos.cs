/*
 * Immutable records carrying an access entry's version history: pages of versions with per-field
 * metadata, and per-field value differences between two versions.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record HistoryFieldMetadataDto(
    Guid FieldId,
    string DisplayNameRu,
    string DisplayNameEn,
    bool IsSensitive,
    bool IsArchived);

public sealed record HistoryVersionDto(
    Guid ChangeSetId,
    long PreviousVersion,
    long Version,
    string Kind,
    long? SourceVersion,
    string ActorDisplayName,
    DateTimeOffset TimestampUtc,
    IReadOnlyList<HistoryFieldMetadataDto> Fields,
    bool ValuesRedacted);

/// <summary>
/// Offset, Limit and HasMore describe which slice of Versions this response holds and whether more
/// follow.
/// </summary>
public sealed record AccessEntryHistoryResponse(
    Guid EntryId,
    IReadOnlyList<HistoryVersionDto> Versions,
    int Offset,
    int Limit,
    bool HasMore);

/// <summary>
/// FromValue and ToValue are nullable, so either side of a field's change may be absent.
/// </summary>
public sealed record HistoryDiffFieldDto(
    Guid FieldId,
    string DisplayNameRu,
    string DisplayNameEn,
    bool IsSensitive,
    bool IsArchived,
    string? FromValue,
    string? ToValue);

public sealed record AccessEntryHistoryDiffResponse(
    Guid EntryId,
    long FromVersion,
    long ToVersion,
    IReadOnlyList<HistoryDiffFieldDto> Fields);
