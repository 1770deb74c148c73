/*
 * Immutable positional records with value equality for creating, updating and archiving permission
 * grants; every request carries an OperationId, and only creation names the grant and principal
 * ids.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record CreatePermissionGrantRequest(
    Guid OperationId,
    Guid GrantId,
    Guid PrincipalId,
    string Module,
    string ScopeType,
    Guid? ScopeId,
    int Crud,
    int Extended,
    bool IsDeny);

/// <summary>
/// Identifies no grant itself, and pairs the new values with an ExpectedVersion.
/// </summary>
public sealed record UpdatePermissionGrantRequest(
    Guid OperationId,
    long ExpectedVersion,
    string Module,
    string ScopeType,
    Guid? ScopeId,
    int Crud,
    int Extended,
    bool IsDeny);

public sealed record ArchivePermissionGrantRequest(
    Guid OperationId,
    long ExpectedVersion);
