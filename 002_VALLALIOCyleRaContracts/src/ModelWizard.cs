using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

// ── Write requests ───────────────────────────────────------------------------

/// <summary>Create a new permission group.</summary>
public sealed record CreatePermissionGroupRequest(
    Guid             OperationId,
    Guid             GroupId,
    string           Kind,
    string           Name,
    IReadOnlyList<Guid> MemberIds
);

/// <summary>Update name and membership of an existing permission group.</summary>
public sealed record UpdatePermissionGroupRequest(
    Guid             OperationId,
    long             ExpectedVersion,
    string           Name,
    IReadOnlyList<Guid> MemberIds
);

/// <summary>Archive a permission group.</summary>
public sealed record ArchivePermissionGroupRequest(
    Guid  OperationId,
    long  ExpectedVersion
);

/// <summary>Restore an archived permission group.</summary>
public sealed record RestorePermissionGroupRequest(
    Guid  OperationId,
    long  ExpectedVersion
);
