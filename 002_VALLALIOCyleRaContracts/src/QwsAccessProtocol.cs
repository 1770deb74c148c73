namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Bounded page of per-user rule state.
/// </summary>
public sealed record PagedQwsUserPermissionsResponse(
    IReadOnlyList<QwsUserPermissionDto> Items,
    int Offset,
    int Limit,
    bool HasMore,
    long PermissionRevision);

/// <summary>
/// Request to create or update one rule for one user.
/// <para>
/// <c>ExpectedVersion</c> is an optimistic-concurrency guard. Use null for
/// the initial create operation; use the entry version returned by the
/// previous mutation for subsequent changes.
/// </para>
/// </summary>
public sealed record SetQwsPermissionRequest(
    Guid OperationId,
    long? ExpectedVersion,
    bool Allowed);

/// <summary>Result of a create or update mutation.</summary>
public sealed record QwsPermissionMutationResponse(
    QwsPermissionStateDto Entry,
    long PermissionRevision,
    bool IsReplay);

/// <summary>
/// Request for a fresh bootstrap handshake.
/// </summary>
public sealed record CreateQwsBootstrapRequest(
    string ContractVersion,
    string ClientNonce);

/// <summary>
/// Launch material returned for a bootstrap request.
/// </summary>
public sealed record CreateQwsBootstrapResponse(
    string ContractVersion,
    Guid NativeSessionId,
    string Entry,
    string Role,
    string LaunchUri,
    string BootstrapCode,
    DateTimeOffset ExpiresAtUtc,
    long PermissionRevision);

/// <summary>
/// Request to authorize a session with the given authorization handle.
/// </summary>
public sealed record QwsAuthorizeRequest(
    string ContractVersion,
    string AuthorizationHandle);
