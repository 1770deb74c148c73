/*
 * Declares helper types the main window uses for pending diagram exports and operations and for
 * waiting on a web navigation, plus the VPN connection-check and connect/disconnect actions. Both
 * VPN methods read the tunnel's current state and the cached policy snapshot. When the tunnel is
 * not connected, they reload VPN data through LoadVpnCoreAsync before acting. Each tunnel result
 * goes to ApplyTunnelSnapshot to update the UI, and the check path finishes with a modal dialog
 * that can send or save its report.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Vpn;
using VALLALIO.CyleRa.Contracts;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pairs an export request id and format with a completion source, so the caller awaiting the
    /// export resumes once the matching response is set.
    /// </summary>
    private sealed record PendingDrawioExport(
        string RequestId,
        string Format,
        TaskCompletionSource<DrawioExportResponse> Completion);

    private sealed record DrawioExportResponse(string? Data, string? Xml);

    private sealed record PendingDrawioOperation(
        Guid OperationId,
        long ClientSequence,
        string Patch,
        string SnapshotXml);

    /// <summary>
    /// The status key serves both as the exception message and as a separate property, and the
    /// original failure is kept as the inner exception.
    /// </summary>
    private sealed class DrawioOperationBootstrapException(string statusKey, Exception innerException)
        : Exception(statusKey, innerException)
    {
        public string StatusKey { get; } = statusKey;
    }

    private sealed class PendingQwsNavigation
    {
        /// <summary>
        /// Stays null until the navigation id is known, so the completion can be matched to it
        /// later.
        /// </summary>
        public ulong? NavigationId { get; set; }

        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline on whichever
        /// thread completes the task.
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static async Task<bool> IsUrlReachableAsync(HttpClient client, string url, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is never buffered; only
            // the status code matters.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    private async Task<VpnDiagnosticReport> RunVpnConnectionCheckAsync(bool requestDiagnosticAttempt, CancellationToken cancellationToken)
    {
        VpnDiagnosticsResult result;
        if (!requestDiagnosticAttempt || _vpnTunnel.Current.State == VpnTunnelState.Connected)
        {
            result = await _vpnDiagnostics.CheckAsync(cancellationToken);
        }
        else
        {
            // The selection is read before the reload, so the user's chosen profile is still the
            // one looked up afterwards.
            var preferredId = (VpnProfilesBox.SelectedItem as VpnPublishedProfile)?.ProfileId ?? _selectedVpnProfileId;
            await LoadVpnCoreAsync(cancellationToken);
            if (_vpnTunnel.Current.State == VpnTunnelState.Connected)
            {
                result = await _vpnDiagnostics.CheckAsync(cancellationToken);
            }
            else
            {
                // If the preferred id is missing from the reloaded snapshot, profile stays null
                // and there is no fallback to the first profile.
                var profile = preferredId is { } preferred
                    ? _vpnSnapshot?.Profiles.FirstOrDefault(item => item.ProfileId == preferred)
                    : _vpnSnapshot?.Profiles.FirstOrDefault();
                if (profile is not null)
                    SelectVpnProfile(profile.ProfileId);

                // Authorization is null unless a profile was found, a snapshot exists and the
                // policy is Ready; the reason defaults to profile_not_authorized, including when
                // the policy is Ready.
                var authorization = profile is not null && _vpnSnapshot is not null && _vpnPolicyState == VpnPolicyState.Ready
                    ? _vpnSnapshot.CreateStartAuthorization(profile.ProfileId)
                    : null;
                var reason = _vpnPolicyState switch
                {
                    VpnPolicyState.EnrollmentRequired => "enrollment_required",
                    VpnPolicyState.WaitingForApproval => "waiting_for_approval",
                    VpnPolicyState.Disabled => "access_disabled",
                    _ => "profile_not_authorized"
                };

                // The flag covers only the disconnected attempt, and the finally block clears it
                // even on failure or cancellation.
                _vpnDiagnosticAttemptInProgress = true;
                AppendVpnLog("VpnLogDiagnosticAttemptStarted");
                try
                {
                    result = await _vpnDiagnostics.CheckDisconnectedAttemptAsync(_vpnTunnel, authorization, reason, cancellationToken);
                    ApplyTunnelSnapshot(_vpnTunnel.Current, true, VpnPresentationRules.PreservePolicyMessage(_vpnPolicyState));
                    AppendVpnLog(result.Success ? "VpnLogDiagnosticAttemptCompleted" : "VpnLogDiagnosticAttemptFailed");
                }
                finally
                {
                    _vpnDiagnosticAttemptInProgress = false;
                }
            }
        }

        AppendVpnLog(result.Success ? "VpnLogConnectionCheckOk" : "VpnLogConnectionCheckFailed");
        // The dialog's send and save callbacks both act on this result's report, and ShowDialog
        // blocks until the user closes it.
        new VpnConnectionCheckDialog(
            result,
            async token => await _vpnDiagnostics.SendReportAsync(result.Report, token),
            token => SaveVpnDiagnosticsAsync(result.Report, token),
            key => VpnText(key))
        {
            Owner = this
        }.ShowDialog();
        return result.Report;
    }

    private async Task ToggleVpnConnectionAsync(bool serviceRecovering, CancellationToken cancellationToken)
    {
        // A recovering service forces the disconnect path even when the tunnel is not reported as
        // connected.
        if (_vpnTunnel.Current.State == VpnTunnelState.Connected || serviceRecovering)
        {
            SetVpnProgress("VpnProgressDisconnecting", false);
            ApplyTunnelSnapshot(await _vpnTunnel.DisconnectAsync(cancellationToken), false, false);
            return;
        }

        var preferredId = (VpnProfilesBox.SelectedItem as VpnPublishedProfile)?.ProfileId ?? _selectedVpnProfileId;
        await LoadVpnCoreAsync(cancellationToken);
        // Access or authentication can change during the reload, so these checks come after it and
        // exit silently.
        if (!_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired)
            return;

        var snapshot = _vpnSnapshot;
        if (snapshot is null)
            return;

        var profile = preferredId is { } preferred
            ? snapshot.Profiles.FirstOrDefault(item => item.ProfileId == preferred)
            : snapshot.Profiles.FirstOrDefault();
        // A preferred id absent from the snapshot is reported as an unauthorized profile rather
        // than replaced by another profile.
        if (profile is null)
        {
            SetVpnPolicyState(VpnPolicyState.ProfileNotAuthorized, "profile_not_authorized");
            return;
        }

        SelectVpnProfile(profile.ProfileId);
        SetVpnProgress("VpnProgressConnectingProfile", false, profile.Name);
        SetVpnPrimaryStatus(VpnText("VpnStateConnecting"), false);
        ApplyTunnelSnapshot(
            await _vpnTunnel.ConnectAsync(snapshot.CreateStartAuthorization(profile.ProfileId), cancellationToken),
            false,
            false);
    }
}
