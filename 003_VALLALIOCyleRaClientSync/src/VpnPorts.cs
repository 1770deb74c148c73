/*
 * Declares the interfaces the VPN code depends on for caching policy, storing the Device key,
 * describing the machine, getting a broker grant, calling the control plane and checking profile
 * contents. It also declares two records exchanged with the control plane.
 */
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public interface IVpnPolicyCache
{
    Task<VpnPolicySnapshot?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(VpnPolicySnapshot snapshot, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

public interface IVpnDeviceIdentityStore
{
    /// <summary>
    /// Returns the Device identity, which is IDisposable because it owns its ECDsa key.
    /// </summary>
    Task<VpnDeviceIdentity> LoadOrCreateAsync(CancellationToken cancellationToken);
}

public interface IVpnDeviceInfoProvider
{
    VpnDeviceInfo Get();
}

public interface IVpnGrantBrokerClient
{
    Task<CreateVpnEnrollmentGrantResponse> IssueAsync(CreateVpnEnrollmentGrantRequest request, CancellationToken cancellationToken);
}

public interface IVpnControlPlaneEnrollmentClient
{
    Task<VpnControlPlaneEnrollmentResponse> EnrollAsync(string grant, VpnDeviceIdentity identity, VpnDeviceInfo device, CancellationToken cancellationToken);
}

public interface IVpnControlPlanePolicyClient
{
    Task<VpnControlPlaneSyncResponse> SyncAsync(VpnDeviceIdentity identity, CancellationToken cancellationToken);
    Task<VpnControlPlaneProfile> GetProfileAsync(Guid profileId, VpnDeviceIdentity identity, CancellationToken cancellationToken);
}

public interface IVpnProfileContentValidator
{
    Task ValidateAsync(VpnPublishedProfile profile, CancellationToken cancellationToken);
}

/// <summary>
/// Machine description sent next to the grant in the body of the enrollment request.
/// </summary>
public sealed record VpnDeviceInfo(
    string Hostname,
    string OsName,
    string OsVersion,
    string Architecture,
    string ClientVersion,
    string UserName,
    IReadOnlyList<string> NetworkAdapters,
    IReadOnlyList<string> Ipv4Addresses);

/// <summary>
/// Enrollment answer holding the Device identifier and a status string.
/// </summary>
public sealed record VpnControlPlaneEnrollmentResponse(
    string DeviceIdentifier,
    string Status);
