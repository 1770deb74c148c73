/*
 * Immutable records for a versioned, per-field patch: the request carries an expected version and
 * field changes, and the responses report either the applied changes with versions or the
 * conflicting fields.
 */
namespace VALLALIO.CyleRa.Contracts;
public sealed record FieldChangeDto(Guid FieldId, string? Value);

/// <summary>
/// Record equality compares Changes by list reference, not element by element; KeepLocal is false
/// when omitted.
/// </summary>
public sealed record PatchAccessEntryRequest(
    Guid OperationId,
    long ExpectedVersion,
    IReadOnlyList<FieldChangeDto> Changes,
    bool KeepLocal = false
);

public sealed record AppliedFieldChangeDto(Guid FieldId, string? Value);

public sealed record PatchAccessEntryResponse(
    Guid EntryId,
    long PreviousVersion,
    long Version,
    bool IsReplay,
    IReadOnlyList<AppliedFieldChangeDto> Changes,
    long Cursor = 0
);

public sealed record ConflictingFieldDto(
    Guid FieldId,
    long ServerVersion,
    string? ServerValue,
    bool IsRedacted
);

public sealed record AccessEntryConflictResponse(
    Guid EntryId,
    long CurrentVersion,
    bool IsReplay,
    IReadOnlyList<ConflictingFieldDto> Conflicts
);
