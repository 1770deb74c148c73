/*
 * Defines the client contract for querying, starting, renewing, preparing, reconciling and
 * stopping a VPN service, and the records that pass a device identifier, profile, source URL and
 * signed policy lease into those calls. The default interface methods build on GetStatusAsync, so
 * an implementation must provide that call at minimum.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnStartPolicyLease(
    string PayloadBase64Url,
    string KeyId,
    string Algorithm,
    string Signature);

public sealed record VpnStartAuthorization(
    string DeviceIdentifier,
    Guid ProfileId,
    string SourceUrl,
    VpnStartPolicyLease PolicyLease);

public sealed record VpnOpenVpnCredentialPolicy(
    string DeviceIdentifier,
    VpnStartPolicyLease PolicyLease);

public interface IVpnServiceClient
{
    Task<VpnServiceStatus> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Unless overridden, diagnostics are the plain status result with no extra detail.
    /// </summary>
    public Task<VpnServiceStatus> GetDiagnosticsAsync(CancellationToken cancellationToken)
    {
        return GetStatusAsync(cancellationToken);
    }

    Task<VpnServiceStatus> StartAsync(
        VpnStartAuthorization authorization,
        CancellationToken cancellationToken);

    public Task<VpnServiceStatus> RenewAuthorizationAsync(
        VpnStartAuthorization authorization,
        CancellationToken cancellationToken)
    {
        // Unless overridden, renewal returns a faulted task instead of throwing, so callers see
        // "invalid_command" only when they await it.
        return Task.FromException<VpnServiceStatus>(new VpnServiceClientException("invalid_command"));
    }

    /// <summary>
    /// Makes one status call and derives every field of the result from it.
    /// </summary>
    public async Task<VpnConnectionCheckResult> CheckConnectionAsync(CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(cancellationToken);
        // With Running false, this yields "not_ready", one failed "engine_process" step and the
        // code "engine_not_running". With Running true, it yields "ready" and a null code.
        return new VpnConnectionCheckResult(
            DateTimeOffset.UtcNow,
            status.Running,
            status.Running ? "ready" : "not_ready",
            status.Engine,
            status.ActiveProfileId,
            [
                new VpnConnectionCheckStep(
                    "engine_process",
                    status.Running,
                    true,
                    0,
                    status.Running ? "VPN engine is running." : "VPN engine is not running.")
            ],
            status.Running ? null : "engine_not_running");
    }

    Task<VpnServiceStatus> PrepareOpenVpnAsync(
        VpnStartAuthorization authorization,
        string username,
        string pin,
        CancellationToken cancellationToken);

    Task<VpnServiceStatus> ReconcileOpenVpnCredentialsAsync(
        VpnOpenVpnCredentialPolicy policy,
        CancellationToken cancellationToken);

    Task<VpnServiceStatus> StopAsync(CancellationToken cancellationToken);

    /// <summary>Drops the Service's policy snapshot before a new policy is trusted.</summary>
    Task ClearPolicySnapshotAsync(CancellationToken cancellationToken);
}
