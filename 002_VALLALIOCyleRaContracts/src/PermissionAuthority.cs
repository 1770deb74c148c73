/*
 * Immutable records for permission grants and groups, each with a page wrapper holding items,
 * offset, limit and a more-items flag.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record PermissionGrantDto(
    Guid Id,
    Guid PrincipalId,
    string Module,
    string ScopeType,
    Guid? ScopeId,
    int Crud,
    int Extended,
    bool IsDeny,
    long Version,
    bool IsArchived);

public sealed record PagedPermissionGrantsResponse(
    IReadOnlyList<PermissionGrantDto> Items,
    int Offset,
    int Limit,
    bool HasMore);

public sealed record PermissionGroupDto(
    Guid Id,
    string Kind,
    string Name,
    string RuleKind,
    IReadOnlyList<Guid> MemberIds,
    long Version,
    bool IsArchived)
{
    /// <summary>
    /// Read from MemberIds on each access, so it cannot drift from the list and takes no part in
    /// the record's positional constructor.
    /// </summary>
    public int MemberCount => MemberIds.Count;
}

public sealed record PagedPermissionGroupsResponse(
    IReadOnlyList<PermissionGroupDto> Items,
    int Offset,
    int Limit,
    bool HasMore);
