/*
 * Enrolls this device with the VPN control plane. It loads or creates the local device identity,
 * collects host details, and asks the grant broker for an enrollment grant tied to the identity's
 * public key. It then checks that the grant is well formed and short-lived, and hands it to the
 * control plane client with the same identity. The identity is disposed once enrollment finishes
 * or fails.
 */
using System.Net;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed class VpnEnrollmentCoordinator
{
    private readonly IVpnDeviceIdentityStore _identities;
    private readonly IVpnDeviceInfoProvider _deviceInfo;
    private readonly IVpnGrantBrokerClient _broker;
    private readonly IVpnControlPlaneEnrollmentClient _controlPlane;

    public VpnEnrollmentCoordinator(
        IVpnDeviceIdentityStore identities,
        IVpnDeviceInfoProvider deviceInfo,
        IVpnGrantBrokerClient broker,
        IVpnControlPlaneEnrollmentClient controlPlane)
    {
        _identities = identities;
        _deviceInfo = deviceInfo;
        _broker = broker;
        _controlPlane = controlPlane;
    }

    public async Task<VpnControlPlaneEnrollmentResponse> EnrollAsync(CancellationToken cancellationToken)
    {
        VpnDeviceIdentity identity = await _identities.LoadOrCreateAsync(cancellationToken).ConfigureAwait(false);
        using VpnDeviceIdentity deviceIdentity = identity;
        VpnDeviceInfo device = _deviceInfo.Get();
        // Each call sends a newly generated Guid, so a repeated enrollment never reuses the
        // previous request's value.
        CreateVpnEnrollmentGrantResponse grant = await _broker.IssueAsync(
            new CreateVpnEnrollmentGrantRequest(
                Guid.NewGuid(),
                deviceIdentity.InstallationId,
                deviceIdentity.DeviceIdentifier,
                device.Hostname,
                device.OsName,
                device.OsVersion,
                device.ClientVersion,
                "ecdsa-p256-sha256",
                deviceIdentity.PublicKeySpkiBase64),
            cancellationToken).ConfigureAwait(false);

        // The grant must be 32 to 4096 characters long and must expire in the future, no more than
        // 5 minutes from now. For example, a grant that expires in 10 minutes is rejected.
        if (string.IsNullOrWhiteSpace(grant.Grant)
            || grant.Grant.Length is < 32 or > 4096
            || grant.ExpiresAt <= DateTimeOffset.UtcNow
            || grant.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            // An unusable grant is reported as BadGateway, so callers handle it like other
            // upstream errors.
            throw new VpnControlPlaneClientException(HttpStatusCode.BadGateway, "CyleRa returned an invalid VPN enrollment grant.");
        }

        return await _controlPlane.EnrollAsync(grant.Grant, deviceIdentity, device, cancellationToken).ConfigureAwait(false);
    }
}
