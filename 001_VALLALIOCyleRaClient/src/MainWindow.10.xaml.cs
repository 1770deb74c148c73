/*
 * Opens one of two embedded QWS modules, "treasury" or "legal", each in its own WebView2, after an
 * access check and after closing the draw.io editor. Under a semaphore it shows the host with a
 * loading panel. It reuses a bound session if one exists. Otherwise it fetches a bootstrap from
 * the view model, validates its launch URI and POSTs a form-encoded bootstrap into the WebView,
 * waiting up to 30 seconds for a pending navigation record to complete. Any failure closes the
 * entry and warns the user only while the window is open and access remains. The second method
 * replays queued draw.io patches onto the host and stores a fresh snapshot with each.
 */
using System.IO;
using System.Windows;
using VALLALIO.CyleRa.Client.Sync;
using MessageBox = System.Windows.MessageBox;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    private async Task OpenQwsModuleAsync(string entry)
    {
        // Any entry other than "treasury" or "legal" yields false, so unknown entries return
        // silently.
        var canAccess = entry == "treasury"
            ? _viewModel.CanAccessQwsTreasury
            : entry == "legal" && _viewModel.CanAccessQwsLegal;
        if (!canAccess)
        {
            return;
        }

        // A false result means the editor could not be closed, and navigation is abandoned.
        if (!await CloseDrawioEditorForNavigationAsync())
        {
            return;
        }

        // A repeated click while the launch is pending shows it instead of queueing a second launch.
        if (IsAwaitingQwsLaunch(entry))
        {
            ShowQwsModuleHost(entry);
            return;
        }

        // The gate keeps launches one at a time; the outer finally releases it even after the
        // failure handling awaits.
        await _qwsOperationGate.WaitAsync();
        try
        {
            try
            {
                ActivateQwsModule(entry);
                QwsModuleHost.Visibility = Visibility.Visible;
                QwsLoadingPanel.Visibility = Visibility.Visible;
                QwsModuleTitle.Text = entry == "treasury" ? "QWS Treasury" : "QWS Legal";
                var webView = entry == "treasury" ? QwsTreasuryWebView : QwsLegalWebView;
                // Both views stay collapsed so only the loading panel shows until a session is
                // found or navigation starts.
                QwsTreasuryWebView.Visibility = Visibility.Collapsed;
                QwsLegalWebView.Visibility = Visibility.Collapsed;
                _qwsSessions.Select(entry);
                await EnsureQwsWebViewAsync(webView, entry);

                // A session already bound for this entry means the page is loaded, so it is only
                // revealed.
                if (_qwsSessions.TryGet(entry, out _))
                {
                    webView.Visibility = Visibility.Visible;
                    QwsLoadingPanel.Visibility = Visibility.Collapsed;
                    QwsLaunchDiagnostics.Write("embedded-visible", null, null);
                    return;
                }

                var launch = await _viewModel.CreateQwsBootstrapAsync(entry);
                QwsLaunchDiagnostics.Write("bootstrap-received", null, null);
                var response = launch.Response;
                ValidateQwsLaunchUri(response.LaunchUri);
                QwsLaunchDiagnostics.Write("launch-uri-validated", null, null);
                var form = QwsWebViewPolicy.CreateBootstrapForm(response.BootstrapCode, launch.ClientNonce);
                var coreWebView = webView.CoreWebView2
                    ?? throw new InvalidOperationException("WebView2 initialization did not complete.");

                using var content = new MemoryStream(form.Length);
                content.Write(form, 0, form.Length);
                // The stream is rewound so the request body is read from its first byte.
                content.Seek(0, SeekOrigin.Begin);
                var request = coreWebView.Environment.CreateWebResourceRequest(
                    response.LaunchUri,
                    "POST",
                    content,
                    "Content-Type: application/x-www-form-urlencoded\r\n");
                QwsLaunchDiagnostics.Write("navigation-request-created", null, null);

                // The record is keyed by the CoreWebView2. A false Completion result throws below,
                // and after 30 seconds WaitAsync throws TimeoutException; both end in the catch.
                var pendingNavigation = new PendingQwsNavigation();
                _qwsPendingNavigations[coreWebView] = pendingNavigation;
                // The session is bound before navigating, so a later call for this entry takes the
                // TryGet shortcut above.
                _qwsSessions.Bind(entry, response.NativeSessionId);
                webView.Visibility = Visibility.Visible;
                try
                {
                    coreWebView.NavigateWithWebResourceRequest(request);
                    if (!await pendingNavigation.Completion.Task.WaitAsync(TimeSpan.FromSeconds(30)))
                    {
                        throw new InvalidOperationException("QWS navigation failed.");
                    }
                }
                finally
                {
                    // The entry is removed only if it is still this call's record, so a newer
                    // launch that replaced it on the same WebView keeps its own.
                    if (_qwsPendingNavigations.TryGetValue(coreWebView, out var current)
                        && ReferenceEquals(current, pendingNavigation))
                    {
                        _qwsPendingNavigations.Remove(coreWebView);
                    }
                }

                QwsLoadingPanel.Visibility = Visibility.Collapsed;
                QwsLaunchDiagnostics.Write("embedded-visible", null, null);
            }
            catch (Exception exception)
            {
                QwsLaunchDiagnostics.Write("embedded-failed", exception.GetType().Name, null);
                await CloseQwsEntryCoreAsync(entry);
                // Access is read again after the awaits, so no warning appears once permission is
                // gone or the window has closed.
                var canStillAccess = entry == "treasury"
                    ? _viewModel.CanAccessQwsTreasury
                    : _viewModel.CanAccessQwsLegal;
                if (!_isWindowClosed && canStillAccess)
                {
                    MessageBox.Show(
                        this,
                        App.LocalizationService.Localization.Get("QwsLaunchFailed"),
                        "QWS",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
        finally
        {
            _qwsOperationGate.Release();
        }
    }

    private async Task DrainDrawioPendingOperationsAsync()
    {
        var operations = new List<PendingDrawioOperation>(_drawioPendingOperations.Count);
        foreach (var pending in _drawioPendingOperations)
        {
            // Patches are applied in queue order, and each snapshot is taken right after its own
            // patch, so it reflects the host state at that point.
            await ApplyDrawioHostOperationAsync(pending.Patch);
            operations.Add(pending with
            {
                SnapshotXml = await GetDrawioHostSnapshotAsync()
            });
        }

        // The queue is cleared and refilled in the same order, so each operation now carries its
        // refreshed SnapshotXml.
        _drawioPendingOperations.Clear();
        foreach (var operation in operations)
        {
            _drawioPendingOperations.Enqueue(operation);
        }
    }
}
