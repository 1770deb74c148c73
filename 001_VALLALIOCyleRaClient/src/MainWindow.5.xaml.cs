/*
 * Reports the machine's USB device count to a collector, with retries, and drives the VPN module's
 * shared UI state: elapsed-time progress text, module switching, disconnection on sign-out or lost
 * permission, error-code text and byte or rate formatting, plus an elevated component-repair
 * script. The same partial holds the window constructor, which loads configuration once and passes
 * it to authentication, preferences, the view model, the draw.io realtime client and VPN setup.
 * OnLoaded runs startup in a fixed order: update check, network recovery alongside authentication,
 * connection monitoring, first service, then notifications. OnClosed undoes that wiring before
 * saving the layout and disposing the view model. Most remaining handlers pass the event straight
 * to the view model.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows.Shell;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts at most one background sync loop at a time. It does nothing when no collector
    /// registration exists or VPN shutdown has begun.
    /// </summary>
    private void ScheduleUsbCollectorRegistration()
    {
        // CompareExchange sets the flag from 0 to 1 only if it was 0. A non-zero result means a
        // loop is already running, so this call is dropped, not queued.
        if (_usbCollectorRegistration is null ||
            _vpnShutdown.IsCancellationRequested ||
            Interlocked.CompareExchange(ref _usbCollectorRegistrationInProgress, 1, 0) != 0)
        {
            return;
        }

        // The task is not awaited. The in-progress flag is cleared by the finally block of the
        // async method, not here.
        _ = SynchronizeUsbCollectorRegistrationAsync();
    }

    private async Task SynchronizeUsbCollectorRegistrationAsync()
    {
        try
        {
            // Last count that was successfully reported. The loop compares fresh counts against
            // this snapshot, not against the live field.
            var previous = Volatile.Read(ref _lastUsbCollectorDevices);
            // The first retry after a deferral waits 2 seconds, and every later retry waits 1
            // minute (set after the delay below).
            var retryDelay = TimeSpan.FromSeconds(2);
            while (!_vpnShutdown.IsCancellationRequested)
            {
                // The count is clamped into 0..MaximumReportedDevices. For example, a cap of 8 and
                // 11 connected devices reports 8, and a negative count reports 0.
                var current = Math.Clamp(UsbStatusProvider.GetCurrent().ConnectedCount, 0, UsbCollectorRegistration.MaximumReportedDevices);
                // No change since the last successful report, so nothing is sent. During retries
                // this also ends the loop if the count drifts back to the reported value.
                if (previous == current)
                {
                    return;
                }

                // The null-forgiving operator relies on ScheduleUsbCollectorRegistration having
                // checked the registration before starting this loop.
                var result = await _usbCollectorRegistration!.ReportAsync(current, _vpnShutdown.Token);
                if (result == UsbCollectorReportResult.Registered)
                {
                    // Clearing the flag lets a later deferral log the unavailable message again.
                    _usbCollectorRegistrationFailureLogged = false;
                    AppendVpnLog("VpnLogUsbMonitoringRegistered");
                }
                else if (result == UsbCollectorReportResult.Deferred && !_usbCollectorRegistrationFailureLogged)
                {
                    // Only the first deferral in a series is logged, so one-minute retries don't
                    // flood the VPN log.
                    _usbCollectorRegistrationFailureLogged = true;
                    AppendVpnLog("VpnLogUsbMonitoringUnavailable");
                }
                // Any result other than Deferred is final for this count, and only Deferred leads
                // to a retry.
                if (result != UsbCollectorReportResult.Deferred)
                {
                    // The new count is stored only if the field still holds the snapshot taken at
                    // the start, so a value written meanwhile is not overwritten.
                    Interlocked.CompareExchange(ref _lastUsbCollectorDevices, current, previous);
                    return;
                }
                // Cancelling the shutdown token throws OperationCanceledException here, which the
                // empty catch absorbs to end the loop quietly.
                await Task.Delay(retryDelay, _vpnShutdown.Token);
                retryDelay = TimeSpan.FromMinutes(1);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Always releases the flag, even after cancellation or an early return, so the next
            // schedule call can start a loop.
            Interlocked.Exchange(ref _usbCollectorRegistrationInProgress, 0);
        }
    }

    /// <summary>
    /// Without restart, the existing start time is kept, so elapsed time counts from the first step
    /// of a multi-step operation while only the message changes.
    /// </summary>
    private void SetVpnProgress(string key, bool restart, params object[] arguments)
    {
        if (restart || _vpnProgressStartedAt is null)
        {
            _vpnProgressStartedAt = DateTimeOffset.UtcNow;
        }
        _vpnProgressMessage = VpnText(key, arguments);
        VpnOperationProgressPanel.Visibility = Visibility.Visible;
        UpdateVpnProgressElapsed();
    }

    private void UpdateVpnProgressElapsed()
    {
        // Nothing is rendered until both a start time and a message exist.
        if (_vpnProgressStartedAt is not { } start || string.IsNullOrWhiteSpace(_vpnProgressMessage))
        {
            return;
        }

        // Whole seconds, truncated and clamped at 0 if the clock moves backwards. For example,
        // 12.8 s shows as 12.
        var elapsed = Math.Max(0, (int)(DateTimeOffset.UtcNow - start).TotalSeconds);
        VpnOperationProgressText.Text = VpnText("VpnProgressElapsed", _vpnProgressMessage, elapsed);
        // The automation name mirrors the visible text, so screen readers announce the same
        // progress.
        AutomationProperties.SetName(VpnOperationProgressPanel, VpnOperationProgressText.Text);
    }

    /// <summary>
    /// Stops the draw.io access timer because its host is hidden. It then shows only the VPN host
    /// and navigation and marks the VPN button as the single active one.
    /// </summary>
    private void ActivateVpnModule()
    {
        _drawioAccessValidationTimer.Stop();
        BankingModuleHost.Visibility = Visibility.Collapsed;
        DrawioModuleHost.Visibility = Visibility.Collapsed;
        QwsModuleHost.Visibility = Visibility.Collapsed;
        VpnModuleHost.Visibility = Visibility.Visible;
        BankingModuleNavigation.Visibility = Visibility.Collapsed;
        QwsTreasuryModuleNavigation.Visibility = Visibility.Collapsed;
        QwsLegalModuleNavigation.Visibility = Visibility.Collapsed;
        DrawioModuleNavigation.Visibility = Visibility.Collapsed;
        VpnModuleNavigation.Visibility = Visibility.Visible;
        BankingModuleButton.Background = InactiveModuleBrush; QwsTreasuryModuleButton.Background = InactiveModuleBrush;
        QwsLegalModuleButton.Background = InactiveModuleBrush;
        DrawioModuleButton.Background = InactiveModuleBrush;
        VpnModuleButton.Background = ActiveModuleBrush;
    }

    /// <summary>
    /// Disconnects the tunnel before clearing the policy. If either step throws one of the filtered
    /// exceptions, the later steps are skipped, including clearing the snapshot and profile list.
    /// Other exceptions propagate.
    /// </summary>
    private async Task DisconnectVpnForSignOutAsync()
    {
        try
        {
            if (_vpnTunnel is not null)
            {
                await _vpnTunnel.DisconnectAsync(_vpnShutdown.Token);
            }
            if (_vpnPolicy is not null)
            {
                await _vpnPolicy.ClearAsync(_vpnShutdown.Token);
            }
            _vpnSnapshot = null;
            VpnProfilesBox.ItemsSource = null;
        }
        catch (Exception exception) when (exception is VpnServiceClientException or OperationCanceledException)
        {
            // Sign-out remains best effort when the administrative service is unreachable.
        }
    }

    /// <summary>
    /// Does nothing when VPN is disabled. Otherwise it tears down the tunnel and policy inside
    /// RunVpnOperationAsync, then clears all per-user VPN selection and validation state, hides the
    /// module and marks the policy inactive.
    /// </summary>
    private async Task RevokeVpnAccessAsync()
    {
        if (!_vpnEnabled)
        {
            return;
        }
        await RunVpnOperationAsync(async cancellationToken =>
        {
            if (_vpnTunnel is not null)
            {
                // The snapshot returned by DisconnectAsync is applied first, so the UI shows the
                // disconnected tunnel before the policy is cleared.
                ApplyTunnelSnapshot(await _vpnTunnel.DisconnectAsync(cancellationToken), false, false);
            }
            if (_vpnPolicy is not null)
            {
                await _vpnPolicy.ClearAsync(cancellationToken);
            }
            _vpnSnapshot = null;
            _selectedVpnProfileId = null;
            _vpnContentsValidated = false;
            VpnProfilesBox.ItemsSource = null;
            VpnLeaseText.Text = string.Empty;
            VpnModuleHost.Visibility = Visibility.Collapsed;
            ResetVpnMonitoring();
            AppendVpnLog("VpnLogAccessRevoked");
            SetVpnPolicyState(VpnPolicyState.Inactive, null);
        }, true, "VpnProgressRefreshing");
    }

    /// <summary>
    /// When access is granted, VPN data is refreshed. When it is lost, VPN is revoked and banking
    /// is shown if allowed; with neither permission, no module is activated here.
    /// </summary>
    private async Task HandleVpnPermissionChangedAsync()
    {
        if (_viewModel.CanAccessVpn)
        {
            await RefreshVpnIfEnabledAsync(false);
        }
        else
        {
            await RevokeVpnAccessAsync();
            if (_viewModel.CanAccessBanking)
            {
                ActivateBankingModule();
            }
        }
    }

    /// <summary>
    /// Event handlers are removed and timers and monitoring stopped before the shutdown token is
    /// cancelled. Cancelling ends the USB sync loop and any work waiting on that token, and the
    /// HTTP clients are disposed last.
    /// </summary>
    private void DisposeVpn()
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnClientPowerModeChanged;
        StopVpnNetworkMonitoring();
        _vpnStatusTimer.Stop();
        if (_vpnTunnel is not null)
        {
            _vpnTunnel.StateChanged -= OnVpnTunnelStateChanged;
        }
        _vpnShutdown.Cancel();
        _vpnBrokerHttpClient?.Dispose();
        _vpnControlPlaneHttpClient?.Dispose();
        _vpnProfileHttpClient?.Dispose();
        _usbCollectorHttpClient?.Dispose();
    }

    /// <summary>
    /// Only service exceptions expose their own code. Every other exception maps to
    /// "operation_failed", and its details are not passed on.
    /// </summary>
    private static string SanitizeVpnError(Exception exception) =>
        exception is VpnServiceClientException service ? service.ErrorCode : "operation_failed";

    private string VpnText(string key, params object[] arguments) =>
        App.LocalizationService.Localization.Get(key, arguments);

    /// <summary>
    /// Two pairs of codes share one message each: the two policy-expiry codes, and the engine and
    /// service not-running codes.
    /// </summary>
    private string VpnErrorText(string errorCode) =>
        errorCode switch
        {
            "recovery_policy_expired" or "policy_expired" => VpnText("VpnErrorRecoveryPolicyExpired"),
            "recovery_failed_internet_released" => VpnText("VpnErrorRecoveryReleased"),
            "profile_content_unavailable" => VpnText("VpnErrorProfileContentUnavailable"),
            "profile_content_redirected" => VpnText("VpnErrorProfileContentRedirected"),
            "profile_content_invalid" => VpnText("VpnErrorProfileContentInvalid"),
            "profile_validation_sync_failed" => VpnText("VpnErrorProfileValidationSyncFailed"),
            "profile_refresh_failed" => VpnText("VpnErrorProfileRefreshFailed"),
            "service_still_running" => VpnText("VpnErrorProfileSwitchStopFailed"),
            "active_profile_mismatch" => VpnText("VpnErrorActiveProfileMismatch"),
            "profile_switch_failed" => VpnText("VpnErrorProfileSwitchFailed"),
            "engine_not_running" or "service_not_running" => VpnText("VpnErrorEngineNotRunning"),
            "tun_interface" => VpnText("VpnErrorTunInterface"),
            "tun_address" => VpnText("VpnErrorTunAddress"),
            "openvpn_tunnel" => VpnText("VpnErrorOpenVpnTunnel"),
            "connection_not_ready" => VpnText("VpnErrorConnectionNotReady"),
            // Preserve diagnostic-only codes instead of collapsing them into a
            // generic message that hides their specific cause.
            _ => errorCode
        };

    /// <summary>
    /// OpenVPN detection is delegated to VpnEngines. "singBox" is matched ignoring case, and any
    /// other value, null included, shows the unknown-engine text.
    /// </summary>
    private string VpnEngineDisplayName(string? engine) =>
        VpnEngines.IsOpenVpn(engine)
            ? VpnText("VpnEngineOpenVpn")
            : string.Equals(engine, "singBox", StringComparison.OrdinalIgnoreCase)
                ? VpnText("VpnEngineSingBox")
                : VpnText("VpnEngineUnknown");

    /// <summary>
    /// Negative values are clamped to 0, and binary units are used with one decimal. For example,
    /// 1536 gives "1.5 KiB", 1023 gives "1023 B", and 3221225472 gives "3.0 GiB".
    /// </summary>
    private static string FormatVpnBytes(long value)
    {
        var bytes = Math.Max(0L, value);
        return bytes switch
        {
            >= 1024L * 1024L * 1024L => $"{bytes / (1024D * 1024D * 1024D):0.0} GiB",
            >= 1024L * 1024L => $"{bytes / (1024D * 1024D):0.0} MiB",
            >= 1024L => $"{bytes / 1024D:0.0} KiB",
            _ => $"{bytes} B"
        };
    }

    /// <summary>
    /// NaN and infinities become 0. Below 1024 the rate is rounded to whole bytes, so 512.6 gives
    /// "513 B/s" and 2097152 gives "2.0 MiB/s".
    /// </summary>
    private static string FormatVpnRate(double bytesPerSecond)
    {
        var bytes = double.IsFinite(bytesPerSecond) ? Math.Max(0D, bytesPerSecond) : 0D;
        return bytes switch
        {
            >= 1024D * 1024D * 1024D => $"{bytes / (1024D * 1024D * 1024D):0.0} GiB/s",
            >= 1024D * 1024D => $"{bytes / (1024D * 1024D):0.0} MiB/s",
            >= 1024D => $"{bytes / 1024D:0.0} KiB/s",
            _ => $"{bytes:0} B/s"
        };
    }

    /// <summary>
    /// Accepts only the two whitelisted component tags, which are then placed into the script
    /// arguments. It ignores clicks while a repair runs or while another operation holds the VPN
    /// gate.
    /// </summary>
    private async void OnRepairVpnComponents(object sender, RoutedEventArgs e)
    {
        if (_vpnRepairInProgress || sender is not Button { Tag: string component } ||
            component is not ("OpenVPN" or "VLESS"))
        {
            return;
        }
        // A zero timeout returns false at once instead of waiting behind another VPN operation, so
        // the click is dropped.
        if (!await _vpnGate.WaitAsync(0))
        {
            return;
        }
        _vpnRepairInProgress = true;
        // Both repair buttons are disabled together, because only one repair may run.
        VpnRepairOpenVpnButton.IsEnabled = VpnRepairVlessButton.IsEnabled = false;
        SetVpnBusy(true);
        try
        {
            VpnRepairStatusText.Text = VpnText("VpnRepairRunning", component);
            var script = Path.Combine(AppContext.BaseDirectory, "Support", "repair-vpn-components.ps1");
            if (!File.Exists(script))
            {
                // A missing script is handled by the generic catch and shows the repair-failed
                // message.
                throw new FileNotFoundException();
            }
            if (_vpnTunnel is not null)
            {
                // The tunnel is disconnected before the script changes its components.
                // CancellationToken.None keeps a shutdown from interrupting this step.
                await _vpnTunnel.DisconnectAsync(CancellationToken.None);
            }
            // UseShellExecute must be true for the "runas" verb to request elevation. A null
            // process result is treated as a failure.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script +
                            "\" -Component " + component,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException();
            await process.WaitForExitAsync();
            // Any non-zero exit code from the script counts as a failed repair.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException();
            }
            VpnRepairStatusText.Text = VpnText("VpnRepairDone", component);
            AppendVpnLogMessage(VpnRepairStatusText.Text);
            if (_vpnTunnel is not null)
            {
                // Refreshes the tunnel state after the repair so the UI reflects the repaired
                // components.
                var snapshot = await _vpnTunnel.RefreshAsync(CancellationToken.None);
                ApplyTunnelSnapshot(snapshot, false, false);
            }
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Win32 error 1223 means the user cancelled the elevation prompt. A cancellation is
            // shown but not logged, unlike a failure.
            VpnRepairStatusText.Text = VpnText("VpnRepairCancelled");
        }
        catch (Exception)
        {
            VpnRepairStatusText.Text = VpnText("VpnRepairFailed");
            AppendVpnLogMessage(VpnRepairStatusText.Text);
        }
        finally
        {
            _vpnRepairInProgress = false;
            VpnRepairOpenVpnButton.IsEnabled = VpnRepairVlessButton.IsEnabled = true;
            SetVpnBusy(false);
            // The gate is released last. It is reached only after WaitAsync succeeded, so each
            // release matches one acquire.
            _vpnGate.Release();
        }
    }

    /// <summary>
    /// InitializeComponent must run first so that the XAML-defined icon and controls exist. The
    /// loaded configuration and the Entra service are shared by the view model, the draw.io
    /// realtime client and InitializeVpn.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The original icon is kept so it can be restored after the connected-VPN icon is shown.
        _defaultWindowIcon = Icon;
        _connectedVpnWindowIcon = CreateConnectedVpnWindowIcon(_defaultWindowIcon);
        _connectedVpnTaskbarOverlay = CreateConnectedVpnTaskbarOverlay();
        TaskbarItemInfo = new TaskbarItemInfo();
        var configuration = ClientConfiguration.Load();
        _drawioProfilePartition = CreateDrawioProfilePartition(configuration.Entra.TenantId);
        var entra = new EntraAuthenticationService(configuration.Entra);
        var securityPreferences = new ClientSecurityPreferenceService(configuration.Security.ClipboardClearSeconds);
        var layoutPreferences = new ClientLayoutPreferenceService();
        // Saved sizes are capped to the current work area. For example, a saved width of 2000 on a
        // 1920-wide work area opens at 1920.
        Width = Math.Min(layoutPreferences.Settings.WindowWidth, SystemParameters.WorkArea.Width);
        Height = Math.Min(layoutPreferences.Settings.WindowHeight, SystemParameters.WorkArea.Height);
        if (layoutPreferences.Settings.IsWindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        _viewModel = new MainWindowViewModel(
            configuration,
            entra,
            App.LocalizationService.Localization,
            securityPreferences,
            layoutPreferences);
        // Realtime events are subscribed before any connection is made, so no state or revocation
        // events are missed.
        _drawioRealtimeClient = new DrawioRealtimeClient(new Uri(configuration.Api.BaseUrl), entra);
        _drawioRealtimeClient.StateChanged += OnDrawioRealtimeStateChangedAsync;
        _drawioRealtimeClient.PresenceChanged += OnDrawioPresenceChangedAsync;
        _drawioRealtimeClient.OperationsChanged += OnDrawioOperationsChangedAsync;
        _drawioRealtimeClient.AccessRevoked += OnDrawioRealtimeAccessRevokedAsync;
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        InitializeVpn(configuration, entra);
        InitializeApplicationNotifications();
        InitializeProblemReporting();
        _updateCheckTimer.Tick += OnBackgroundUpdateCheck;
    }

    /// <summary>
    /// Only indices 0 (Russian) and 1 (English) are accepted. Re-selecting the current language
    /// does nothing.
    /// </summary>
    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not ComboBox { SelectedIndex: >= 0 and <= 1 } languageSelector ||
            languageSelector.SelectedIndex == viewModel.CurrentLanguageIndex)
        {
            return;
        }

        var language = languageSelector.SelectedIndex == 1
            ? ClientLanguage.English
            : ClientLanguage.Russian;
        // The localization service switches first, and its result is passed to the view model. The
        // draw.io header is then refreshed, because it is not bound to the view model.
        viewModel.SetLanguage(language, App.LocalizationService.SetLanguage(language));
        UpdateDrawioEditorHeader();
    }

    private async void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        await _viewModel.OpenSettingsAsync();
    }

    private async void OnOpenBankingSettings(object sender, RoutedEventArgs e)
    {
        await _viewModel.OpenModuleSettingsAsync(ClientModuleSettingsSection.BankingAccess);
    }

    private void OnCloseModuleSettings(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseModuleSettings();
    }

    private void OnModuleSettingsOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.CloseModuleSettings();
    }

    private async void OnOpenNotifications(object sender, RoutedEventArgs e)
    {
        await _viewModel.OpenNotificationsAsync();
    }

    private void OnCloseNotifications(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseNotifications();
    }

    private void OnNotificationsOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.CloseNotifications();
    }

    /// <summary>
    /// After the view model clears its notifications, locally held VPN entries are removed too,
    /// then notifications are polled again to resynchronize.
    /// </summary>
    private async void OnClearNotifications(object sender, RoutedEventArgs e)
    {
        await _viewModel.ClearAllNotificationsAsync();
        _applicationNotifications.RemoveModule("vpn");
        await PollApplicationNotificationsAsync();
    }

    private void OnCloseSettings(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseSettings();
    }

    private void OnSettingsOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        _viewModel.CloseSettings();
    }

    /// <summary>
    /// Marks the event handled so the mouse-down stops bubbling to ancestor elements.
    /// </summary>
    private void OnModalPanelMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void OnSaveSecuritySettings(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveSecuritySettings();
    }

    private void OnResetSecuritySettings(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetSecuritySettings();
    }

    /// <summary>
    /// The path to copy comes from the button's Tag. A busy clipboard raises ExternalException,
    /// which is reported instead of crashing.
    /// </summary>
    private void OnCopyKasperskyPath(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not string text)
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
            KasperskyActionStatusText.Text = App.LocalizationService.Localization.Get("KasperskyPathCopied");
        }
        catch (ExternalException)
        {
            KasperskyActionStatusText.Text = App.LocalizationService.Localization.Get("KasperskyClipboardBusy");
        }
    }

    /// <summary>
    /// The confirmation defaults to No. A clipboard failure does not stop the launch attempt, but
    /// its status text is overwritten by the launch result below.
    /// </summary>
    private void OnMakeKasperskyExclusions(object sender, RoutedEventArgs e)
    {
        var localization = App.LocalizationService.Localization;
        var title = localization.Get("KasperskyMakeExclusionsTitle");
        if (MessageBox.Show(
                this,
                localization.Get("KasperskyMakeExclusionsConfirmation"),
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Clipboard.SetText("C:\\Program Files\\VALLALIO.CyleRa\\");
        }
        catch (ExternalException)
        {
            KasperskyActionStatusText.Text = localization.Get("KasperskyClipboardBusy");
        }

        // If the installed interface cannot be opened, the vendor support page is opened in the
        // browser, and the status reports that the product was not found.
        if (KasperskyExclusionsLauncher.TryOpenInstalledInterface())
        {
            KasperskyActionStatusText.Text = localization.Get("KasperskyOpened");
        }
        else
        {
            try
            {
                SafeBrowserLauncher.Open("https://support.kaspersky.com/kes-for-windows/12.12/128356", null);
                KasperskyActionStatusText.Text = localization.Get("KasperskyNotFound");
            }
            catch (InvalidOperationException)
            {
                KasperskyActionStatusText.Text = localization.Get("KasperskyLaunchFailed");
            }
        }
    }

    /// <summary>
    /// Closes notifications, opens settings, then scrolls at Loaded priority so the update section
    /// has been laid out before BringIntoView runs.
    /// </summary>
    private async void OnGoToUpdate(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseNotifications();
        await _viewModel.OpenSettingsAsync();
        await Dispatcher.InvokeAsync(SettingsUpdateSection.BringIntoView, DispatcherPriority.Loaded);
    }

    private async void OnCheckForUpdate(object sender, RoutedEventArgs e)
    {
        await OfferUpdateAsync(await _viewModel.CheckForUpdateAsync());
    }

    /// <summary>
    /// Yielding at Render priority lets the window paint before startup work. Network recovery runs
    /// alongside the first authentication attempt, and authentication is retried once only if it is
    /// still required and recovery reports success.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await Dispatcher.Yield(DispatcherPriority.Render);
        _updateCheckTimer.Start();
        _ = _viewModel.CheckForUpdateInBackgroundAsync();
        var recovery = RecoverStartupNetworkAsync();
        await _viewModel.InitializeAuthenticationAsync();
        if (_viewModel.IsAuthenticationRequired && await recovery)
        {
            await _viewModel.InitializeAuthenticationAsync();
        }
        await _viewModel.StartConnectionMonitorAsync();
        await InitializeAuthorizedServicesAsync();
        await PollApplicationNotificationsAsync();
    }

    /// <summary>
    /// The flag stays false until the first accessible service has opened, and it is never set when
    /// authentication is still required.
    /// </summary>
    private async Task InitializeAuthorizedServicesAsync()
    {
        _startupServicesInitialized = false;
        if (_viewModel.IsAuthenticationRequired)
        {
            return;
        }

        await OpenFirstAccessibleServiceAsync();
        _startupServicesInitialized = true;
        _viewModel.BeginAuthorizedModuleLoadingInBackground();
    }

    /// <summary>
    /// The message hook is added here because the window handle exists only once the source is
    /// initialized.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(OnWindowMessage);
    }

    /// <summary>
    /// Teardown runs before the layout is saved: problem reporting, timers, QWS sessions, draw.io
    /// and VPN. For a window that is not in the normal state, RestoreBounds is saved, so a
    /// maximized window keeps its pre-maximize size and the maximized flag.
    /// </summary>
    private async void OnClosed(object sender, EventArgs e)
    {
        _isWindowClosed = true;
        DisposeProblemReporting();
        _notificationTimer.Stop();
        _updateCheckTimer.Stop();
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        CloseMatrixPreparationMenu();
        CancelAllPendingQwsLaunches();
        await CloseAllQwsAsync();
        CloseDrawioForRevocation(withdrewAccess: false);
        await _drawioRealtimeClient.DisposeAsync();
        DisposeVpn();
        _windowSource?.RemoveHook(OnWindowMessage);
        _windowSource = null;
        var restoreBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        _viewModel.SaveLayoutPreferences(
            restoreBounds.Width,
            restoreBounds.Height,
            WindowState == WindowState.Maximized);
        _viewModel.Dispose();
    }

    /// <summary>
    /// The QWS entry identifier comes from the button's Tag, and buttons without a string tag are
    /// ignored.
    /// </summary>
    private async void OnOpenQws(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string entry)
        {
            return;
        }

        await OpenQwsModuleAsync(entry);
    }
}
