/*
 * Response record returning the grant string, its expiry time, the VPN user id and a binding
 * version.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record CreateVpnEnrollmentGrantResponse(
    string Grant,
    DateTimeOffset ExpiresAt,
    Guid VpnUserId,
    long BindingVersion);
