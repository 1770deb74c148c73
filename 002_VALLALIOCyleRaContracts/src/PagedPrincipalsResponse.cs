/*
 * Immutable page of principals with its offset, limit and a more-items flag.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record PagedPrincipalsResponse(
    IReadOnlyList<PrincipalDto> Items,
    int Offset,
    int Limit,
    bool HasMore);
