/*
 * Forwards each VPN enrollment grant request straight to the API client's grant-creation call,
 * passing the cancellation token through unchanged.
 */
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Vpn;

public sealed class CyleRaVpnGrantBrokerClient(CyleRaApiClient api) : IVpnGrantBrokerClient
{
    public Task<CreateVpnEnrollmentGrantResponse> IssueAsync(CreateVpnEnrollmentGrantRequest request, CancellationToken cancellationToken)
        => api.CreateVpnEnrollmentGrantAsync(request, cancellationToken);
}
