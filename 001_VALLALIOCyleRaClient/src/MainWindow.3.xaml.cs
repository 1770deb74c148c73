/*
 * Runs the draw.io, notification, network-recovery and problem-reporting parts of the main window.
 * The notification timer calls PollApplicationNotificationsAsync on each tick, which does three
 * things in order: it syncs the notification session to the current account, opens any queued
 * activation target, and polls the draw.io inbox. The inbox poll may reload the catalogue and
 * publish Windows toasts. Boolean fields such as _drawioInboxPolling and
 * _notificationActivationOpening act as re-entry guards and are cleared in finally blocks.
 * _networkRecoveryGate makes startup tunnel recovery and the manual internet-recovery button run
 * one at a time.
 */
using VALLALIO.CyleRa.Client.Diagnostics;
using VALLALIO.CyleRa.Client.Startup;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Contracts;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// The sharing policy is checked again at click time from the open diagram's role and archived
    /// state, not taken from the header button's enabled state.
    /// </summary>
    async void OnManageOpenDrawioSharing(object sender, RoutedEventArgs e)
    {
        // The field is read once into a local, so the check and the awaited call use the same
        // diagram object.
        var selectedDiagram = _openDrawioDiagram;
        if (selectedDiagram is not null && DrawioClientPolicy.CanManageSharing(
            selectedDiagram.AccessRole,
            selectedDiagram.Archived,
            _viewModel.CanManageDrawioPermissions))
        {
            await ManageDrawioSharingAsync(selectedDiagram.Id, selectedDiagram.Name);
        }
    }

    void OnShowDrawioParticipants(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
            return;
        // Setting PlacementTarget anchors the menu to the button, because it is opened from code
        // and not by a right-click.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    void UpdateDrawioEditorHeader()
    {
        var diagram = _openDrawioDiagram;
        if (diagram is null)
            return;
        var loc = App.LocalizationService.Localization;
        DrawioEditorDiagramName.Text = diagram.Name;
        // The metadata text combines the owner name, a role label, the current version and a
        // saved/unsaved label chosen from _drawioDirty. The role label's key is "DrawioRole"
        // followed by the role, so a role that formats as Editor looks up "DrawioRoleEditor".
        DrawioEditorMetadata.Text = loc.Get("DrawioEditorMetadata",
            _viewModel.DrawioOwnerName(diagram.Id, diagram.AccessRole),
            loc.Get($"DrawioRole{diagram.AccessRole}"),
            diagram.CurrentVersion,
            loc.Get(_drawioDirty ? "DrawioHeaderUnsaved" : "DrawioHeaderSaved"));
        // Uses the same policy inputs as OnManageOpenDrawioSharing, so the button state matches
        // what a click would allow.
        DrawioEditorSharingButton.IsEnabled = DrawioClientPolicy.CanManageSharing(
            diagram.AccessRole,
            diagram.Archived,
            _viewModel.CanManageDrawioPermissions);
    }

    void StartDrawioAccessValidation()
    {
        // The Tick handler is attached only once. Without the flag, each restart would add another
        // handler and validation would run several times per tick.
        if (!_drawioAccessValidationTimerInitialized)
        {
            _drawioAccessValidationTimer.Tick += OnDrawioAccessValidationTick;
            _drawioAccessValidationTimerInitialized = true;
        }

        _drawioAccessValidationTimer.Start();
    }

    async void OnViewDrawioHistory(object sender, RoutedEventArgs e)
    {
        // Works on the diagram selected in the catalogue, which need not be the one open in the
        // editor.
        var selected = _viewModel.SelectedDrawioDiagram;
        if (selected is null)
            return;
        try
        {
            var versions = await _viewModel.GetDrawioHistoryAsync(selected.Id);
            new DrawioHistoryDialog(selected.Name, versions) { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        {
            // Passes true so that a 403 or 404 is treated as lost access and closes the editor,
            // not shown as a warning.
            HandleDrawioOperationError(exception, "DrawioHistoryFailed", true);
        }
    }

    string? PromptForDrawioName(string titleKey, string initialName = "")
    {
        var dialog = new DrawioNameDialog(App.LocalizationService.Localization.Get(titleKey), initialName) { Owner = this };
        // ShowDialog returns a nullable bool; only true counts as accepted, and null is returned
        // for cancel or close.
        return dialog.ShowDialog() == true ? dialog.DiagramName : null;
    }

    async Task NotifyCatalogConflictAndReloadAsync()
    {
        // The warning is modal, so the catalogue reloads only after the user dismisses it.
        MessageBox.Show(this, App.LocalizationService.Localization.Get("DrawioCatalogConflict"),
            App.LocalizationService.Localization.Get("DrawioConflictTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        await ReloadDrawioCatalogAsync();
    }

    void HandleDrawioOperationError(Exception exception, string messageKey, bool revokeOnForbidden = false)
    {
        // A 401 always closes the editor as revoked. A 403 or 404 does so only when the caller
        // opts in; all other errors set the catalogue status and show a warning.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } ||
            revokeOnForbidden && exception is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound })
        {
            CloseDrawioForRevocation(true);
            return;
        }
        _viewModel.SetDrawioCatalogStatus(messageKey);
        MessageBox.Show(this, App.LocalizationService.Localization.Get(messageKey), "Draw.io",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    async Task PollDrawioInboxAsync()
    {
        // Skips this call if a poll is already running or the window has closed. The flag is
        // cleared in finally, so an exception cannot leave polling blocked.
        if (_drawioInboxPolling || _isWindowClosed)
            return;

        _drawioInboxPolling = true;
        try
        {
            var inbox = await _viewModel.RefreshDrawioInboxAsync();
            // The catalogue is a set of (Id, name, role) tuples. Any added, removed, renamed or
            // re-roled share makes the sets differ, which triggers a reload only if the catalogue
            // panel is visible and not already loading.
            var catalogue = inbox
                .Select(item => (item.Id, item.DiagramName, item.Role))
                .ToHashSet();
            if (!_drawioInboxCatalogue.SetEquals(catalogue) &&
                _viewModel.CanAccessDrawio &&
                DrawioModuleHost.Visibility == Visibility.Visible &&
                DrawioCatalogPanel.Visibility == Visibility.Visible &&
                !_viewModel.IsDrawioCatalogLoading)
            {
                await _viewModel.LoadDrawioCatalogAsync();
            }
            // An item counts as unread only while it is neither seen nor dismissed.
            var activeUnread = inbox
                .Where(item => !item.IsSeen && !item.IsDismissed)
                .Select(item => item.Id)
                .ToHashSet();
            // ToArray takes a snapshot because the set is changed inside the loop. Each Windows
            // notification whose item is no longer unread is removed by its Id in "N" format (32
            // hex digits, no hyphens).
            foreach (var obsoleteId in _drawioWindowsItems.Where(id => !activeUnread.Contains(id)).ToArray())
            {
                _applicationNotifications.Remove("drawio", obsoleteId.ToString("N"));
                _drawioWindowsItems.Remove(obsoleteId);
            }
            // The new set is stored even when the reload was skipped. A change noticed while the
            // panel was hidden will therefore not cause a reload on a later poll.
            _drawioInboxCatalogue = catalogue;
            UpdateDrawioEditorHeader();
            // Cleanup and the header refresh above still run; only claiming and showing new toasts
            // stops when access, sign-in or the sharing preference forbid it.
            if (!_viewModel.CanAccessDrawio
                || _viewModel.IsAuthenticationRequired
                || !_applicationNotifications.Preferences.Allows("drawio", "sharing"))
            {
                return;
            }
            var unread = await _viewModel.ClaimDrawioToastsAsync();
            foreach (var item in unread)
                ShowDrawioToast(item);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
        }
        finally
        {
            // HttpRequestException, OperationCanceledException and InvalidOperationException are
            // swallowed, so a failed poll just waits for the next timer tick.
            _drawioInboxPolling = false;
        }
    }

    void ShowDrawioToast(DrawioInboxItemDto item)
    {
        var localization = App.LocalizationService.Localization;
        // The notification's Id is the inbox item Id, but its target carries DiagramId. It expires
        // after seven days and goes only to the Windows channel.
        var result = _applicationNotifications.Publish(new ApplicationNotification(item.Id, "drawio", "sharing",
            localization.Get("DrawioShareNotificationTitle"),
            localization.Get("DrawioShareNotificationMessage", item.SharedBy, item.DiagramName, localization.Get($"DrawioRole{item.Role}")),
            DateTimeOffset.UtcNow.AddDays(7), NotificationChannels.Windows,
            new NotificationTarget("drawio", item.DiagramId, null), null), DateTimeOffset.UtcNow);
        // Only delivered items are tracked, so the obsolete-item cleanup in PollDrawioInboxAsync
        // removes only notifications that were actually shown.
        if (result != NotificationDelivery.Delivered)
            return;
        _drawioWindowsItems.Add(item.Id);
    }

    async void OnDrawioScopeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && DataContext is not null)
        {
            // The scope index is stored whenever a DataContext exists, even before the window has
            // loaded.
            _viewModel.DrawioScopeIndex = comboBox.SelectedIndex;
        }
        // No reload during startup, while a load is running, or while the catalogue or module is
        // hidden.
        if (!IsLoaded
            || DataContext is null
            || _viewModel.IsDrawioCatalogLoading
            || DrawioCatalogPanel.Visibility != Visibility.Visible
            || DrawioModuleHost.Visibility != Visibility.Visible)
        {
            return;
        }

        // Reloads only when the shared view is active.
        if (_viewModel.ShowSharedDrawio)
            await ReloadDrawioCatalogAsync();
    }

    async void OnShowNewDrawioShares(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsDrawioCatalogLoading)
            return;
        // If the shared view is already showing, the catalogue is reloaded; otherwise the view is
        // switched to shared without a direct reload here.
        if (_viewModel.ShowSharedDrawio)
            await ReloadDrawioCatalogAsync();
        else
            _viewModel.ShowSharedDrawio = true;
    }

    async void OnOpenModuleNotification(object sender, RoutedEventArgs e)
    {
        // The property pattern only matches a notification view model that has a non-null Target.
        if (sender is FrameworkElement { DataContext: ClientNotificationViewModel { Target: { } target } })
            await OpenNotificationTargetAsync(target);
    }

    async Task OpenDrawioFromNotificationAsync(Guid id)
    {
        // Guards against opening twice. The flag is cleared in finally whether the open succeeds,
        // aborts or throws.
        if (_drawioNotificationOpening || _isWindowClosed)
            return;
        _drawioNotificationOpening = true;
        try
        {
            // Stops if the user cannot access draw.io or the current editor does not close for
            // navigation.
            if (!_viewModel.CanAccessDrawio || !await CloseDrawioEditorForNavigationAsync())
                return;
            if (!IsVisible)
                Show();
            if (WindowState == WindowState.Minimized)
                SystemCommands.RestoreWindow(this);
            Activate();
            _viewModel.CloseNotifications();
            // The inbox is refreshed and the diagram fetched before other windows are closed, so a
            // failed fetch leaves the current views in place.
            await _viewModel.RefreshDrawioInboxAsync();
            var diagram = await _viewModel.GetDrawioDiagramAsync(id);
            await CloseAllQwsAsync();
            ActivateDrawioModule();
            await OpenDrawioEditorAsync(diagram);
        }
        catch (Exception ex)
        {
            // revokeOnForbidden is left false here, so a 403 or 404 shows the operation-failed
            // warning; only a 401 closes the editor.
            HandleDrawioOperationError(ex, "DrawioOperationFailed");
        }
        finally
        {
            _drawioNotificationOpening = false;
        }
    }

    void OnClientPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs args)
    {
        if (args.Mode != Microsoft.Win32.PowerModes.Resume)
            return;
        // Combines bursts of resume events into one. Only the call that swaps 0 to 1 schedules
        // work, and the flag returns to 0 after that work finishes.
        if (Interlocked.Exchange(ref _resumeUiPending, 1) != 0)
            return;
        // Runs on the UI thread; the returned operation is discarded deliberately.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (_isWindowClosed)
                    return;
                _viewModel.WakeConnectionMonitor();
                // Re-authenticates only when authentication is required and no sign-in is already
                // in progress.
                if (_viewModel.IsAuthenticationRequired && !_viewModel.IsSigningIn)
                {
                    await _viewModel.InitializeAuthenticationAsync();
                    await InitializeAuthorizedServicesAsync();
                }
            }
            finally
            {
                Interlocked.Exchange(ref _resumeUiPending, 0);
            }
        });
    }

    async Task<bool> RecoverStartupNetworkAsync()
    {
        if (!_vpnEnabled)
            return false;
        // Cancels when the VPN shuts down or after 8 seconds, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_vpnShutdown.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            // Waiting on the gate counts against the same 8-second deadline, and the gate is
            // released in finally.
            await _networkRecoveryGate.WaitAsync(deadline.Token);
            try
            {
                // The result comes from ReleaseUnhealthyTunnelAsync, which is given
                // CheckStartupInternetAsync as its connectivity probe.
                return await new VpnStartupRecovery(new VpnNamedPipeServiceClient(), CheckStartupInternetAsync)
                    .ReleaseUnhealthyTunnelAsync(deadline.Token);
            }
            finally
            {
                _networkRecoveryGate.Release();
            }
        }
        catch (Exception ex) when (ex is VpnServiceClientException or OperationCanceledException)
        {
            // VPN service errors and timeouts both mean "not recovered".
            return false;
        }
    }

    static async Task<bool> CheckStartupInternetAsync(CancellationToken cancellationToken)
    {
        // The system proxy and redirects are off, and both the connect and total timeouts are 2
        // seconds. The probes run in parallel, and the result is true if either URL is reachable.
        using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(2) })
        {
            Timeout = TimeSpan.FromSeconds(2)
        };
        return (await Task.WhenAll([
            IsUrlReachableAsync(client, "https://apps.service-host.example/cylera/health/live", cancellationToken),
            IsUrlReachableAsync(client, "https://www.gstatic.com/generate_204", cancellationToken)
        ])).Any(ok => ok);
    }

    async void OnRecoverInternet(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole attempt and is re-enabled in finally.
        RecoverInternetButton.IsEnabled = false;
        NetworkRecoveryStatus.Text = VpnText("VpnRecoveringInternet");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_vpnShutdown.Token);
        // The 20-second deadline covers both waiting for the gate and stopping the VPN.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await _networkRecoveryGate.WaitAsync(deadline.Token);
            try
            {
                await new VpnNamedPipeServiceClient().StopAsync(deadline.Token);
            }
            finally
            {
                _networkRecoveryGate.Release();
            }
            // The success text is set only after StopAsync completes and the gate is released.
            NetworkRecoveryStatus.Text = VpnText("VpnInternetReleased");
        }
        catch (Exception ex) when (ex is VpnServiceClientException or OperationCanceledException)
        {
            NetworkRecoveryStatus.Text = VpnText("VpnInternetRecoveryFailed");
        }
        finally
        {
            RecoverInternetButton.IsEnabled = true;
        }
    }

    void InitializeApplicationNotifications()
    {
        // Preferences are copied now and again on every settings change, and each change also
        // resets the notification session.
        _applicationNotifications.Preferences = _viewModel.NotificationSettings.Preferences;
        _viewModel.NotificationSettings.Changed += () =>
        {
            _applicationNotifications.Preferences = _viewModel.NotificationSettings.Preferences;
            _applicationNotifications.ResetSession();
        };
        _applicationNotifications.InAppReceived += _viewModel.ReceiveLocalNotification;
        // The session is synced before the timer starts, so the first poll already matches the
        // current account.
        SynchronizeNotificationSession();
        // Overlapping ticks are safe because PollApplicationNotificationsAsync returns early while
        // a poll is running.
        _notificationTimer.Tick += async (_, _) => await PollApplicationNotificationsAsync();
        _notificationTimer.Start();
    }

    async Task PollApplicationNotificationsAsync()
    {
        if (_notificationPolling || _isWindowClosed)
            return;
        _notificationPolling = true;
        try
        {
            // The session is synced first, so a changed account or lost module access is applied
            // before any activation opens or the inbox is polled.
            SynchronizeNotificationSession();
            await OpenPendingNotificationActivationAsync();
            await PollDrawioInboxAsync();
        }
        finally
        {
            _notificationPolling = false;
        }
    }

    void SynchronizeNotificationSession()
    {
        var account = _viewModel.NotificationAccountKey;
        // When the account changes, the session is reset and local notifications are cleared, so
        // the previous account's notifications disappear.
        if (_notificationAccount != account)
        {
            _notificationAccount = account;
            _applicationNotifications.ResetSession();
            _viewModel.ClearLocalNotifications();
        }
        // Removal repeats on every poll for as long as access is missing.
        if (!_viewModel.CanAccessDrawio)
            _applicationNotifications.RemoveModule("drawio");
        if (!_viewModel.CanAccessVpn)
        {
            _applicationNotifications.RemoveModule("vpn");
            _viewModel.ClearLocalNotifications("vpn");
        }
    }

    void ShowVpnNotification(string title, string message)
    {
        if (_viewModel.IsAuthenticationRequired || !_viewModel.CanAccessVpn)
            return;
        // Each VPN message gets a new Guid, expires after one hour and goes to both the in-app and
        // Windows channels.
        _applicationNotifications.Publish(new(Guid.NewGuid(), "vpn", "state", title, message, DateTimeOffset.UtcNow.AddHours(1),
            NotificationChannels.InApp | NotificationChannels.Windows, new("vpn", null, null), "state"), DateTimeOffset.UtcNow);
    }

    internal async Task OpenPendingNotificationActivationAsync()
    {
        // Returns before Take while startup or sign-in is unfinished, so a queued target stays
        // queued until a later poll.
        if (_isWindowClosed || !_startupServicesInitialized || _viewModel.IsAuthenticationRequired || _notificationActivationOpening)
            return;
        var target = NotificationActivationQueue.Take();
        if (target is null)
            return;
        await OpenNotificationTargetAsync(target);
    }

    async Task OpenNotificationTargetAsync(NotificationTarget target)
    {
        if (_notificationActivationOpening || _isWindowClosed || _viewModel.IsAuthenticationRequired)
            return;
        _notificationActivationOpening = true;
        try
        {
            if (!IsVisible)
                Show();
            if (WindowState == WindowState.Minimized)
                SystemCommands.RestoreWindow(this);
            Activate();
            _viewModel.CloseNotifications();
            switch (target.Module)
            {
                // A drawio target without an ObjectId, or a module whose access guard fails, falls
                // through to the "unavailable" message.
                case "drawio" when _viewModel.CanAccessDrawio && target.ObjectId is { } diagramId:
                    await OpenDrawioFromNotificationAsync(diagramId);
                    return;
                case "banking-access" when _viewModel.CanAccessBanking:
                    await OpenBankingAsync();
                    // If banking did not become visible, this returns without showing a message.
                    if (BankingModuleHost.Visibility != Visibility.Visible)
                        return;
                    // A missing cell or a hidden visual throws, and the catch below turns that
                    // into the "unavailable" message.
                    var cell = await _viewModel.ResolveNotificationCellAsync(target)
                        ?? throw new InvalidOperationException("Notification cell unavailable.");
                    // Forces layout so the cell's Border is in the visual tree before the search
                    // matches its Tag by reference.
                    UpdateLayout();
                    var visual = FindVisualDescendant<Border>(this, item => ReferenceEquals(item.Tag, cell));
                    if (visual is not { IsVisible: true })
                        throw new InvalidOperationException("Notification cell hidden.");
                    cell.IsNotificationHighlighted = true;
                    visual.BringIntoView();
                    // The highlight lasts five seconds and is cleared in finally even if the delay
                    // throws.
                    try { await Task.Delay(TimeSpan.FromSeconds(5)); }
                    finally { cell.IsNotificationHighlighted = false; }
                    return;
                case "vpn" when _viewModel.CanAccessVpn:
                    await OpenVpnAsync();
                    return;
            }
            MessageBox.Show(this, App.LocalizationService.Localization.Get("NotificationOpenUnavailable"),
                "CyleRa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            MessageBox.Show(this, App.LocalizationService.Localization.Get("NotificationOpenUnavailable"),
                "CyleRa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // The guard is cleared after any exit, including an early return from a switch case.
            _notificationActivationOpening = false;
        }
    }

    void InitializeProblemReporting()
    {
        // Performance history is stored under the local application data Diagnostics folder.
        var diagnosticsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa", "Diagnostics");
        _performanceHistory = new PerformanceHistoryRecorder(diagnosticsPath);
        _reportTimer.Tick += OnProblemReportTimer;
        _reportTimer.Start();
    }

    async void OnProblemReportTimer(object? sender, EventArgs args)
    {
        _performanceHistory?.PulseUi();
        // The tick counter increases on every tick, and a flush runs when it modulo 60 equals 5:
        // ticks 5, 65, 125 and so on. A flush due while one is already running is skipped until 60
        // ticks later.
        if (++_reportTick % 60 == 5 && !_problemReportInProgress)
            await FlushProblemReportsAsync();
    }

    ProblemReportQueue QueueFor(string principal)
    {
        // Each principal gets its own outbox folder, named with the first 24 hex characters (96
        // bits) of the SHA-256 of its UTF-8 bytes, lowercased.
        var folder = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(principal)))[..24].ToLowerInvariant();
        return new ProblemReportQueue(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa", "Diagnostics", "Outbox", folder));
    }
}
