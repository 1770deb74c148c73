/*
 * Add result with a nullable PrincipalDto, a long permission revision and an outcome string.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record AddEntraPrincipalResponse(
    PrincipalDto? Principal,
    long PermissionRevision,
    string Outcome);
