/*
 * Immutable records for creating a principal from its ids, type and display name, and for
 * archiving one by ExpectedVersion.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record CreatePrincipalRequest(
    Guid OperationId,
    Guid PrincipalId,
    string ObjectId,
    string PrincipalType,
    string DisplayName);

public sealed record ArchivePrincipalRequest(
    Guid OperationId,
    long ExpectedVersion);
