/*
 * Immutable positional records that carry data for archiving a corporate diagram item, reading and
 * acting on an inbox of shared diagrams, and submitting an edit operation; they hold values only,
 * with no validation.
 */
using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

public sealed record ArchiveDrawioCorporateItemRequest(
    Guid OperationId,
    long ExpectedCatalogRevision,
    long ExpectedVersion);

public sealed record DrawioInboxItemDto(
    Guid Id,
    Guid DiagramId,
    string DiagramName,
    string SharedBy,
    DrawioDiagramRole Role,
    DateTimeOffset CreatedAtUtc,
    bool IsSeen,
    bool IsNotified,
    bool IsDismissed);

public sealed record DrawioInboxResponse(
    IReadOnlyList<DrawioInboxItemDto> Items);

/// <summary>
/// The same list-of-IDs shape serves as the inbox request here and the claim response below.
/// </summary>
public sealed record DrawioInboxIdsRequest(
    IReadOnlyList<Guid> Ids);

public sealed record DrawioInboxClaimResponse(
    IReadOnlyList<Guid> Ids);

/// <summary>
/// Patch and SnapshotXml are plain strings; nothing here checks their format.
/// </summary>
public sealed record SubmitDrawioOperationRequest(
    Guid OperationId,
    Guid SessionId,
    long ExpectedLeaseRevision,
    int ProtocolVersion,
    long BaseRevision,
    long ClientSequence,
    string Patch,
    string SnapshotXml);
