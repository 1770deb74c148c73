/*
 * Runs the embedded draw.io editor in WebView2 and keeps its diagram in step with the server. The
 * WebView2 is set up once with a per-tenant profile and a virtual host that serves the bundled
 * editor, and messages from the host page are dispatched by event name into load, save, export and
 * operation handling. Saves pass through _drawioSaveGate and resolve version conflicts, while
 * queued local operations are sent in order and rebased after a log conflict. A timer re-checks
 * access and the realtime lease, and a 401, 403 or 404 closes the diagram without saving.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Web.WebView2.Core;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    private const string DrawioHostPath = "/host.html";
    private Task? _drawioWebViewInitialization;

    private async Task OpenDrawioAsync()
    {
        if (!_viewModel.CanAccessDrawio || _viewModel.IsAuthenticationRequired
            || !await CloseDrawioEditorForNavigationAsync())
            return;
        await CloseAllQwsAsync();
        ActivateDrawioModule();
        await ShowDrawioCatalogAsync();
    }

    /// <summary>One WebView2 profile per tenant, so the editor's local libraries and storage never mix tenants.</summary>
    private static string CreateDrawioProfilePartition(string tenantId)
    {
        // The id is trimmed and lower-cased first, so ids that differ only in case or surrounding
        // spaces share a profile; 12 hash bytes give 24 hex characters after the prefix.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(tenantId.Trim().ToLowerInvariant()));
        return "CyleRaDrawio" + Convert.ToHexString(hash, 0, 12);
    }

    /// <summary>
    /// Concurrent callers share one pending initialization task; once the core exists, no task is
    /// needed.
    /// </summary>
    private Task EnsureDrawioWebViewAsync() =>
        DrawioWebView.CoreWebView2 is not null
            ? Task.CompletedTask
            : _drawioWebViewInitialization ??= InitializeDrawioWebViewAsync();

    private async Task InitializeDrawioWebViewAsync()
    {
        try
        {
            // A null browser folder uses the installed WebView2 runtime; user data goes under
            // local application data.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALLALIO.CyleRa", "WebView2"));
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = _drawioProfilePartition;
            await DrawioWebView.EnsureCoreWebView2Async(environment, options);
            var core = DrawioWebView.CoreWebView2;
            // The draw.io editor ships beside the executable and is served from a virtual host, never from the network.
            core.SetVirtualHostNameToFolderMapping(DrawioVirtualHost,
                Path.Combine(AppContext.BaseDirectory, "drawio"), CoreWebView2HostResourceAccessKind.DenyCors);
            // The bootstrap script is registered before any navigation, so it runs in each
            // document the control loads, including reloads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(DrawioEditorBootstrapScript);
            core.WebMessageReceived += OnDrawioWebMessageReceived;
            core.NavigationCompleted += OnDrawioNavigationCompleted;
        }
        finally
        {
            // The field is cleared on success and on failure: after success the non-null
            // CoreWebView2 short-circuits, and after a failure the next call starts over.
            _drawioWebViewInitialization = null;
        }
    }

    /// <summary>
    /// Accepts only https on the virtual host's default port with the path exactly /host.html; the
    /// host comparison ignores case and the path comparison does not, and a query string does not
    /// matter because AbsolutePath excludes it.
    /// </summary>
    private static bool IsDrawioHostUri(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && parsed.Scheme == Uri.UriSchemeHttps
        && string.Equals(parsed.Host, DrawioVirtualHost, StringComparison.OrdinalIgnoreCase)
        && parsed.IsDefaultPort
        && string.Equals(parsed.AbsolutePath, DrawioHostPath, StringComparison.Ordinal);

    private static Task SendDrawioMessageAsync(CoreWebView2 core, object message)
    {
        // Posting is refused while any other page is loaded in the control, so editor messages go
        // only to the host page.
        if (!IsDrawioHostUri(core.Source))
            throw new InvalidOperationException("The draw.io host page is not loaded.");
        // The message is posted as a string that holds JSON.
        core.PostWebMessageAsString(JsonSerializer.Serialize(message));
        return Task.CompletedTask;
    }

    private void OnDrawioNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed navigation is reported only while a diagram is open.
        if (e.IsSuccess || _openDrawioDiagram is null)
            return;
        DrawioLoadingPanel.Visibility = Visibility.Collapsed;
        HandleDrawioOperationError(new InvalidOperationException(
            $"The draw.io host page failed to load: {e.WebErrorStatus}."), "DrawioLaunchFailed");
    }

    /// <summary>Hands each message of the editor page to the method written for it.</summary>
    private async void OnDrawioWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other page, or not raised by a CoreWebView2, are dropped.
        if (!IsDrawioHostUri(e.Source) || sender is not CoreWebView2 core)
            return;
        try
        {
            string json;
            // TryGetWebMessageAsString throws ArgumentException for a message that is not a
            // string; the JSON form is then used, so both kinds reach the same switch.
            try { json = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { json = e.WebMessageAsJson; }
            using var document = JsonDocument.Parse(json);
            var message = document.RootElement;
            // Anything that is not an object with a string "event" is ignored.
            if (message.ValueKind != JsonValueKind.Object
                || !message.TryGetProperty("event", out var eventElement)
                || eventElement.ValueKind != JsonValueKind.String)
                return;
            switch (eventElement.GetString())
            {
                // init loads the document only while a diagram is open; otherwise the message
                // matches no case.
                case "init" when _openDrawioDiagram is not null:
                    await LoadOpenDrawioDocumentAsync(core);
                    break;
                case "load":
                    DrawioWebView.Visibility = Visibility.Visible;
                    DrawioLoadingPanel.Visibility = Visibility.Collapsed;
                    break;
                case "export":
                    // An export first completes a pending export request; if none takes it,
                    // SaveEmbeddedDrawioMenuExportAsync saves it.
                    if (!TryCompleteDrawioExport(message))
                        await SaveEmbeddedDrawioMenuExportAsync(message);
                    break;
                case "saveAs":
                    await SaveEmbeddedDrawioFileAsAsync(message);
                    break;
                // The guard applies to both names: each needs an xml string, and only "save" asks
                // for an immediate write.
                case "autosave" or "save" when ReadString(message, "xml") is { } xml:
                    await OnDrawioXmlChangedAsync(xml, immediate: eventElement.GetString() == "save");
                    break;
                // An operation is queued only when both patch and snapshotXml are strings.
                case "cylera-operation"
                    when ReadString(message, "patch") is { } patch && ReadString(message, "snapshotXml") is { } snapshotXml:
                    QueueDrawioLocalOperation(patch, snapshotXml);
                    break;
                case "cylera-library-state":
                    // Library counts become the automation status of the editor surface; a missing
                    // or non-integer count reads as 0.
                    AutomationProperties.SetItemStatus(DrawioEditorAutomationSurface,
                        $"libraries={ReadCount(message, "openLibraries")};" +
                        $"library-entries={ReadCount(message, "libraryEntries")};" +
                        $"scratchpad-entries={ReadCount(message, "scratchpadEntries")}");
                    break;
                case "exit":
                    // The catalog reloads only if the editor actually closed.
                    if (await CloseDrawioEditorForNavigationAsync())
                        await ReloadDrawioCatalogAsync();
                    break;
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Malformed JSON or these handler errors set a status instead of escaping the async
            // void handler onto the dispatcher.
            _viewModel.SetDrawioOperationStatus("DrawioOperationFailed");
        }

        static string? ReadString(JsonElement message, string name) =>
            message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        static long ReadCount(JsonElement message, string name) =>
            message.TryGetProperty(name, out var value) && value.TryGetInt64(out var count) ? count : 0;
    }

    private async Task<bool> SaveOpenDrawioDiagramAsync(bool interactive)
    {
        // One save at a time: a second caller waits and then usually finds nothing dirty, so it
        // returns true.
        await _drawioSaveGate.WaitAsync();
        try
        {
            var diagram = _openDrawioDiagram;
            // Nothing to save counts as success: no open diagram, no change, or a viewer's role.
            if (diagram is null || !_drawioDirty || diagram.AccessRole == DrawioDiagramRole.Viewer)
                return true;
            // The XML is captured before the await; edits made during the upload land in
            // _drawioXml and are caught by the comparison below.
            var xml = _drawioXml;
            try
            {
                var saved = await _viewModel.SaveDrawioDiagramAsync(diagram.Id, diagram.CurrentVersion, xml);
                // If another diagram was opened during the save, its state is left untouched.
                if (_openDrawioDiagram?.Id != diagram.Id)
                    return true;
                _openDrawioDiagram = saved;
                // Example: the user kept drawing during the upload, so _drawioXml no longer equals
                // xml; the diagram stays dirty and another autosave is scheduled.
                _drawioDirty = !string.Equals(_drawioXml, xml, StringComparison.Ordinal);
                UpdateDrawioEditorHeader();
                if (_drawioDirty)
                    ScheduleDrawioAutosave();
                return true;
            }
            catch (DrawioConflictException)
            {
                // In a live session the other editors' operations are merged; alone, the user chooses.
                if (_drawioRealtimeSession is not null && _drawioOperationSyncStarted)
                    return await ResolveDrawioRealtimeSaveConflictAsync(diagram.Id);
                if (interactive)
                    return await ResolveDrawioSaveConflictAsync(diagram.Id, xml);
                // A background conflict is only flagged and returns false; resolution is left to
                // an interactive save.
                _viewModel.SetDrawioCatalogStatus("DrawioConflictPending");
                return false;
            }
            catch (Exception exception) when (!interactive && exception is HttpRequestException or OperationCanceledException)
            {
                // A background save treats network errors and cancellation as a soft failure.
                _viewModel.SetDrawioCatalogStatus("DrawioSaveFailed");
                return false;
            }
            catch (Exception exception) when (interactive && exception is not OperationCanceledException)
            {
                // An interactive save reports any other error; an interactive cancellation is not
                // caught and propagates.
                HandleDrawioOperationError(exception, "DrawioSaveFailed", revokeOnForbidden: true);
                return false;
            }
        }
        finally
        {
            _drawioSaveGate.Release();
        }
    }

    private async Task RunDrawioOperationFlushAsync()
    {
        try
        {
            await FlushDrawioOperationsAsync();
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // A 401, 403 or 404 closes the diagram without saving; conflict exceptions carry 409
            // and fall to the next catch.
            CloseDrawioForRevocation(withdrewAccess: true);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
            or JsonException or OperationCanceledException)
        {
            _viewModel.SetDrawioOperationStatus("DrawioOperationOffline", _drawioPendingOperations.Count);
            // Other failures keep the pending operations and schedule a retry.
            ScheduleDrawioOperationRetry();
        }
        finally
        {
            // The running flag is cleared in every outcome, so a later flush can start.
            _drawioOperationFlushRunning = false;
        }
    }

    /// <summary>Sends the pending local operations in order; the caller holds <see cref="_drawioOperationGate"/>.</summary>
    private async Task FlushDrawioOperationsCoreAsync()
    {
        // Counts consecutive log conflicts: the first three are handled, the fourth propagates,
        // and a successful send resets the count.
        var conflicts = 0;
        // TryPeek rather than dequeue: an operation leaves the queue only when the response's
        // client sequence acknowledges it.
        while (_drawioPendingOperations.TryPeek(out var pending))
        {
            var session = _drawioRealtimeSession;
            // Stops if the realtime session ended during an await; the remaining operations stay
            // queued.
            if (session is null || !_drawioOperationSyncStarted)
                return;
            DrawioOperationResponse response;
            try
            {
                response = await _viewModel.SubmitDrawioOperationAsync(session.DiagramId, new SubmitDrawioOperationRequest(
                    pending.OperationId, session.SessionId, session.LeaseRevision,
                    DrawioOperationSyncContract.ProtocolVersion, _drawioOperationRevision,
                    pending.ClientSequence, pending.Patch, pending.SnapshotXml));
            }
            catch (DrawioOperationConflictException conflict) when (++conflicts <= 3)
            {
                // The log moved on: drop what the server already holds, catch up, and resend the rest on the new base.
                if (conflict.CurrentClientSequence is { } acknowledged)
                    RemoveAcknowledgedPendingOperations(acknowledged);
                var revision = _drawioOperationRevision;
                await CatchUpDrawioOperationsCoreAsync();
                // If catching up brought no new revision, the head gets a fresh OperationId before
                // it is sent again.
                if (_drawioOperationRevision == revision && _drawioPendingOperations.TryPeek(out var head))
                    ReplacePendingHead(head with { OperationId = Guid.NewGuid() });
                continue;
            }

            RemoveAcknowledgedPendingOperations(response.ClientSequence);
            // Example: local revision 41 and a response of 42 advance to 42; a response of 45
            // means 42 to 44 are missing, so a catch-up is requested; 41 or lower changes nothing.
            if (response.Revision == _drawioOperationRevision + 1)
                _drawioOperationRevision = response.Revision;
            else if (response.Revision > _drawioOperationRevision)
                RequestDrawioCatchUp(response.Revision);
            conflicts = 0;
        }

        // Reported only once the queue is empty; an early return above skips it.
        _viewModel.SetDrawioOperationStatus("DrawioOperationSynced", _drawioOperationRevision);
    }

    private async Task CatchUpDrawioOperationsSafelyAsync()
    {
        try
        {
            await CatchUpDrawioOperationsAsync();
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            CloseDrawioForRevocation(withdrewAccess: true);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
            or JsonException or OperationCanceledException)
        {
            // Unlike a failed flush, a failed catch-up schedules no retry.
            _viewModel.SetDrawioOperationStatus("DrawioOperationOffline", _drawioPendingOperations.Count);
        }
    }

    private async Task RefreshDrawioPresenceSafelyAsync()
    {
        try
        {
            await RefreshDrawioPresenceAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
            or OperationCanceledException)
        {
            // Presence is cleared rather than left stale when it cannot be read.
            _viewModel.ClearDrawioPresence();
        }
    }

    /// <summary>Each tick re-reads the module access and keeps the open diagram's realtime lease alive.</summary>
    private async void OnDrawioAccessValidationTick(object? sender, EventArgs e)
    {
        // A tick is skipped while the previous one is still running or after the window closed, so
        // ticks never overlap.
        if (_drawioAccessValidationRunning || _isWindowClosed)
            return;
        _drawioAccessValidationRunning = true;
        try
        {
            await _viewModel.RefreshDrawioAccessAsync();
            // The lease is maintained only while the module is still allowed and a diagram is
            // open.
            if (_viewModel.CanAccessDrawio && _openDrawioDiagram is not null)
                await MaintainDrawioRealtimeSessionAsync();
        }
        catch (DrawioRealtimeLeaseConflictException)
        {
            // Another tab took the lease over: start a fresh session on the next tick.
            ResetDrawioRealtimeClientState();
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            CloseDrawioForRevocation(withdrewAccess: true);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
            or OperationCanceledException)
        {
            // Other failures only mark realtime as Offline, and the next tick tries again.
            _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
        }
        finally
        {
            _drawioAccessValidationRunning = false;
        }
    }

    /// <summary>Closes the open diagram without saving: access to it was withdrawn, or the window is closing.</summary>
    private void CloseDrawioForRevocation(bool withdrewAccess)
    {
        // Read before the reset, which clears the open diagram.
        var wasOpen = _openDrawioDiagram is not null;
        _drawioSharingDialog?.Close();
        // The editor state, corporate palette lists and editor panel are cleared, and the catalog
        // is shown in their place.
        ResetDrawioEditorState();
        DrawioEditorPanel.Visibility = Visibility.Collapsed;
        DrawioCorporatePaletteSelector.ItemsSource = null;
        DrawioCorporateProfileSelector.ItemsSource = null;
        _drawioCorporatePalettes = [];
        DrawioCatalogPanel.Visibility = Visibility.Visible;
        // A plain close, or one while the window is closing, stops after the UI reset: no status,
        // message box or access refresh.
        if (!withdrewAccess || _isWindowClosed)
            return;
        _viewModel.SetDrawioCatalogStatus("DrawioAccessRevoked");
        if (wasOpen)
            MessageBox.Show(this, App.LocalizationService.Localization.Get("DrawioAccessRevoked"), "Draw.io",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        // The module grant itself may be gone: the view model's access change then leaves the module.
        _ = _viewModel.RefreshDrawioAccessAsync();
    }

    private async Task ManageDrawioSharingAsync(Guid diagramId, string diagramName)
    {
        // Only one sharing dialog at a time; a second request brings the existing one forward.
        if (_drawioSharingDialog is not null)
        {
            _drawioSharingDialog.Activate();
            return;
        }

        var dialog = new DrawioSharingDialog(_viewModel.CreateDrawioSharingViewModel(diagramId, diagramName))
        {
            Owner = this,
        };
        _drawioSharingDialog = dialog;
        try
        {
            // ShowDialog blocks until the dialog closes; the finally clears the field even if
            // showing throws.
            dialog.ShowDialog();
        }
        finally
        {
            _drawioSharingDialog = null;
        }

        // A revocation or an ownership transfer changes the open diagram's role.
        if (_openDrawioDiagram is { } open && open.Id == diagramId)
        {
            try
            {
                var current = await _viewModel.GetDrawioDiagramAsync(diagramId);
                // Only the role and the archived flag come from the server; the version and other
                // fields stay as the editor holds them.
                _openDrawioDiagram = open with { AccessRole = current.AccessRole, Archived = current.Archived };
                UpdateDrawioEditorHeader();
            }
            catch (Exception exception)
            {
                // On failure the catalog is not reloaded.
                HandleDrawioOperationError(exception, "DrawioOperationFailed", revokeOnForbidden: true);
                return;
            }
        }

        // Shares and ownership may have changed the catalog's roles.
        await ReloadDrawioCatalogAsync();
    }
}
