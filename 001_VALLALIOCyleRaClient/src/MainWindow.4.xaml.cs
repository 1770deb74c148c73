/*
 * Runs the main window's problem reporting and wires up its VPN module. A problem report is built
 * off the UI thread from Windows diagnostics, the tail of the launch log, the UI log and a
 * performance snapshot. It is stored in a queue for the signed-in principal and then uploaded one
 * entry at a time by FlushProblemReportsAsync. Both paths share the _reportShutdown token, which
 * DisposeProblemReporting cancels. InitializeVpn builds the HTTP clients, the named-pipe client
 * and the coordinators that the VPN handlers use later, and those handlers do their work through
 * RunVpnOperationAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net;                                 
using System.Security.Cryptography;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Diagnostics;
using VALLALIO.CyleRa.Client.Vpn;
using Diagnostics = VALLALIO.CyleRa.Client.Diagnostics;
 
namespace VALLALIO.CyleRa.Client;
   
public partial class MainWindow
{


        /// <summary>
        /// The _problemReportInProgress flag drops clicks that arrive while a report is being
        /// built. A report also needs a signed-in principal and a diagnostics coordinator, which
        /// InitializeVpn creates only when the VPN is enabled.
        /// </summary>
        private async void OnReportProblem(object sender, RoutedEventArgs args)
    {
        if (_problemReportInProgress)
        {
            return;
        }
        if (_viewModel.IsAuthenticationRequired || string.IsNullOrEmpty(_viewModel.CurrentObjectId))
        {
            ProblemReportStatusText.Text = VpnText(@"ProblemReportSignIn");
            return;
        }
        if (_vpnDiagnostics is null)
        {
            ProblemReportStatusText.Text = VpnText(@"ProblemReportUnavailable");
            return;
        }

        // The principal is captured before any await, so the report goes into the queue of the
        // user who clicked even if sign-in changes during capture.
        var principal = _viewModel.CurrentObjectId;
        var eventAt = DateTimeOffset.UtcNow;
        var performance = _performanceHistory?.Snapshot(eventAt);
        // The user comment is capped at 1000 characters. Only the last 100 UI log lines are kept,
        // each capped at 600, so a 30-line log is kept in full.
        var comment = DiagnosticPrivacy.Text(ProblemReportComment.Text, 1000);
        var uiLogs = _vpnUiLog.Text.Split('\n').TakeLast(100)
            .Select(line => DiagnosticPrivacy.Text(line, 600)).ToArray();
        // The flag is set before the UI is locked, and the finally block always clears it, so a
        // failed capture cannot leave the button disabled.
        _problemReportInProgress = true;
        ProblemReportButton.IsEnabled = false;
        ProblemReportProgress.Visibility = Visibility.Visible;
        ProblemReportStatusText.Text = VpnText(@"ProblemReportCollecting");
        try
        {
            // Task.Run keeps diagnostic capture and file reads off the UI thread, and the shutdown
            // token lets window closing abandon the work.
            var report = await Task.Run(async () =>
            {
                // The captured sections are copied into a list so that the launch log section can
                // be appended to them.
                var sections = (await WindowsProblemDiagnostics.CaptureAsync(null, _reportShutdown.Token)).ToList();
                try
                {
                    var launchLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"VALLALIO.CyleRa", @"Logs", @"qws-launch.log");
                    // Logs larger than 512 * 1024 = 524288 bytes are treated like missing ones and
                    // recorded as unavailable. Otherwise the last 120 lines are kept, each capped
                    // at 600 characters.
                    if (File.Exists(launchLog) && new FileInfo(launchLog).Length <= 512 * 1024)
                    {
                        sections.Add(new Diagnostics.DiagnosticSection(@"qwsLaunchLog", @"collected", 0,
                            JsonSerializer.SerializeToElement(File.ReadLines(launchLog).TakeLast(120)
                                .Select(line => DiagnosticPrivacy.Text(line, 600)).ToArray())));
                    }
                    else
                    {
                        sections.Add(new Diagnostics.DiagnosticSection(@"qwsLaunchLog", @"unavailable", 0, null, @"log_not_available"));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Read or permission failures become an unavailable section named after the
                    // exception type, instead of failing the whole report.
                    sections.Add(new Diagnostics.DiagnosticSection(@"qwsLaunchLog", @"unavailable", 0, null, exception.GetType().Name));
                }
                // Coverage is "collected_with_source_limits" only when every section has the
                // status collected; a single unavailable section, such as an oversized launch log,
                // makes it "partial". The limit numbers are fixed values written into the report.
                var bridge = JsonSerializer.SerializeToElement(new
                {
                    eventAtUtc = eventAt,
                    finalizedAtUtc = DateTimeOffset.UtcNow,
                    clientTimeZone = TimeZoneInfo.Local.Id,
                    coverage = sections.All(s => s.Status == @"collected") ? "collected_with_source_limits" : "partial",
                    sections,
                    performance,
                    uiLogs,
                    limits = new
                    {
                        memoryProcessLimit = 48,
                        eventLimit = 160,
                        eventsPerLog = 18,
                        note = "Null hardware counters are unavailable, not zero. No stress tests or repairs were run. Event lists and strings are bounded."
                    }
                }, ProblemJson);
                // The bridge JSON and the cleaned comment are handed to the diagnostics
                // coordinator, which returns the report and its ReportId.
                return await _vpnDiagnostics.CaptureProblemAsync(bridge, comment, _reportShutdown.Token);
            }, _reportShutdown.Token);
            // The payload is stored before any upload is tried, so a failed send leaves the report
            // waiting in the principal's queue.
            var payload = VpnDiagnosticsCoordinator.SerializeReport(report);
            await QueueFor(principal).StoreAsync(report.ReportId, payload, _reportShutdown.Token);
            ProblemReportStatusText.Text = VpnText(@"ProblemReportQueued", report.ReportId);
            // The upload runs only if the same user is still signed in; otherwise the report stays
            // queued under the original principal.
            if (_viewModel.CurrentObjectId == principal)
            {
                await FlushProblemReportsAsync();
            }
        }
        catch (OperationCanceledException) when (_reportShutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Controls are not touched after the window has closed. An IOException shows its
            // message, while any other exception shows only its type name, capped at 80
            // characters.
            if (!_isWindowClosed)
            {
                ProblemReportStatusText.Text = VpnText(@"ProblemReportFailed", DiagnosticPrivacy.Text(exception is IOException ? exception.Message : exception.GetType().Name, 80));
            }
        }
        finally
        {
            _problemReportInProgress = false;
            if (!_isWindowClosed)
            {
                ProblemReportButton.IsEnabled = true;
                ProblemReportProgress.Visibility = Visibility.Collapsed;
            }
        }
}

/// <summary>
/// Each call sends at most one queued entry, the first one returned by ReadAsync. The call is
/// skipped while another upload runs, while signed out or during shutdown.
/// </summary>
private async Task FlushProblemReportsAsync()
{
    if (_problemUploadInProgress || _vpnDiagnostics is null || _viewModel.IsAuthenticationRequired
        || string.IsNullOrEmpty(_viewModel.CurrentObjectId) || _reportShutdown.IsCancellationRequested)
    {
        return;
    }
    _problemUploadInProgress = true;
    var principal = _viewModel.CurrentObjectId;
    try
    {
        var queue = QueueFor(principal);
        // An empty queue yields a default entry with a null Payload, which ends the call. It also
        // ends if the principal changed while the queue was being read.
        var entry = (await queue.ReadAsync(_reportShutdown.Token)).FirstOrDefault();
        if (entry.Payload is null || _viewModel.CurrentObjectId != principal)
        {
            return;
        }
        // The attempt is recorded before sending, so it is counted even if the send throws.
        queue.RecordAttempt(entry.ReportId);
        if (!_isWindowClosed)
        {
            ProblemReportStatusText.Text = VpnText(@"ProblemReportSending");
        }
        try
        {
            var result = await _vpnDiagnostics.SendPayloadAsync(entry.Payload, _reportShutdown.Token);
            // The entry is acknowledged with the id returned by the upload.
            queue.Acknowledge(result.ReportId);
            if (!_isWindowClosed)
            {
                ProblemReportStatusText.Text = VpnText(@"ProblemReportSent", result.ReportId);
            }
        }
        catch (VpnControlPlaneClientException exception) when (exception.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden or HttpStatusCode.RequestEntityTooLarge)
        {
            if (!_isWindowClosed)
            {
                ProblemReportStatusText.Text = VpnText(@"ProblemReportRejected", entry.ReportId, (int)exception.StatusCode);
            }
        }
        catch (OperationCanceledException) when (_reportShutdown.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any other send failure leaves the entry unacknowledged, and the status text says the
            // report is still queued.
            if (!_isWindowClosed)
            {
                ProblemReportStatusText.Text = VpnText(@"ProblemReportQueued", entry.ReportId);
            }
        }
    }
    catch (OperationCanceledException) when (_reportShutdown.IsCancellationRequested)
    {
    }
    catch (Exception exception)
    {
        // This outer handler covers failures outside the send, such as reading the queue.
        if (!_isWindowClosed)
        {
            ProblemReportStatusText.Text = VpnText(@"ProblemReportFailed", exception.GetType().Name);
        }
    }
    finally
    {
        _problemUploadInProgress = false;
    }
}

/// <summary>
/// Stops the report timer first and then cancels the shared token, so in-flight capture and upload
/// end, before the performance history is disposed.
/// </summary>
private void DisposeProblemReporting()
{
    _reportTimer.Stop();
    _reportShutdown.Cancel();
    _performanceHistory?.Dispose();
}


    /// <summary>
    /// Returns None without changing any UI when authentication is required. Otherwise
    /// StartupServiceSelector chooses from the five access flags, and the switch opens the chosen
    /// module.
    /// </summary>
    private async Task<StartupService> OpenFirstAccessibleServiceAsync()
    {
        if (_viewModel.IsAuthenticationRequired)
        {
            return StartupService.None;
        }

        var service = StartupServiceSelector.Select(
            _viewModel.CanAccessBanking,
            _viewModel.CanAccessQwsTreasury,
            _viewModel.CanAccessQwsLegal,
            _viewModel.CanAccessDrawio,
            _viewModel.CanAccessVpn);

        switch (service)
        {
            case StartupService.Vpn:
                await OpenVpnAsync();
                break;
            case StartupService.Banking:
                await OpenBankingAsync();
                break;
            case StartupService.QwsTreasury:
                await OpenQwsModuleAsync(@"treasury");
                break;
            case StartupService.QwsLegal:
                await OpenQwsModuleAsync(@"legal");
                break;
            case StartupService.Drawio:
                await OpenDrawioAsync();
                break;
            case StartupService.None:
                // With no accessible service, every module host and navigation panel is hidden.
                DeactivateServiceNavigation();
                break;
            default:
                // Any enum value not handled above throws instead of opening nothing silently.
                throw new ArgumentOutOfRangeException(nameof(service), service, null);
        }

        return service;
    }

    /// <summary>
    /// Resets all five modules at once: hides their hosts and navigation panels, gives every button
    /// the inactive brush, and stops the Draw.io access validation timer.
    /// </summary>
    private void DeactivateServiceNavigation()
    {
        _drawioAccessValidationTimer.Stop();
        BankingModuleHost.Visibility = Visibility.Collapsed;
        DrawioModuleHost.Visibility = Visibility.Collapsed;
        QwsModuleHost.Visibility = Visibility.Collapsed;
        VpnModuleHost.Visibility = Visibility.Collapsed;
        BankingModuleNavigation.Visibility = Visibility.Collapsed;
        QwsTreasuryModuleNavigation.Visibility = Visibility.Collapsed;
        QwsLegalModuleNavigation.Visibility = Visibility.Collapsed;
        DrawioModuleNavigation.Visibility = Visibility.Collapsed;
        VpnModuleNavigation.Visibility = Visibility.Collapsed;
        BankingModuleButton.Background = InactiveModuleBrush;
        QwsTreasuryModuleButton.Background = InactiveModuleBrush;
        QwsLegalModuleButton.Background = InactiveModuleBrush;
        DrawioModuleButton.Background = InactiveModuleBrush;
        VpnModuleButton.Background = InactiveModuleBrush;
    }

    private void InitializeVpn(ClientConfiguration configuration, EntraAuthenticationService authenticationService)
    {
        // The power-mode subscription and the settings reads happen before the enabled check, so
        // _vpnEnabled is set even when the VPN is off; later handlers test it and return.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnClientPowerModeChanged;
        _vpnEnabled = configuration.Vpn.Enabled;
        _selectedVpnProfileId = _vpnProfilePreferences.LastSelectedProfileId;
        VpnModuleHost.Visibility = Visibility.Collapsed;
        if (!_vpnEnabled) return;

        // The broker client sends Entra bearer tokens to the API base URL, and redirects are
        // disabled.
        var brokerHandler = new EntraBearerTokenHandler(authenticationService, new HttpClientHandler{AllowAutoRedirect = false});
        _vpnBrokerHttpClient = new HttpClient(brokerHandler)
        {
            BaseAddress = new Uri(configuration.Api.BaseUrl, UriKind.Absolute), Timeout = TimeSpan.FromSeconds(20)
        };
        // The control-plane client uses no proxy. The same instance is shared by enrollment,
        // policy, diagnostics and USB collector registration.
        _vpnControlPlaneHttpClient = new HttpClient(new HttpClientHandler{UseProxy = false, AllowAutoRedirect = false})
            { BaseAddress = new Uri(configuration.Vpn.ControlPlaneBaseUrl, UriKind.Absolute), Timeout = TimeSpan.FromSeconds(20) };
        // The profile client has no base address and no cookies; it is passed only to the remote
        // profile content validator.
        _vpnProfileHttpClient = new HttpClient(new HttpClientHandler { UseProxy = false, UseCookies = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(20) };
        // The identity store reads the current object id through a lambda, so it follows later
        // sign-in changes instead of a value captured at startup.
        var vpnIdentityStore = new VpnDeviceIdentityStore(() => _viewModel.CurrentObjectId);
        // A null process path becomes an empty string, and a missing file version becomes
        // "unknown".
        var clientVersion = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? string.Empty).FileVersion ?? @"unknown";
        var vpnDeviceInfo = new WindowsVpnDeviceInfoProvider(clientVersion);
        _vpnEnrollment = new VpnEnrollmentCoordinator(vpnIdentityStore, vpnDeviceInfo,
            new CyleRaVpnGrantBrokerClient(new CyleRaApiClient(_vpnBrokerHttpClient)),
            new VpnControlPlaneEnrollmentClient(_vpnControlPlaneHttpClient));
        // One named-pipe client is shared as the VPN service and by the policy, tunnel and
        // diagnostics coordinators.
        var namedPipe = new VpnNamedPipeServiceClient();
        _vpnService = namedPipe;
        _vpnPolicy = new VpnPolicyCoordinator(vpnIdentityStore,
            new VpnControlPlanePolicyClient(_vpnControlPlaneHttpClient), new WindowsVpnPolicyCache(),
            new VpnRemoteProfileContentValidator(_vpnProfileHttpClient), namedPipe);
        _vpnTunnel = new VpnTunnelCoordinator(namedPipe);
        _vpnDiagnostics = new VpnDiagnosticsCoordinator(namedPipe, vpnIdentityStore, _vpnControlPlaneHttpClient, clientVersion);
        // The USB collector client targets a fixed loopback address with a one-second timeout and
        // no proxy.
        _usbCollectorHttpClient = new HttpClient(new HttpClientHandler
            { UseProxy = false, AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(@"http://127.0.0.1:18082/qtcbox-usb/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(1)
        };
        _usbCollectorRegistration = new UsbCollectorRegistrationCoordinator(
            new LocalUsbCollectorIdentityClient(_usbCollectorHttpClient), _vpnControlPlaneHttpClient, vpnIdentityStore);
        // State change events are subscribed before the status timer starts, so the first ticks
        // see tunnel updates.
        _vpnTunnel.StateChanged += OnVpnTunnelStateChanged;
        VpnActivityGraph.EmptyStateText = VpnText(@"VpnActivityWaiting");
        _vpnStatusTimer.Interval = TimeSpan.FromSeconds(1);
        _vpnStatusTimer.Tick += OnVpnStatusTimerTick;
        _vpnStatusTimer.Start();
        ResetVpnMonitoring();
        AppendVpnLog(@"VpnLogReady");
        // Not awaited, so initialization goes on while conflict detection runs in the background.
        DetectVpnConflictsInBackgroundAsync();
        // The policy state starts at RequiresReauthentication until a later refresh applies a
        // policy result.
        SetVpnPolicyState(VpnPolicyState.RequiresReauthentication);
    }

private async Task DetectVpnConflictsInBackgroundAsync()
{
    // Detection runs on the thread pool. The window-closed check after the await keeps closed
    // controls from being updated.
    var conflict = await Task.Run(VpnInstalledClientConflictDetector.Detect);
    if (_isWindowClosed) return;
    if (!string.IsNullOrWhiteSpace(conflict))
    {
        VpnOpenVpnConflictText.Text = VpnText(@"VpnOpenVpnConflict", conflict);
        VpnOpenVpnConflictPanel.Visibility = Visibility.Visible;
        // The automation name is set so assistive technology reads the conflict text.
        AutomationProperties.SetName(VpnOpenVpnConflictPanel, VpnOpenVpnConflictText.Text);
        AppendVpnLog(@"VpnLogOpenVpnConflict", conflict);
    }
}

    private async Task RefreshVpnIfEnabledAsync(bool waitForCompletion = false)
    {
        // Uses the same guards as OpenVpnAsync but does not navigate; the caller decides whether
        // to wait for the refresh to finish.
        if (!_vpnEnabled || !_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired) return;
        await RunVpnOperationAsync(cancellationToken => LoadVpnCoreAsync(cancellationToken), waitForCompletion, @"VpnProgressRefreshing");

    }

private async void OnOpenVpn(object sender, RoutedEventArgs e)
{
    await OpenVpnAsync();
}

    private async Task OpenVpnAsync()
    {

        if (!_vpnEnabled || !_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired) return;
        // Navigation stops if the Draw.io editor refuses to close, and QWS modules close before
        // the VPN module is activated and loaded.
        if (!await CloseDrawioEditorForNavigationAsync()) return;
        await CloseAllQwsAsync();
        ActivateVpnModule();
        await RunVpnOperationAsync(cancellationToken => LoadVpnCoreAsync(cancellationToken), progressTextKey: @"VpnProgressRefreshing");

    }

private async void OnRefreshVpn(object sender, RoutedEventArgs e)
{
    if (!_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired) return;
    AppendVpnLog(@"VpnLogValidatingProfiles");
    // A manual refresh also validates profile contents. The profile count is logged only when the
    // policy is Ready, a snapshot exists and validation happened.
    await RunVpnOperationAsync(async cancellationToken =>
    {
        await RefreshVpnCoreAsync(cancellationToken, validateProfileContents: true);
        if (_vpnPolicyState == VpnPolicyState.Ready && _vpnSnapshot is not null && _vpnContentsValidated)
        {
            AppendVpnLog(@"VpnLogProfilesValidated", _vpnSnapshot.Profiles.Count);
        }
    }, progressTextKey: @"VpnProgressValidating");
}

private async void OnCheckVpnConnection(object sender, RoutedEventArgs e)
{
if (_vpnDiagnostics is null || _vpnTunnel is null || !_viewModel.CanAccessVpn
    || _viewModel.IsAuthenticationRequired) return;
// When the tunnel is not connected, the check would attempt a connection, so the user must confirm
// it; the dialog defaults to No, and any answer but Yes cancels.
var requestDiagnosticAttempt = _vpnTunnel.Current.State != Sync.VpnTunnelState.Connected;
if (requestDiagnosticAttempt && MessageBox.Show(this, VpnText(@"VpnCheckAttemptPrompt"),
    VpnText(@"VpnCheckTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
    return;
await RunVpnOperationAsync(async cancellationToken =>
{
    var report = await RunVpnConnectionCheckAsync(requestDiagnosticAttempt, cancellationToken);
    var status = _vpnTunnel.Current.ServiceStatus;
    // The check line comes from the first step whose code is Tunnel; FirstOrDefault passes null if
    // there is no such step.
    var checkLine = VpnDiagnosticsCoordinator.ConnectionCheckLine(report.LocalCheck.Steps.FirstOrDefault(check => check.Code == VpnConnectionCheckId.Tunnel), status);
    CheckVpnText.Text = checkLine;
    AppendVpnLog(@"VpnLogHealthCheck", checkLine);
    SetVpnWarnings(status?.Warnings);
}, progressTextKey: @"VpnProgressCheckingConnection");
}

private async Task SaveVpnDiagnosticsAsync(VpnDiagnosticReport report, CancellationToken cancellationToken)
{
    // The default file name uses the report's creation time in the format yyyyMMdd-HHmmss with the
    // .qtcdiag extension.
    var dialog = new SaveFileDialog
    {
        Title = VpnText(@"VpnCheckSaveReport"), Filter = VpnText(@"VpnCheckDiagnosticFilter"),
        DefaultExt = ".qtcdiag", AddExtension = true,
        FileName = $"cylera-vpn-{report.CreatedAtUtc:yyyyMMdd-HHmmss}.qtcdiag"
    };
    // A cancelled dialog saves nothing and shows no message.
    if (dialog.ShowDialog(this) != true) return;
    await VpnDiagnosticsCoordinator.SaveAsync(report, dialog.FileName, cancellationToken);
    MessageBox.Show(this, VpnText(@"VpnCheckArchiveSaved"), VpnText(@"VpnCheckSaveReport"), MessageBoxButton.OK, MessageBoxImage.Information);
}

private async void OnEnrollVpn(object sender, RoutedEventArgs e)
{
    if (_vpnEnrollment is null || !_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired) return;
    await RunVpnOperationAsync(async cancellationToken =>
    {
        var response = await _vpnEnrollment.EnrollAsync(cancellationToken);
        AppendVpnLog(@"VpnLogDeviceEnrolled");
        SetVpnPrimaryStatus(VpnText(@"VpnEnrollmentCompleted"));
        // A server status of Disabled, matched without regard to case, sets the policy state and
        // skips the policy refresh that otherwise follows enrollment.
        if (string.Equals(response.Status, @"Disabled", StringComparison.OrdinalIgnoreCase))
        {
            SetVpnPolicyState(VpnPolicyState.Disabled);
            return;
        }
        await RefreshVpnCoreAsync(cancellationToken);
    }, progressTextKey: @"VpnProgressEnrolling");

}

private async void OnToggleVpn(object sender, RoutedEventArgs e)
{
    if (_vpnTunnel is null || !_viewModel.CanAccessVpn || _viewModel.IsAuthenticationRequired) return;
    var state = _vpnTunnel.Current.State;
    // While the service is recovering, waiting for network or waiting for authorization, a toggle
    // is treated as a disconnect request.
    var serviceRecovering = _vpnTunnel.Current.ServiceStatus?.RecoveryState is "recovering" or "waitingForNetwork" or "waitingForAuthorization";
    // Clicks are ignored while the tunnel is busy or disconnecting, unless the service is in one
    // of those recovery states.
    if (state is Sync.VpnTunnelState.Busy or Sync.VpnTunnelState.Disconnecting && !serviceRecovering) return;
    await RunVpnOperationAsync(async cancellationToken =>
    {
        await ToggleVpnConnectionAsync(serviceRecovering, cancellationToken);
        // Network monitoring follows whatever state the tunnel ends in after the toggle.
        if (_vpnTunnel.Current.State == Sync.VpnTunnelState.Connected) StartVpnNetworkMonitoring();
        else StopVpnNetworkMonitoring();
    }, progressTextKey: state == Sync.VpnTunnelState.Connected || serviceRecovering ? @"VpnProgressDisconnecting" : @"VpnProgressPreparing");
}

private async void OnVpnProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // Every selection of a published profile is saved as the preferred profile, including
    // selections made by code.
    if (VpnProfilesBox.SelectedItem is VpnPublishedProfile selectedProfile)
    {
        _selectedVpnProfileId = selectedProfile.ProfileId;
        _vpnProfilePreferences.Save(selectedProfile.ProfileId);
        VpnEngineText.Text = VpnEngineDisplayName(selectedProfile.Engine);
    }
    else { VpnEngineText.Text = "—"; }
    UpdateVpnButtons();
    // No switch happens during a programmatic selection update, while a switch is already running,
    // or when the presentation rule says the new profile needs no switch.
    if (_vpnProfileSelectionUpdateInProgress
        || VpnProfilesBox.SelectedItem is not VpnPublishedProfile newProfile
        || _vpnTunnel is null
        || _vpnProfileSwitchInProgress
        || !VpnProfileSelectionPresentation.ShouldSwitchProfile(
            _vpnTunnel.Current.State,
            _vpnTunnel.Current.ServiceStatus?.ActiveProfileId,
            newProfile.ProfileId,
            _vpnProfileSwitchInProgress))
    {
        return;
    }
    await SwitchVpnProfileAsync(newProfile);
}

private async Task SwitchVpnProfileAsync(VpnPublishedProfile selectedProfile)
{
    // The in-progress flag blocks overlapping switches, and the buttons are refreshed so they
    // reflect it.
    if (_vpnTunnel is null || _vpnProfileSwitchInProgress) return;
    _vpnProfileSwitchInProgress = true;
    UpdateVpnButtons();
    try {
    AppendVpnLog(@"VpnLogSwitchingProfile", selectedProfile.Name);
    try {
        // This call passes true so the operation is awaited to completion, and the profile name
        // fills the progress text.
        await RunVpnOperationAsync(async cancellationToken =>
        {
            await _vpnTunnel.SwitchProfileAsync(selectedProfile.ProfileId, cancellationToken);
            StartVpnNetworkMonitoring();
        }, true, @"VpnProgressSwitching", new object[] { selectedProfile.Name });
    } catch (OperationCanceledException) when (_vpnShutdown.IsCancellationRequested) { return; }
    } finally {
        // The finally block also runs after the shutdown return, so the flag is always cleared and
        // the buttons are refreshed.
        _vpnProfileSwitchInProgress = false;
        // If the switch failed, the previous profile stays active; restore the
        // visible selection to match it.
        if (_vpnTunnel?.Current is { State: Sync.VpnTunnelState.Connected, ServiceStatus.ActiveProfileId: { } activeProfileId }
            && _selectedVpnProfileId != activeProfileId)
        {
            SelectVpnProfile(activeProfileId);
        }
        UpdateVpnButtons();
    }
}

/// <summary>
/// Does nothing unless both the policy and tunnel coordinators exist. The validation flag goes to
/// both the policy refresh and the step that applies its result.
/// </summary>
private async Task RefreshVpnCoreAsync(CancellationToken cancellationToken, bool validateProfileContents = false)
{
    if (_vpnPolicy is null || _vpnTunnel is null) return;
    var policyResult = await _vpnPolicy.RefreshAsync(cancellationToken, validateProfileContents);
    await ApplyVpnPolicyResultAsync(policyResult, cancellationToken, validateProfileContents);
}
}
