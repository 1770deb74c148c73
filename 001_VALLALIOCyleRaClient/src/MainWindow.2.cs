/*
 * Drives the VPN section of the window: it loads the VPN policy, turns tunnel snapshots into
 * status text, monitoring figures, log entries, desktop notifications, button state and the
 * taskbar icon. Tunnel events enter through OnVpnTunnelStateChanged, and periodic polls through
 * OnVpnStatusTimerTick. The poll refreshes the tunnel while holding _vpnGate and hands the
 * snapshot to ApplyTunnelSnapshot. Most paths finish in UpdateVpnButtons, which recomputes the
 * controls from _vpnPolicyState, the current tunnel state, the profile selection and the _vpnBusy
 * and _vpnProfileSwitchInProgress flags.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing unless both the policy source and the tunnel exist. It reuses the cached
    /// snapshot instead of refreshing when that snapshot is still valid and has at least one
    /// profile.
    /// </summary>
    private async Task LoadVpnCoreAsync(CancellationToken cancellationToken)
    {
        if (_vpnPolicy is null || _vpnTunnel is null) return;

        var cached = _vpnSnapshot;
        // With no cached snapshot, the lifted comparison is false and Profiles is never read. A
        // snapshot valid for another hour but holding zero profiles still goes to
        // LoadOrRefreshAsync.
        var result = cached?.ValidUntil > DateTimeOffset.UtcNow && cached.Profiles.Count > 0
            ? new VpnPolicyResult(VpnPolicyState.Ready, cached, null)
            : await _vpnPolicy.LoadOrRefreshAsync(cancellationToken);
        await ApplyVpnPolicyResultAsync(result, cancellationToken, false);
    }

    /// <summary>
    /// Waits on the gate with no timeout, so cancellation surfaces as an exception rather than a
    /// false result. The caller then holds the gate and must release it.
    /// </summary>
    private async Task<bool> WaitForVpnGateAsync(CancellationToken cancellationToken)
    {
        await _vpnGate.WaitAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Records the policy state and picks the primary status text for it, then refreshes enrollment
    /// visibility and the buttons.
    /// </summary>
    private void SetVpnPolicyState(VpnPolicyState state, string? errorCode = null)
    {
        _vpnPolicyState = state;
        // Arm order matters: an offline-cached Ready outranks a validated Ready. errorCode is only
        // consulted by the fallback arms, so an unlisted state with "x" shows VpnStateFailed,
        // while a null or blank code shows VpnStateUnavailable.
        var text = state switch
        {
            VpnPolicyState.Ready when _vpnSnapshot?.FromOfflineCache == true => VpnText("VpnStateReadyOffline"),
            VpnPolicyState.Ready when _vpnContentsValidated => VpnText("VpnStateProfilesValidated"),
            VpnPolicyState.Ready => VpnText("VpnStateReady"),
            VpnPolicyState.EnrollmentRequired => VpnText("VpnStateEnrollmentRequired"),
            VpnPolicyState.WaitingForApproval => VpnText("VpnStateWaiting"),
            VpnPolicyState.GettingConfiguration => VpnText("VpnStateGettingConfiguration"),
            VpnPolicyState.Disabled => VpnText("VpnStateDisabled"),
            _ when !string.IsNullOrWhiteSpace(errorCode) => VpnText("VpnStateFailed", VpnErrorText(errorCode)),
            _ => VpnText("VpnStateUnavailable")
        };
        SetVpnPrimaryStatus(text);
        VpnEnrollButton.Visibility = VpnPresentationRules.ShowEnrollment(state)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateVpnButtons();
    }

    /// <summary>
    /// preservePolicyMessage suppresses every status rewrite, and preserveReadyMessage suppresses
    /// only the Disconnected text. Connecting and Disconnecting never change the primary status
    /// here. Monitoring is still applied or reset in every case, from the snapshot's service
    /// status.
    /// </summary>
    private void ApplyTunnelSnapshot(
        VpnTunnelSnapshot tunnel,
        bool preserveReadyMessage = false,
        bool preservePolicyMessage = false)
    {
        LogVpnTunnelTransition(tunnel);
        if (!preservePolicyMessage && tunnel.State == VpnTunnelState.Connected)
        {
            SetVpnPrimaryStatus(VpnText("VpnStateConnected"), connected: true);
        }
        else if (!preservePolicyMessage && !preserveReadyMessage && tunnel.State == VpnTunnelState.Disconnected)
        {
            SetVpnPrimaryStatus(VpnText("VpnStateDisconnected"));
        }
        else if (!preservePolicyMessage && tunnel.State is VpnTunnelState.NotInstalled or VpnTunnelState.Failed)
        {
            // A failure with no ErrorCode is reported as "service_failure".
            SetVpnPrimaryStatus(VpnText("VpnStateFailed", VpnErrorText(tunnel.ErrorCode ?? "service_failure")));
        }

        if (tunnel.ServiceStatus is { } status)
        {
            ApplyVpnMonitoring(status);
        }
        else
        {
            ResetVpnMonitoring(clearLogs: false);
        }

        UpdateVpnButtons();
    }

    /// <summary>
    /// A connected status gets its own colour and bold weight; anything else gets the default text
    /// colour and semibold weight. A new brush is created on each call.
    /// </summary>
    private void SetVpnPrimaryStatus(string text, bool connected = false)
    {
        VpnStatusText.Text = text;
        VpnStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            connected
                ? System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)
                : System.Windows.Media.Color.FromRgb(0x17, 0x20, 0x2A));
        VpnStatusText.FontWeight = connected ? FontWeights.Bold : FontWeights.SemiBold;
    }

    /// <summary>
    /// Notification runs before logging, and each keeps its own last-seen tunnel state. Only
    /// Connecting and Disconnecting set progress text here; other states fall through to clearing
    /// the busy state.
    /// </summary>
    private void OnVpnTunnelStateChanged(object? sender, VpnTunnelSnapshot tunnel)
    {
        NotifyVpnTransition(tunnel);
        LogVpnTunnelTransition(tunnel);
        if (tunnel.State == VpnTunnelState.Connecting)
        {
            var waitingForNetwork = tunnel.ServiceStatus?.RecoveryState == "waitingForNetwork";
            VpnConnectionStatusText.Text = VpnText(waitingForNetwork
                ? "VpnProgressWaitingNetwork"
                : "VpnConnectingAction");
            // waitingForAuthorization overrides the connection text chosen just above, so that
            // sub-state shows the renewal message instead of the connecting one.
            if (tunnel.ServiceStatus?.RecoveryState == "waitingForAuthorization")
            {
                VpnConnectionStatusText.Text = VpnText("VpnProgressRenewingAuthorization");
                SetVpnProgress("VpnProgressRenewingAuthorization", false);
            }
            else
            {
                SetVpnProgress(waitingForNetwork
                    ? "VpnProgressWaitingNetwork"
                    : "VpnProgressStartingTunnel", false);
            }
        }
        else if (tunnel.State == VpnTunnelState.Disconnecting)
        {
            VpnConnectionStatusText.Text = VpnText("VpnDisconnectingAction");
            SetVpnProgress("VpnProgressDisconnecting", false);
        }
        else if (!_vpnBusy && !_vpnProfileSwitchInProgress)
        {
            SetVpnBusy(false);
        }

        UpdateVpnButtons();
    }

    /// <summary>
    /// Progress elapsed time updates on every tick, even when polling is skipped because VPN is
    /// disabled or inaccessible, the tunnel is missing, or shutdown has begun.
    /// </summary>
    private async void OnVpnStatusTimerTick(object? sender, EventArgs e)
    {
        UpdateVpnProgressElapsed();
        if (!_vpnEnabled || !_viewModel.CanAccessVpn || _vpnTunnel is null
            || _vpnShutdown.IsCancellationRequested)
            return;
        // The Interlocked flag makes a tick return at once while an earlier async poll is still
        // running, so polls never overlap.
        if (Interlocked.Exchange(ref _vpnStatusPollInProgress, 1) != 0) return;

        try
        {
            // A zero timeout skips this tick when another VPN operation holds the gate, instead of
            // queueing behind it. The outer finally still clears the poll flag on this early
            // return.
            if (!await _vpnGate.WaitAsync(0, _vpnShutdown.Token)) return;
            try
            {
                // The session lease is renewed before the refresh. preserveReadyMessage stops a
                // routine poll from overwriting the primary status with Disconnected.
                await RenewVpnSessionLeaseAsync(_vpnShutdown.Token);
                ApplyTunnelSnapshot(await _vpnTunnel.RefreshAsync(_vpnShutdown.Token),
                    preserveReadyMessage: true,
                    preservePolicyMessage: VpnPresentationRules.PreservePolicyMessage(_vpnPolicyState));
            }
            finally { _vpnGate.Release(); }
        }
        catch (OperationCanceledException) when (_vpnShutdown.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _vpnStatusPollInProgress, 0);
        }
    }

    /// <summary>
    /// A stopped service resets the figures but keeps the log.
    /// </summary>
    private void ApplyVpnMonitoring(VpnServiceStatus status)
    {
        if (!status.Running)
        {
            ResetVpnMonitoring(clearLogs: false);
            return;
        }

        // _vpnActivity is fed the current time to derive the upload and download rates and the
        // graph samples.
        var activity = _vpnActivity.Observe(status, DateTimeOffset.UtcNow);
        // A negative elapsed count is clamped to zero.
        var duration = TimeSpan.FromSeconds(Math.Max(0, status.ElapsedSeconds));

        VpnConnectionStatusText.Text = VpnText("VpnConnected");
        VpnConnectionStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
        VpnEngineText.Text = VpnEngineDisplayName(status.Engine);
        // Durations of a day or more add a day field: 90000 seconds shows as "1.01:00:00", while
        // 3725 seconds shows as "01:02:05".
        VpnDurationText.Text = duration.ToString(duration.TotalDays >= 1 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss");
        VpnTrafficText.Text = $"↑ {FormatVpnBytes(status.UploadedBytes)}   ↓ {FormatVpnBytes(status.DownloadedBytes)}";
        // CPU is clamped to the 0–100 range and shown with one decimal place.
        VpnResourcesText.Text = $"CPU {Math.Clamp(status.CpuPercent, 0, 100):0.0}%   {VpnText("VpnMemoryShort")} {FormatVpnBytes(status.MemoryBytes)}";
        VpnUploadRateText.Text = $"↑ {FormatVpnRate(activity.UploadBytesPerSecond)}";
        VpnDownloadRateText.Text = $"↓ {FormatVpnRate(activity.DownloadBytesPerSecond)}";
        var scale = GetVpnActivityScale(duration);
        VpnActivityTitleText.Text = VpnText("VpnActivityScale", (int)scale.TotalMinutes);
        VpnActivityGraph.SetSamples(activity.Samples, scale);
    }

    /// <summary>
    /// Recovery entries are written first, each stamped with its own local time, and they are
    /// written even during a diagnostic attempt. State logging is then skipped during a diagnostic
    /// attempt, leaving _lastLoggedVpnTunnelState untouched, and it is also skipped when the state
    /// has not changed.
    /// </summary>
    private void LogVpnTunnelTransition(VpnTunnelSnapshot tunnel)
    {
        foreach (var recovery in _vpnRecoveryLog.Observe(tunnel.ServiceStatus))
        {
            AppendVpnLogMessage(VpnText(
                "VpnRecoveryLogEntry",
                VpnText(VpnRecoveryLog.ReasonKey(recovery.Reason)),
                VpnText(VpnRecoveryLog.StatusKey(recovery.Status))),
                recovery.AtUtc.ToLocalTime());
        }

        if (_vpnDiagnosticAttemptInProgress) return;
        if (_lastLoggedVpnTunnelState == tunnel.State) return;

        var previousState = _lastLoggedVpnTunnelState;
        _lastLoggedVpnTunnelState = tunnel.State;
        switch (tunnel.State)
        {
            case VpnTunnelState.Connecting:
                AppendVpnLog("VpnLogConnecting");
                break;
            case VpnTunnelState.Connected:
                AppendVpnLog("VpnLogConnectedEngine", VpnEngineDisplayName(tunnel.ServiceStatus?.Engine));
                break;
            case VpnTunnelState.Disconnecting:
                AppendVpnLog("VpnLogDisconnecting");
                break;
            // Disconnected is logged only after Connected (as an unexpected stop) or after
            // Disconnecting. From any other state nothing is logged, but the new state is still
            // recorded.
            case VpnTunnelState.Disconnected when previousState == VpnTunnelState.Connected:
                // The latest core error found in the service's recent logs is appended after a
                // colon when there is one.
                var cause = VpnLogPresentation.FindLatestCoreError(tunnel.ServiceStatus?.RecentLogs);
                AppendVpnLogMessage(string.IsNullOrWhiteSpace(cause)
                    ? VpnText("VpnLogUnexpectedStop")
                    : VpnText("VpnLogUnexpectedStop") + ": " + cause);
                break;
            case VpnTunnelState.Disconnected when previousState == VpnTunnelState.Disconnecting:
                AppendVpnLog("VpnLogDisconnected");
                break;
            // Failed is always logged. NotInstalled is logged only when an earlier state was
            // recorded, so the first observation after startup or a log clear stays silent.
            case VpnTunnelState.Failed:
            case VpnTunnelState.NotInstalled when previousState is not null:
                AppendVpnLogMessage(
                    VpnText("VpnLogOperationFailed", tunnel.ErrorCode ?? "service_failure"));
                break;
        }
    }

    private void AppendVpnLog(string key, params object[] arguments)
    {
        AppendVpnLogMessage(VpnText(key, arguments));
    }

    /// <summary>
    /// Entries without a time are stamped with local now. The whole log text is re-rendered and
    /// scrolled to the newest line.
    /// </summary>
    private void AppendVpnLogMessage(string message, DateTimeOffset? at = null)
    {
        _vpnUiLog.Append(at ?? DateTimeOffset.Now, message);
        VpnLogsText.Text = _vpnUiLog.Text;
        VpnLogsText.ScrollToEnd();
    }

    /// <summary>
    /// Restores placeholder figures and an empty one-minute graph. The engine line shows the
    /// selected profile's engine, or a dash when no profile is selected.
    /// </summary>
    private void ResetVpnMonitoring(bool clearLogs = true)
    {
        _vpnActivity.Reset();
        VpnConnectionStatusText.Text = VpnText("VpnDisconnected");
        VpnConnectionStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x17, 0x20, 0x2A));
        VpnEngineText.Text = (VpnProfilesBox.SelectedItem as VpnPublishedProfile) is { } selectedProfile
            ? VpnEngineDisplayName(selectedProfile.Engine)
            : "—";
        VpnDurationText.Text = "00:00:00";
        VpnTrafficText.Text = "↑ 0 B   ↓ 0 B";
        VpnResourcesText.Text = $"CPU —   {VpnText("VpnMemoryShort")} —";
        VpnUploadRateText.Text = "↑ 0 B/s";
        VpnDownloadRateText.Text = "↓ 0 B/s";
        VpnActivityTitleText.Text = VpnText("VpnActivityScale", 1);
        VpnActivityGraph.SetSamples(Array.Empty<VpnActivitySample>(), TimeSpan.FromMinutes(1));
        // Clearing the log also forgets the last logged state, so the next state is compared
        // against nothing. A NotInstalled state at that point is then not logged.
        if (!clearLogs) return;
        _vpnUiLog.Clear();
        VpnLogsText.Text = string.Empty;
        _lastLoggedVpnTunnelState = null;
    }

    /// <summary>
    /// Elapsed time is floored at one minute, then the first list entry that is at least that long
    /// is chosen. If no entry fits, FirstOrDefault yields 0 and the last entry is used. With
    /// entries 1, 5 and 15, 3.2 minutes picks 5, and 20 minutes picks 15.
    /// </summary>
    private static TimeSpan GetVpnActivityScale(TimeSpan duration)
    {
        var elapsedMinutes = Math.Max(duration.TotalMinutes, 1.0);
        var minutes = VpnActivityScaleMinutes.FirstOrDefault(candidate => elapsedMinutes <= candidate);
        return TimeSpan.FromMinutes(minutes == 0 ? VpnActivityScaleMinutes[^1] : minutes);
    }

    /// <summary>
    /// An unknown id falls back to the first published profile. A missing snapshot or an empty
    /// profile list leaves the selection null, and nothing is saved.
    /// </summary>
    private void SelectVpnProfile(Guid profileId)
    {
        var selected = _vpnSnapshot?.Profiles.FirstOrDefault(item => item.ProfileId == profileId)
            ?? _vpnSnapshot?.Profiles.FirstOrDefault();
        _selectedVpnProfileId = selected?.ProfileId;
        if (selected is not null) _vpnProfilePreferences.Save(selected.ProfileId);
        // The flag is true only while SelectedItem is assigned here, and the finally resets it
        // even if the assignment throws.
        _vpnProfileSelectionUpdateInProgress = true;
        try { VpnProfilesBox.SelectedItem = selected; }
        finally { _vpnProfileSelectionUpdateInProgress = false; }
    }

    /// <summary>
    /// Without a tunnel the state counts as NotInstalled. The window icon and the taskbar overlay
    /// change only when the connected state flips, which _taskbarVpnConnected tracks;
    /// TaskbarItemInfo may be null.
    /// </summary>
    private void UpdateVpnButtons()
    {
        var tunnelState = _vpnTunnel?.Current.State ?? VpnTunnelState.NotInstalled;
        var connected = tunnelState == VpnTunnelState.Connected;
        VpnNavigationIndicator.Fill = new System.Windows.Media.SolidColorBrush(connected
            ? System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)
            : System.Windows.Media.Colors.White);
        if (_taskbarVpnConnected != connected)
        {
            Icon = connected ? _connectedVpnWindowIcon : _defaultWindowIcon;
            if (TaskbarItemInfo is not null)
            {
                TaskbarItemInfo.Overlay = connected ? _connectedVpnTaskbarOverlay : null;
                TaskbarItemInfo.Description = connected
                    ? VpnText("VpnTaskbarConnectedDescription")
                    : string.Empty;
            }
            _taskbarVpnConnected = connected;
        }
        var hasSelection = _vpnSnapshot is not null && VpnProfilesBox.SelectedItem is VpnPublishedProfile;
        var switchInProgress = _vpnBusy || _vpnProfileSwitchInProgress;
        var presentation = VpnConnectionPresentation.Resolve(
            _vpnPolicyState,
            hasSelection,
            tunnelState,
            switchInProgress);
        // Any of these recovery sub-states makes Disconnect available even while the tunnel
        // reports Connecting. For example, Connecting with waitingForNetwork shows Disconnect and
        // stays enabled unless a busy operation or profile switch is running.
        var recoveryState = _vpnTunnel?.Current.ServiceStatus?.RecoveryState;
        var recoveryInProgress = recoveryState is "recovering"
            or "waitingForNetwork"
            or "waitingForAuthorization";
        var disconnectAvailable = presentation.Action == VpnConnectionAction.Disconnect || recoveryInProgress;
        VpnConnectionButton.Content = recoveryInProgress
            ? VpnText("VpnDisconnect")
            : tunnelState switch
            {
                VpnTunnelState.Connecting => VpnText("VpnConnectingAction"),
                VpnTunnelState.Disconnecting => VpnText("VpnDisconnectingAction"),
                _ => VpnText(disconnectAvailable ? "VpnDisconnect" : "VpnConnect")
            };
        VpnConnectionButton.Background = new System.Windows.Media.SolidColorBrush(disconnectAvailable
            ? System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)
            : System.Windows.Media.Color.FromRgb(0xE5, 0xE7, 0xEB));
        VpnConnectionButton.BorderBrush = new System.Windows.Media.SolidColorBrush(disconnectAvailable
            ? System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)
            : System.Windows.Media.Color.FromRgb(0xCB, 0xD5, 0xE1));
        VpnConnectionButton.Foreground = new System.Windows.Media.SolidColorBrush(disconnectAvailable
            ? System.Windows.Media.Colors.White
            : System.Windows.Media.Color.FromRgb(0x11, 0x18, 0x27));
        VpnConnectionButton.IsEnabled = presentation.IsEnabled
            || (recoveryInProgress && !switchInProgress);
        // The accessible name mirrors the button caption, and the help text mirrors the primary
        // status.
        var connectionButtonName = VpnConnectionButton.Content?.ToString() ?? VpnText("VpnConnect");
        AutomationProperties.SetName(VpnConnectionButton, connectionButtonName);
        AutomationProperties.SetHelpText(VpnConnectionButton, VpnStatusText.Text);

        VpnProfilesBox.IsEnabled = VpnProfileSelectionPresentation.CanSelectProfile(
            hasSelection,
            tunnelState,
            _vpnProfileSwitchInProgress);
        AutomationProperties.SetHelpText(
            VpnProfilesBox,
            tunnelState == VpnTunnelState.Connected
                ? VpnText("VpnProfileSwitchHelp")
                : VpnStatusText.Text);
    }

    /// <summary>
    /// The last notified state is stored before the suppression check. A transition swallowed
    /// during a profile switch, a diagnostic attempt or shutdown is therefore never replayed
    /// afterwards.
    /// </summary>
    private void NotifyVpnTransition(VpnTunnelSnapshot tunnel)
    {
        var transition = VpnTransitionNotificationPolicy.Resolve(
            _lastNotificationVpnTunnelState,
            tunnel.State);
        _lastNotificationVpnTunnelState = tunnel.State;
        if (_vpnProfileSwitchInProgress || _vpnDiagnosticAttemptInProgress || _vpnShutdown.IsCancellationRequested) return;

        // The profile name is looked up from the service's active profile, then from the stored
        // selection, then from the combo box item. If all of these fail, the unknown-engine text
        // is used.
        var profileId = tunnel.ServiceStatus?.ActiveProfileId ?? _selectedVpnProfileId;
        var profileName = profileId is Guid id
            ? _vpnSnapshot?.Profiles.FirstOrDefault(item => item.ProfileId == id)?.Name
            : null;
        profileName ??= (VpnProfilesBox.SelectedItem as VpnPublishedProfile)?.Name;
        switch (transition)
        {
            case VpnTransitionNotification.Connected:
                ShowVpnNotification(
                    VpnText("VpnNotificationConnectedTitle"),
                    VpnText("VpnNotificationConnectedBody", profileName ?? VpnText("VpnEngineUnknown")));
                break;
            case VpnTransitionNotification.Disconnected:
                ShowVpnNotification(
                    VpnText("VpnNotificationDisconnectedTitle"),
                    VpnText("VpnNotificationDisconnectedBody"));
                break;
            case VpnTransitionNotification.UnexpectedlyDisconnected:
                ShowVpnNotification(
                    VpnText("VpnNotificationUnexpectedTitle"),
                    VpnText("VpnNotificationUnexpectedBody"));
                break;
        }
    }

    /// <summary>
    /// Returns null for a null source. On the 256-pixel canvas, the 18-pixel pen is centred on a
    /// rectangle from 9 to 247, so the stroke spans exactly 0 to 256. The source image fills 32 to
    /// 224 inside the border. Freezing makes the brush, pen and bitmap immutable.
    /// </summary>
    private static System.Windows.Media.ImageSource? CreateConnectedVpnWindowIcon(
        System.Windows.Media.ImageSource? source)
    {
        if (source is null) return null;

        var border = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
        border.Freeze();
        var pen = new System.Windows.Media.Pen(border, 18);
        pen.Freeze();
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRoundedRectangle(
                null,
                pen,
                new System.Windows.Rect(9, 9, 238, 238),
                34,
                34);
            context.DrawImage(source, new System.Windows.Rect(32, 32, 192, 192));
        }

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            256,
            256,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws a disc of radius 15 at the centre of the 32-pixel canvas, covering 1 to 31. A disc of
    /// radius 11 in the ring brush goes on top, leaving a 4-pixel band of the fill brush.
    /// </summary>
    private static System.Windows.Media.ImageSource? CreateConnectedVpnTaskbarOverlay()
    {
        var ring = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
        var fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Colors.White);
        ring.Freeze();
        fill.Freeze();
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawEllipse(fill, null, new System.Windows.Point(16, 16), 15, 15);
            context.DrawEllipse(ring, null, new System.Windows.Point(16, 16), 11, 11);
        }

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            32,
            32,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Setting busy shows the progress panel and refreshes its elapsed time at once. Clearing busy
    /// forgets the progress start time and message and hides the panel. Either way the refresh,
    /// enroll and check buttons follow the flag.
    /// </summary>
    private void SetVpnBusy(bool busy)
    {
        _vpnBusy = busy;
        VpnRefreshButton.IsEnabled = !busy;
        VpnEnrollButton.IsEnabled = !busy;
        VpnCheckConnectionButton.IsEnabled = !busy;
        if (!busy)
        {
            _vpnProgressStartedAt = null;
            _vpnProgressMessage = string.Empty;
            VpnOperationProgressPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            VpnOperationProgressPanel.Visibility = Visibility.Visible;
            UpdateVpnProgressElapsed();
        }
        UpdateVpnButtons();
    }
}
