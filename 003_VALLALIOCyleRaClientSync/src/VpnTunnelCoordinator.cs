/*
 * Keeps the last tunnel snapshot and updates it after each call to the local VPN Service. Connect
 * and disconnect first publish an in-progress state, then map the answer with FromStatus, or with
 * FromError when the service refuses. Publish stores every snapshot but raises StateChanged only
 * when the state or recovery state changes. SwitchProfileAsync chains a disconnect and a connect
 * using start authorizations from Policy, and tries to restore the previous profile on failure.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnTunnelSnapshot(
    VpnTunnelState State,
    VpnServiceStatus? ServiceStatus = null,
    string? ErrorCode = null);

/// <summary>Drives the local VPN Service's tunnel and turns each service answer into the tunnel state the UI shows.</summary>
public sealed class VpnTunnelCoordinator(IVpnServiceClient service)
{
    public event EventHandler<VpnTunnelSnapshot>? StateChanged;

    /// <summary>
    /// Starts as Disconnected with no service status until the first refresh or command.
    /// </summary>
    public VpnTunnelSnapshot Current { get; private set; } = new(VpnTunnelState.Disconnected);

    /// <summary>The signed policy that profile switches draw their start authorizations from.</summary>
    public VpnPolicySnapshot? Policy { get; set; }

    public static bool IsRecovering(string? recoveryState) =>
        recoveryState is "recovering" or "waitingForNetwork" or "waitingForAuthorization";

    public async Task<VpnTunnelSnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            return Publish(FromStatus(await service.GetStatusAsync(cancellationToken), null));
        }
        catch (VpnServiceClientException exception)
        {
            return Publish(FromError(exception.ErrorCode));
        }
    }

    public async Task<VpnTunnelSnapshot> ConnectAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken)
    {
        // Published before the call so listeners see Connecting; the previous service status is
        // carried over.
        Publish(new VpnTunnelSnapshot(VpnTunnelState.Connecting, Current.ServiceStatus));
        try
        {
            // A start that leaves the service neither running nor recovering, with no LastError,
            // becomes Failed with connection_not_ready rather than Disconnected.
            return Publish(FromStatus(await service.StartAsync(authorization, cancellationToken), "connection_not_ready"));
        }
        catch (VpnServiceClientException exception)
        {
            return Publish(FromError(exception.ErrorCode));
        }
    }

    public async Task<VpnTunnelSnapshot> DisconnectAsync(CancellationToken cancellationToken)
    {
        Publish(new VpnTunnelSnapshot(VpnTunnelState.Disconnecting, Current.ServiceStatus));
        try
        {
            VpnServiceStatus status = await service.StopAsync(cancellationToken);
            return Publish(status.Running
                ? new VpnTunnelSnapshot(VpnTunnelState.Failed, status, "service_still_running")
                : new VpnTunnelSnapshot(VpnTunnelState.Disconnected, status));
        }
        catch (VpnServiceClientException exception)
        {
            return Publish(FromError(exception.ErrorCode));
        }
    }

    /// <summary>Stops the active profile and starts another; when that fails the previous profile is started again and the failure is thrown.</summary>
    public async Task<VpnTunnelSnapshot> SwitchProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        VpnPolicySnapshot policy = Policy ?? throw new VpnServiceClientException("profile_not_authorized");
        // Read before disconnecting, because DisconnectAsync replaces Current.
        Guid? previousProfileId = Current.ServiceStatus?.ActiveProfileId;
        VpnStartAuthorization authorization;
        // A profile id the policy refuses fails here, before the running tunnel is touched.
        try { authorization = policy.CreateStartAuthorization(profileId); }
        catch (ArgumentException) { throw new VpnServiceClientException("profile_not_authorized"); }

        // If the stop does not reach Disconnected, the switch aborts with that error code and no
        // start is attempted.
        VpnTunnelSnapshot stopped = await DisconnectAsync(cancellationToken);
        if (stopped.State != VpnTunnelState.Disconnected)
        {
            throw new VpnServiceClientException(stopped.ErrorCode ?? "service_still_running");
        }

        VpnTunnelSnapshot started = await ConnectAsync(authorization, cancellationToken);
        if (started.State == VpnTunnelState.Connected && started.ServiceStatus?.ActiveProfileId == profileId)
        {
            return started;
        }

        // A tunnel that connected to another profile is stopped before any restore. For example,
        // asking for B and getting A gives active_profile_mismatch.
        string errorCode = started.State == VpnTunnelState.Connected ? "active_profile_mismatch" : "profile_switch_failed";
        if (started.State == VpnTunnelState.Connected)
        {
            await DisconnectAsync(cancellationToken);
        }
        // A restore happens only when there was a different previous profile that the policy still
        // lists. Its outcome is published, but the switch still throws.
        if (previousProfileId is { } previous && previous != profileId
            && policy.Profiles.Any(profile => profile.ProfileId == previous))
        {
            await ConnectAsync(policy.CreateStartAuthorization(previous), cancellationToken);
        }
        throw new VpnServiceClientException(errorCode);
    }

    internal static VpnTunnelSnapshot FromStatus(VpnServiceStatus status, string? notRunningError)
    {
        // Running takes precedence over any LastError, and a recovering service maps to
        // Connecting.
        if (status.Running) return new VpnTunnelSnapshot(VpnTunnelState.Connected, status);
        if (IsRecovering(status.RecoveryState)) return new VpnTunnelSnapshot(VpnTunnelState.Connecting, status);
        string? errorCode = string.IsNullOrWhiteSpace(status.LastError) ? notRunningError : status.LastError;
        return errorCode is null
            ? new VpnTunnelSnapshot(VpnTunnelState.Disconnected, status)
            : new VpnTunnelSnapshot(VpnTunnelState.Failed, status, errorCode);
    }

    /// <summary>
    /// Connection failures map to NotInstalled, the three tunnel transition codes to Busy, and
    /// anything else to Failed, each without a service status.
    /// </summary>
    private static VpnTunnelSnapshot FromError(string errorCode) => errorCode switch
    {
        "service_not_running" or "service_access_denied" => new VpnTunnelSnapshot(VpnTunnelState.NotInstalled, null, errorCode),
        VpnServiceErrorCodes.TunnelResolving or VpnServiceErrorCodes.TunnelRecovering or VpnServiceErrorCodes.TunnelCancelling
            => new VpnTunnelSnapshot(VpnTunnelState.Busy, null, errorCode),
        _ => new VpnTunnelSnapshot(VpnTunnelState.Failed, null, errorCode)
    };

    private VpnTunnelSnapshot Publish(VpnTunnelSnapshot snapshot)
    {
        VpnTunnelSnapshot previous = Current;
        Current = snapshot;
        // Events fire only when State or RecoveryState changes. A snapshot that differs only in
        // ErrorCode or other status fields is stored without an event.
        if (previous.State != snapshot.State
            || previous.ServiceStatus?.RecoveryState != snapshot.ServiceStatus?.RecoveryState)
        {
            StateChanged?.Invoke(this, snapshot);
        }
        return snapshot;
    }
}
