/*
 * Immutable records for a sync response holding a list of change deltas, each with its own cursor
 * and version.
 */
using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

public sealed record SyncDeltaDto(
    long Cursor,
    string Kind,
    Guid EntityId,
    Guid? EntryId,
    Guid? CompanyId,
    Guid? BankId,
    long Version,
    bool IsArchived);

/// <summary>
/// PermissionRevision defaults to zero when omitted.
/// </summary>
public sealed record SyncChangesResponse(
    long Since,
    long NextCursor,
    long CurrentCursor,
    IReadOnlyList<SyncDeltaDto> Changes,
    bool HasMore,
    long PermissionRevision = 0);
