/*
 * Runs the window's VPN work: operations go one at a time through _vpnGate and stop quietly when
 * _vpnShutdown is cancelled, and policy results are pushed into the tunnel, profile list, lease
 * text and status. The service's authorization lease is renewed near its expiry or when the
 * service waits for authorization. Renewal keeps its state in _vpnServiceLeaseValidUntil and
 * _nextVpnLeaseRenewalAttempt. ApplyVpnPolicyResultAsync must replace _vpnSnapshot before renewal
 * reads it again, and a network address change clears the one-minute retry delay.
 */
using System.Net.NetworkInformation;
using System.Windows;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>
    /// Lease time left above this window means no renewal; for example, 25 minutes left is skipped
    /// and 8 minutes left is renewed.
    /// </summary>
    private static readonly TimeSpan VpnLeaseRenewalWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Guards the static NetworkAddressChanged event so the handler is never added or removed
    /// twice.
    /// </summary>
    private bool _vpnNetworkMonitoring;
    private int _lastUsbCollectorDevices;

    /// <summary>
    /// Runs one VPN operation under the VPN gate with the busy state and its progress text; without
    /// <paramref name="waitForCompletion"/> the operation is skipped while another one runs.
    /// </summary>
    private async Task RunVpnOperationAsync(
        Func<CancellationToken, Task> operation,
        bool waitForCompletion = false,
        string? progressTextKey = null,
        object[]? progressArguments = null)
    {
        // Only the gate wait is in this try, so a shutdown during the wait returns before the busy
        // state is set and before the finally below releases the gate.
        try
        {
            if (waitForCompletion)
            {
                await WaitForVpnGateAsync(_vpnShutdown.Token);
            }
            else if (!await _vpnGate.WaitAsync(0))
            {
                // WaitAsync(0) fails at once when the gate is held, so this call is dropped rather
                // than queued.
                return;
            }
        }
        catch (OperationCanceledException) when (_vpnShutdown.IsCancellationRequested)
        {
            // Only a shutdown cancellation ends quietly here; any other cancellation propagates to
            // the caller.
            return;
        }

        SetVpnBusy(true);
        if (progressTextKey is not null)
        {
            SetVpnProgress(progressTextKey, true, progressArguments ?? []);
        }
        try
        {
            // The operation gets the shutdown token, so a shutdown that cancels it lands in the
            // empty catch below and is not reported as a failure.
            await operation(_vpnShutdown.Token);
        }
        catch (OperationCanceledException) when (_vpnShutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // The exception becomes a sanitized error code before it reaches the log or the status
            // line.
            var errorCode = SanitizeVpnError(exception);
            AppendVpnLog("VpnLogOperationFailed", errorCode);
            SetVpnPrimaryStatus(VpnText("VpnStateFailed", VpnErrorText(errorCode)));
        }
        finally
        {
            // Runs on every path once the gate is held, so the busy state is cleared and the next
            // operation can start.
            SetVpnBusy(false);
            _vpnGate.Release();
        }
    }

    private async Task ApplyVpnPolicyResultAsync(VpnPolicyResult result, CancellationToken cancellationToken, bool validated)
    {
        // Any state other than Ready, or a Ready result with no snapshot, clears the snapshot,
        // which empties the profile list and blanks the lease text below.
        var ready = result.State == VpnPolicyState.Ready && result.Snapshot is not null;
        _vpnSnapshot = ready ? result.Snapshot : null;
        // Contents count as validated only when the caller says so; the lease renewal path passes
        // false.
        _vpnContentsValidated = ready && validated;
        if (_vpnTunnel is not null)
        {
            _vpnTunnel.Policy = _vpnSnapshot;
        }
        VpnProfilesBox.ItemsSource = _vpnSnapshot?.Profiles;
        if (_vpnSnapshot is not null)
        {
            // The service's active profile is preferred, then the user's last choice, then
            // Guid.Empty.
            SelectVpnProfile(_vpnTunnel?.Current.ServiceStatus?.ActiveProfileId ?? _selectedVpnProfileId ?? Guid.Empty);
            VpnLeaseText.Text = VpnText("VpnLeaseValidUntil", _vpnSnapshot.ValidUntil.LocalDateTime);
        }
        else
        {
            VpnLeaseText.Text = string.Empty;
        }
        SetVpnPolicyState(result.State, result.ErrorCode);
        if (_vpnTunnel is not null)
        {
            // The tunnel is refreshed after the policy state is shown, and the rules decide
            // whether the policy message survives the tunnel snapshot.
            ApplyTunnelSnapshot(await _vpnTunnel.RefreshAsync(cancellationToken),
                preserveReadyMessage: true,
                preservePolicyMessage: VpnPresentationRules.PreservePolicyMessage(result.State));
        }
        if (ready)
        {
            // USB collector registration is scheduled only for a ready policy.
            ScheduleUsbCollectorRegistration();
        }
    }

    /// <summary>
    /// Hands the running tunnel a fresh signed lease before the one it runs on expires, or at once when the
    /// service waits for authorization; a failed renewal is retried a minute later.
    /// </summary>
    private async Task RenewVpnSessionLeaseAsync(CancellationToken cancellationToken)
    {
        // Renewal applies only while the tunnel runs or waits for authorization, and only when a
        // profile id is known from the service or from the user's selection.
        var status = _vpnTunnel?.Current.ServiceStatus;
        var waitingForAuthorization = status?.RecoveryState == "waitingForAuthorization";
        if (_vpnService is null || _vpnPolicy is null || status is null
            || !(status.Running || waitingForAuthorization)
            || (status.ActiveProfileId ?? _selectedVpnProfileId) is not { } profileId)
        {
            // Resetting to default makes the next eligible call seed the lease again.
            _vpnServiceLeaseValidUntil = default;
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A default value means the lease is unknown; with no snapshot it is seeded to now, which
        // forces an immediate attempt.
        if (_vpnServiceLeaseValidUntil == default)
        {
            // The tunnel runs on the lease of the policy it was started with.
            _vpnServiceLeaseValidUntil = _vpnSnapshot?.ValidUntil ?? now;
        }
        // The call returns early when more than the window is left and the service is not waiting
        // for authorization, or while the retry delay runs. Waiting for authorization skips the
        // time check but not the delay.
        if ((!waitingForAuthorization && _vpnServiceLeaseValidUntil - now > VpnLeaseRenewalWindow)
            || now < _nextVpnLeaseRenewalAttempt)
        {
            return;
        }

        // The delay is set before the attempt, so a failure waits one minute unless a network
        // change clears it.
        _nextVpnLeaseRenewalAttempt = now.AddMinutes(1);
        try
        {
            var snapshot = _vpnSnapshot;
            // The policy is fetched again only when the local snapshot is itself near expiry;
            // otherwise the current snapshot is sent.
            if (snapshot is null || snapshot.ValidUntil - now <= VpnLeaseRenewalWindow)
            {
                var result = await _vpnPolicy.RefreshAsync(cancellationToken);
                await ApplyVpnPolicyResultAsync(result, cancellationToken, false);
                snapshot = _vpnSnapshot;
            }
            if (snapshot is null || snapshot.ValidUntil <= now)
            {
                throw new VpnServiceClientException("policy_expired");
            }
            await _vpnService.RenewAuthorizationAsync(snapshot.CreateStartAuthorization(profileId), cancellationToken);
            // The tracked lease moves forward only after the service accepts the authorization.
            _vpnServiceLeaseValidUntil = snapshot.ValidUntil;
            AppendVpnLog("VpnLogLeaseRenewed", snapshot.ValidUntil.LocalDateTime);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A cancellation from the caller's token propagates; every other failure is only
            // logged, and the attempt repeats after the delay.
            AppendVpnLog("VpnLogLeaseRenewalDeferred", VpnErrorText(SanitizeVpnError(exception)));
        }
    }

    private void StartVpnNetworkMonitoring()
    {
        if (_vpnNetworkMonitoring)
        {
            return;
        }
        _vpnNetworkMonitoring = true;
        NetworkChange.NetworkAddressChanged += OnVpnNetworkAddressChanged;
    }

    private void StopVpnNetworkMonitoring()
    {
        if (!_vpnNetworkMonitoring)
        {
            return;
        }
        _vpnNetworkMonitoring = false;
        NetworkChange.NetworkAddressChanged -= OnVpnNetworkAddressChanged;
    }

    /// <summary>Shows the warnings the VPN Service reported with its last status, or hides the line when there are none.</summary>
    private void SetVpnWarnings(IReadOnlyList<string>? warnings)
    {
        // Null warnings and whitespace-only text both collapse the line.
        VpnWarningsText.Text = string.Join(Environment.NewLine, warnings ?? []);
        VpnWarningsText.Visibility = string.IsNullOrWhiteSpace(VpnWarningsText.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The event is raised off the UI thread, so the reset is marshalled to the dispatcher, where
    /// the renewal code reads the field.
    /// </summary>
    private void OnVpnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // A new network lets a deferred lease renewal retry at the next status tick instead of a minute later.
        Dispatcher.InvokeAsync(() => _nextVpnLeaseRenewalAttempt = default);
    }
}
