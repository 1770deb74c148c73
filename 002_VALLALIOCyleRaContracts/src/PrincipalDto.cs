/*
 * Principal record whose tenant and object ids are strings, with a version and an archive flag;
 * Email defaults to null.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record PrincipalDto(
    Guid Id,
    string TenantId,
    string ObjectId,
    string PrincipalType,
    string DisplayName,
    long Version,
    bool IsArchived,
    string? Email = null);
