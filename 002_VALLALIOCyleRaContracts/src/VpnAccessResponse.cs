/*
 * Response stating whether VPN access is allowed, together with a permission revision number.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record VpnAccessResponse(bool Allowed, long PermissionRevision);
