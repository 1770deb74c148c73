/*
 * Drives live collaborative editing of a diagram hosted in a WebView2 page. Server operations are
 * pulled from the local revision onward and applied to the page, either as remote patches or as
 * whole snapshots, through script calls. A queue of local pending operations is kept rebased onto
 * the page's current snapshot. Catch-up requests are merged through a shared target revision and a
 * running flag, so only one catch-up loop runs at a time. Edits mark the document dirty and either
 * save at once or start a single delayed autosave. Save conflicts are handled by catching up and
 * retrying, or by asking the user to reload or overwrite.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>
    /// Pulls server operations page by page until the response reports no more. It returns silently
    /// unless a realtime session exists and host sync has started.
    /// </summary>
    private async Task CatchUpDrawioOperationsCoreAsync()
    {
        var session = _drawioRealtimeSession;
        if (session is null || !_drawioOperationSyncStarted) return;
        // Kept so the end of the method can tell whether any page moved the revision.
        var startingRevision = _drawioOperationRevision;
        while (true)
        {
            // Re-read on every pass because the previous page advanced it. For example, from
            // revision 10 a page with operations 11 to 15 and HasMore set leads to a second
            // request from 15.
            var requested = _drawioOperationRevision;
            var response = await _viewModel.CatchUpDrawioOperationsAsync(session.DiagramId, session.SessionId, session.LeaseRevision, requested);
            // The operations iterated below come from this policy call rather than from the raw
            // response. The snapshot branch does not use them.
            var operations = DrawioOperationClientPolicy.ValidateCatchUp(response, session.DiagramId, requested);
            var changed = false;
            // A snapshot needs both its XML and its revision; if either is missing, the
            // operation-list path runs instead.
            if (response.SnapshotXml is { } snapshotXml && response.SnapshotRevision is { } snapshotRevision)
            {
                await ReplaceDrawioHostSnapshotAsync(snapshotXml);
                _drawioOperationRevision = snapshotRevision;
                changed = true;
                // Queued local operations are handed to the drain step only after the host holds
                // the new snapshot.
                if (_drawioPendingOperations.Count > 0)
                    await DrainDrawioPendingOperationsAsync();
            }
            else foreach (var operation in operations)
            {
                // Operations from other sessions are patched into the page. Operations carrying
                // this session's id are not applied; they only clear the matching pending entry.
                if (operation.SessionId != session.SessionId)
                {
                    await ApplyDrawioHostOperationAsync(operation.Patch);
                    changed = true;
                }
                else RemovePendingOperation(operation.OperationId);
                // The revision advances for every operation, whatever its origin, so the next
                // request starts after the last one seen.
                _drawioOperationRevision = operation.Revision;
            }
            if (changed)
            {
                // The host content changed, so its merged XML is read back. Pending entries are
                // based on it and it is reported as a non-immediate change, which schedules an
                // autosave rather than saving.
                var acknowledgedSnapshotXml = await GetDrawioHostSnapshotAsync();
                RebasePendingSnapshots(acknowledgedSnapshotXml);
                await OnDrawioXmlChangedAsync(acknowledgedSnapshotXml, immediate: false);
            }
            if (!response.HasMore) break;
        }
        // If the revision moved and local operations are still queued, they are rebased once more
        // on the final page content and given fresh identifiers.
        if (_drawioOperationRevision != startingRevision && _drawioPendingOperations.Count > 0)
        {
            var preservedPendingSnapshotXml = await GetDrawioHostSnapshotAsync();
            RebasePendingSnapshots(preservedPendingSnapshotXml, renewOperationIds: true);
        }
        _viewModel.SetDrawioOperationStatus("DrawioOperationSynced", _drawioOperationRevision);
    }

    /// <summary>
    /// The flag allows only one scheduled retry; the retry task is started without being awaited.
    /// </summary>
    private void ScheduleDrawioOperationRetry()
    {
        if (_drawioOperationRetryScheduled) return;
        _drawioOperationRetryScheduled = true;
        _ = RetryDrawioOperationsAsync();
    }

    /// <summary>
    /// Waits two seconds, then restarts the flush only if the realtime client is still waiting to
    /// reconnect. Any exception is reported as offline with the pending count. The flag is cleared
    /// in finally so a later failure can schedule again.
    /// </summary>
    private async Task RetryDrawioOperationsAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (_drawioRealtimeClient.State == DrawioRealtimeConnectionState.WaitingToReconnect)
                StartDrawioOperationFlush();
        }
        catch
        {
            _viewModel.SetDrawioOperationStatus("DrawioOperationOffline", _drawioPendingOperations.Count);
        }
        finally
        {
            _drawioOperationRetryScheduled = false;
        }
    }

    private async Task OnDrawioOperationsChangedAsync(DrawioOperationsChangedNotification notification)
    {
        // Marshalled onto the UI thread because the revision and diagram fields are shared with UI
        // code. Notifications for another diagram, or not newer than the local revision, are
        // dropped.
        await Dispatcher.InvokeAsync(() =>
        {
            if (_openDrawioDiagram?.Id != notification.DiagramId || notification.LatestRevision <= _drawioOperationRevision) return;
            RequestDrawioCatchUp(notification.LatestRevision);
        });
    }

    private void RequestDrawioCatchUp(long targetRevision)
    {
        // Keeps the highest requested target. If targets 20 and then 18 arrive while a run is
        // active, the target stays 20 and the running loop picks it up.
        _drawioCatchUpTargetRevision = Math.Max(_drawioCatchUpTargetRevision, targetRevision);
        if (_drawioCatchUpRunning) return;
        _drawioCatchUpRunning = true;
        _ = RunRequestedDrawioCatchUpAsync();
    }

    private async Task RunRequestedDrawioCatchUpAsync()
    {
        try
        {
            // Each pass takes the target and zeroes it, so a request arriving during a catch-up
            // sets a new non-zero target and causes another pass. A target of long.MaxValue forces
            // a catch-up even when the local revision looks current.
            while (_drawioCatchUpTargetRevision > 0)
            {
                var target = _drawioCatchUpTargetRevision;
                _drawioCatchUpTargetRevision = 0;
                if (target == long.MaxValue || target > _drawioOperationRevision)
                    await CatchUpDrawioOperationsSafelyAsync();
            }
        }
        finally
        {
            // If a catch-up throws, the loop ends here. The flag is cleared and any target
            // recorded meanwhile starts a fresh run.
            _drawioCatchUpRunning = false;
            if (_drawioCatchUpTargetRevision > 0)
                RequestDrawioCatchUp(_drawioCatchUpTargetRevision);
        }
    }

    private async Task StartDrawioHostOperationSyncAsync()
    {
        var core = DrawioWebView.CoreWebView2;
        if (core is null) return;
        // Retries up to DrawioHostOperationReadyAttempts times with a delay, because the page may
        // not be ready yet. ExecuteScriptAsync returns JSON, so a script value of true arrives as
        // the text "true".
        for (var attempt = 0; attempt < DrawioHostOperationReadyAttempts; attempt++)
        {
            var result = await core.ExecuteScriptAsync(@"window.cyleraDrawio.startOperationSync()");
            if (string.Equals(result, "true", StringComparison.OrdinalIgnoreCase))
            {
                // Set before the capability check, so a capability failure throws with the flag
                // already true.
                _drawioOperationSyncStarted = true;
                await AwaitDrawioHostCapabilitiesAsync(core);
                return;
            }
            await Task.Delay(DrawioHostOperationReadyDelay);
        }
        throw new InvalidOperationException("Draw.io operation synchronization did not initialize.");
    }

    private async Task AwaitDrawioHostCapabilitiesAsync(CoreWebView2 core)
    {
        for (var attempt = 0; attempt < DrawioHostOperationReadyAttempts; attempt++)
        {
            var result = await core.ExecuteScriptAsync("window.cyleraDrawio.getCapabilities()");
            // The script result is a JSON string literal and is decoded before comparing. It must
            // match the exact list in the exact order; a null result decodes to null and is
            // retried.
            var capabilities = JsonSerializer.Deserialize<string>(result);
            if (string.Equals(capabilities, "scratchpad;custom-libraries;configuration", StringComparison.Ordinal))
            {
                // On success the capability list is exposed through the automation help text of
                // the editor surface.
                AutomationProperties.SetHelpText(DrawioEditorAutomationSurface, capabilities);
                return;
            }
            await Task.Delay(DrawioHostOperationReadyDelay);
        }
        throw new InvalidOperationException("Draw.io custom library capabilities did not initialize.");
    }

    private async Task StopDrawioHostOperationSyncAsync()
    {
        // Cleared first, so catch-up calls return early even when no WebView is left to call.
        _drawioOperationSyncStarted = false;
        if (DrawioWebView.CoreWebView2 is { } core)
            await core.ExecuteScriptAsync(@"window.cyleraDrawio.stopOperationSync()");
    }

    private async Task FlushDrawioHostOperationAsync()
    {
        // Does nothing unless sync has started and the WebView exists. Otherwise it returns after
        // a fixed 50 ms pause following the flush call.
        if (!_drawioOperationSyncStarted || DrawioWebView.CoreWebView2 is not { } core) return;
        await core.ExecuteScriptAsync(@"window.cyleraDrawio.flushLocalOperation()");
        await Task.Delay(50);
    }

    private async Task ReplaceDrawioHostSnapshotAsync(string xml)
    {
        var core = DrawioWebView.CoreWebView2 ?? throw new InvalidOperationException("Draw.io WebView is unavailable.");
        // Serializing to JSON produces a quoted, escaped script string literal, so quotes or
        // newlines in the XML cannot break the script text.
        var serializedXml = JsonSerializer.Serialize(xml);
        for (var attempt = 0; attempt < DrawioHostOperationReadyAttempts; attempt++)
        {
            var result = await core.ExecuteScriptAsync($@"window.cyleraDrawio.replaceSnapshot({serializedXml})");
            if (string.Equals(result, "true", StringComparison.OrdinalIgnoreCase)) return;
            await Task.Delay(DrawioHostOperationReadyDelay);
        }
        throw new InvalidOperationException("Draw.io operation snapshot could not be loaded.");
    }

    /// <summary>
    /// Unlike the snapshot load there is no retry. A non-true result throws, which ends the
    /// catch-up loop that called it.
    /// </summary>
    private async Task ApplyDrawioHostOperationAsync(string patch)
    {
        var core = DrawioWebView.CoreWebView2 ?? throw new InvalidOperationException("Draw.io WebView is unavailable.");
        var serializedPatch = JsonSerializer.Serialize(patch);
        var result = await core.ExecuteScriptAsync($@"window.cyleraDrawio.applyOperation({serializedPatch})");
        if (!string.Equals(result, "true", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Draw.io remote operation could not be applied.");
    }

    private async Task<string> GetDrawioHostSnapshotAsync()
    {
        var core = DrawioWebView.CoreWebView2 ?? throw new InvalidOperationException("Draw.io WebView is unavailable.");
        for (var attempt = 0; attempt < DrawioHostOperationReadyAttempts; attempt++)
        {
            var result = await core.ExecuteScriptAsync(@"window.cyleraDrawio.getSnapshotXml()");
            var snapshot = JsonSerializer.Deserialize<string>(result);
            // An empty or null snapshot counts as not ready and is retried until the attempts run
            // out.
            if (snapshot is { Length: > 0 }) return snapshot;
            await Task.Delay(DrawioHostOperationReadyDelay);
        }
        throw new InvalidOperationException("Draw.io did not return a synchronization snapshot.");
    }

    /// <summary>
    /// Gives every pending entry the same base snapshot and, on request, a new identifier. The
    /// queue is rebuilt from copies made with a with-expression, and order is preserved.
    /// </summary>
    private void RebasePendingSnapshots(string snapshotXml, bool renewOperationIds = false)
    {
        if (_drawioPendingOperations.Count == 0) return;
        var rebased = _drawioPendingOperations
            .Select(item => item with
            {
                OperationId = renewOperationIds ? Guid.NewGuid() : item.OperationId,
                SnapshotXml = snapshotXml
            })
            .ToArray();
        _drawioPendingOperations.Clear();
        foreach (var item in rebased) _drawioPendingOperations.Enqueue(item);
    }

    /// <summary>
    /// Swaps only the first entry and keeps the rest in order: [A, B, C] with P becomes [P, B, C].
    /// On an empty queue, P is dropped.
    /// </summary>
    private void ReplacePendingHead(PendingDrawioOperation pending)
    {
        if (_drawioPendingOperations.Count == 0) return;
        _drawioPendingOperations.Dequeue();
        var suffix = _drawioPendingOperations.ToArray();
        _drawioPendingOperations.Clear();
        _drawioPendingOperations.Enqueue(pending);
        foreach (var item in suffix) _drawioPendingOperations.Enqueue(item);
    }

    private async Task RenewPendingDrawioOperationIdsAsync()
    {
        var snapshotXml = await GetDrawioHostSnapshotAsync();
        RebasePendingSnapshots(snapshotXml, renewOperationIds: true);
    }

    /// <summary>
    /// Removes every entry with the given id. If nothing matches, the queue is left untouched.
    /// </summary>
    private void RemovePendingOperation(Guid operationId)
    {
        if (_drawioPendingOperations.Count == 0) return;
        var retained = _drawioPendingOperations.Where(item => item.OperationId != operationId).ToArray();
        if (retained.Length == _drawioPendingOperations.Count) return;
        _drawioPendingOperations.Clear();
        foreach (var item in retained) _drawioPendingOperations.Enqueue(item);
    }

    private void RemoveAcknowledgedPendingOperations(long currentClientSequence)
    {
        // Drops entries from the head only while their sequence is at or below the acknowledged
        // one. For queued sequences 3, 4, 7 and acknowledgement 5, entries 3 and 4 go and 7 stays.
        while (_drawioPendingOperations.TryPeek(out var pending) && pending.ClientSequence <= currentClientSequence)
            _drawioPendingOperations.Dequeue();
    }

    private async Task LoadOpenDrawioDocumentAsync(CoreWebView2 core)
    {
        // Sends the XML currently held in _drawioXml together with the load options, as one
        // message object.
        await SendDrawioMessageAsync(core, new
        {
            action = "load",
            xml = _drawioXml,
            autosave = 1,
            defaultColors = true,
            modifiedIsChanged = true,
            resetHistoryOnLoad = 0
        });
    }

    private async Task LoadDrawioCorporateCatalogAsync(Guid diagramId)
    {
        var catalog = await _viewModel.GetDrawioCorporateCatalogAsync(diagramId);
        // Palette and profile names are taken in Russian when the UI language is Russian, and in
        // English otherwise.
        var russian = App.LocalizationService.Localization.Language == ClientLanguage.Russian;
        _drawioCorporatePalettes = catalog.Palettes.Select(palette => new DrawioCorporatePaletteOption(palette.Id,
                russian ? palette.NameRu : palette.NameEn,
                palette.Profiles.Select(profile => new DrawioCorporateProfileOption(profile.Id,
                        russian ? profile.NameRu : profile.NameEn,
                        profile.Style,
                        profile.Version))
                    .ToArray()))
            .ToArray();
        DrawioCorporatePaletteSelector.ItemsSource = _drawioCorporatePalettes;
        // Selects the first palette, or none when the catalog is empty. The gate is then
        // recomputed for the new selection.
        DrawioCorporatePaletteSelector.SelectedIndex = _drawioCorporatePalettes.Count > 0 ? 0 : -1;
        UpdateDrawioCorporateProfileGate();
        _viewModel.SetDrawioCatalogStatus("DrawioCorporateCatalogLoaded", catalog.CatalogRevision);
    }

    private void OnDrawioCorporatePaletteChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var palette = DrawioCorporatePaletteSelector.SelectedItem as DrawioCorporatePaletteOption;
        // The profile list follows the selected palette; with no palette it is cleared and nothing
        // is selected.
        DrawioCorporateProfileSelector.ItemsSource = palette?.Profiles;
        DrawioCorporateProfileSelector.SelectedIndex = palette?.Profiles.Count > 0 ? 0 : -1;
        UpdateDrawioCorporateProfileGate();
    }

    private void UpdateDrawioCorporateProfileGate()
    {
        var diagram = _openDrawioDiagram;
        // Enabled only with an open diagram, a role and state the policy accepts, and a profile
        // selected.
        DrawioApplyCorporateProfileButton.IsEnabled = diagram is not null
            && DrawioClientPolicy.CanApplyCorporateProfile(diagram.AccessRole, diagram.Archived, _viewModel.CanEditDrawioModule)
            && DrawioCorporateProfileSelector.SelectedItem is DrawioCorporateProfileOption;
    }

    private async void OnApplyDrawioCorporateProfile(object sender, RoutedEventArgs e)
    {
        if (_openDrawioDiagram is not { } diagram
            || !DrawioClientPolicy.CanApplyCorporateProfile(diagram.AccessRole, diagram.Archived, _viewModel.CanEditDrawioModule)
            || DrawioCorporateProfileSelector.SelectedItem is not DrawioCorporateProfileOption profile
            || DrawioWebView.CoreWebView2 is not { } core)
            return;
        // Every failure is routed to HandleDrawioOperationError, so nothing escapes this async
        // void handler.
        try
        {
            // Edit access is rechecked with the server first; a refusal closes the editor as
            // revoked.
            if (!await _viewModel.RevalidateDrawioEditAccessAsync())
            {
                CloseDrawioForRevocation(withdrewAccess: true);
                return;
            }
            // The catalog is fetched again and matched on both id and version. A profile changed
            // since the list was shown counts as unavailable and reloads the list. Two matches
            // would throw and land in the catch.
            var profiles = await _viewModel.GetDrawioCorporateCatalogAsync(diagram.Id);
            var selected = profiles.Palettes.SelectMany(item => item.Profiles)
                .SingleOrDefault(item => item.Id == profile.Id && item.Version == profile.Version);
            if (selected is null)
            {
                await LoadDrawioCorporateCatalogAsync(diagram.Id);
                _viewModel.SetDrawioCatalogStatus("DrawioProfileUnavailable");
                return;
            }
            var styleArgument = JsonSerializer.Serialize(selected.Style);
            var result = await core.ExecuteScriptAsync($@"window.cyleraDrawio.applyProfile({styleArgument})");
            // A non-true result from the page shows an information message, and no status change
            // is made.
            if (!string.Equals(result, "true", StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(this, App.LocalizationService.Localization.Get("DrawioProfileSelectBlocks"), "Draw.io", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _viewModel.SetDrawioCatalogStatus("DrawioProfileApplied", profile.DisplayName, profile.Version);
        }
        catch (Exception ex)
        {
            HandleDrawioOperationError(ex, "DrawioProfileApplyFailed", revokeOnForbidden: true);
        }
    }

    private Task OnDrawioXmlChangedAsync(string xml, bool immediate)
    {
        // Viewers never mark the document dirty.
        if (_openDrawioDiagram is null || _openDrawioDiagram.AccessRole == DrawioDiagramRole.Viewer)
            return Task.CompletedTask;
        // While clean, XML identical to the stored diagram is ignored, so echoes of the loaded
        // document do not start a save.
        if (!_drawioDirty && string.Equals(xml, _openDrawioDiagram.Xml, StringComparison.Ordinal))
            return Task.CompletedTask;
        _drawioXml = xml;
        _drawioDirty = true;
        UpdateDrawioEditorHeader();
        _viewModel.SetDrawioCatalogStatus("DrawioSavePending");
        if (immediate)
        {
            // An immediate change cancels any pending autosave and saves interactively.
            CancelDrawioAutosave();
            return SaveOpenDrawioDiagramAsync(interactive: true);
        }
        ScheduleDrawioAutosave();
        return Task.CompletedTask;
    }

    private void ScheduleDrawioAutosave()
    {
        // The cancellation source doubles as the "autosave pending" marker. Later edits do not
        // push back a save that is already scheduled.
        if (_drawioAutosaveCancellation is not null)
            return;
        var cancellation = new CancellationTokenSource();
        _drawioAutosaveCancellation = cancellation;
        _ = RunDrawioAutosaveAsync(cancellation);
    }

    private async Task RunDrawioAutosaveAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // The save happens one checkpoint interval after the first unsaved edit.
            await Task.Delay(DrawioVersionCheckpointInterval, cancellation.Token);
            await SaveOpenDrawioDiagramAsync(interactive: false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Only the run that still owns the field clears it. A cancelled run therefore cannot
            // wipe a newer schedule, and only the owning run reschedules if edits remain unsaved.
            var current = ReferenceEquals(_drawioAutosaveCancellation, cancellation);
            if (current) _drawioAutosaveCancellation = null;
            cancellation.Dispose();
            if (current && _drawioDirty && _openDrawioDiagram is not null)
                ScheduleDrawioAutosave();
        }
    }

    private void CancelDrawioAutosave()
    {
        var cancellation = _drawioAutosaveCancellation;
        // Cleared before cancelling, so the cancelled run sees it is no longer current and does
        // not reschedule.
        _drawioAutosaveCancellation = null;
        cancellation?.Cancel();
    }

    private async void OnSaveDrawioDiagram(object sender, RoutedEventArgs e)
    {
        await SaveOpenDrawioDiagramAsync(interactive: true);
    }

    private async Task<bool> ResolveDrawioRealtimeSaveConflictAsync(Guid diagramId)
    {
        // Each attempt catches up, reads the merged page XML, and saves against the server's
        // current version. Conflicts on the first two attempts retry; a third conflict is not
        // caught and leaves the method.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await CatchUpDrawioOperationsAsync();
            var mergedXml = await GetDrawioHostSnapshotAsync();
            var current = await _viewModel.GetDrawioDiagramAsync(diagramId);
            try
            {
                var saved = await _viewModel.SaveDrawioDiagramAsync(diagramId, current.CurrentVersion, mergedXml);
                _openDrawioDiagram = saved;
                _drawioXml = mergedXml;
                _drawioDirty = false;
                UpdateDrawioEditorHeader();
                _viewModel.SetDrawioOperationStatus("DrawioOperationMerged", _drawioOperationRevision);
                return true;
            }
            catch (DrawioConflictException) when (attempt < 2)
            {
            }
        }
        _viewModel.SetDrawioCatalogStatus("DrawioConflictPending");
        return false;
    }

    private async Task<bool> ResolveDrawioSaveConflictAsync(Guid diagramId, string localXml)
    {
        // Prevents a second dialog while one is open; the call simply reports failure.
        if (_drawioConflictDialogOpen) return false;
        _drawioConflictDialogOpen = true;
        try
        {
            var current = await _viewModel.GetDrawioDiagramAsync(diagramId);
            var result = System.Windows.MessageBox.Show(
                this,
                App.LocalizationService.Localization.Get("DrawioConflictPrompt", current.CurrentVersion),
                App.LocalizationService.Localization.Get("DrawioConflictTitle"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);
            // Yes discards local edits and loads the server version into the page.
            if (result == MessageBoxResult.Yes)
            {
                _openDrawioDiagram = current;
                _drawioXml = current.Xml;
                _drawioDirty = false;
                UpdateDrawioEditorHeader();
                _viewModel.SetDrawioCatalogStatus("DrawioConflictReloaded", current.CurrentVersion);
                if (DrawioWebView.CoreWebView2 is { } core)
                    await LoadOpenDrawioDocumentAsync(core);
                return true;
            }
            // No overwrites the server with localXml, based on the current version.
            if (result == MessageBoxResult.No)
            {
                try
                {
                    var saved = await _viewModel.SaveDrawioDiagramAsync(diagramId, current.CurrentVersion, localXml);
                    _openDrawioDiagram = saved;
                    // Stays dirty if _drawioXml changed after localXml was captured, for example
                    // through an edit during the dialog, and then schedules another autosave.
                    _drawioDirty = !string.Equals(_drawioXml, localXml, StringComparison.Ordinal);
                    UpdateDrawioEditorHeader();
                    _viewModel.SetDrawioCatalogStatus("DrawioSaved", saved.CurrentVersion);
                    if (_drawioDirty) ScheduleDrawioAutosave();
                    return true;
                }
                catch (DrawioConflictException)
                {
                    _viewModel.SetDrawioCatalogStatus("DrawioConflictAgain");
                    return false;
                }
            }
            // Cancel, or closing the dialog, leaves the conflict unresolved.
            _viewModel.SetDrawioCatalogStatus("DrawioConflictPending");
            return false;
        }
        finally
        {
            _drawioConflictDialogOpen = false;
        }
    }

    private async void OnCloseDrawioEditor(object sender, RoutedEventArgs e)
    {
        // The catalog list is reloaded only after the editor actually closed.
        if (!await CloseDrawioEditorForNavigationAsync())
            return;
        await ReloadDrawioCatalogAsync();
    }

    private async void OnDrawioWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing goes ahead when it is already approved, when there are no unsaved edits, or when
        // no diagram is open.
        if (_drawioWindowCloseApproved || !_drawioDirty || _openDrawioDiagram is null)
            return;
        // Must be set before the first await, because the handler returns to the caller there.
        e.Cancel = true;
        // Repeated close attempts during the save are ignored.
        if (_drawioWindowClosePending) return;
        _drawioWindowClosePending = true;
        try
        {
            CancelDrawioAutosave();
            if (!await SaveOpenDrawioDiagramAsync(interactive: true))
                return;
            // The approval flag lets the second Close pass the check above.
            _drawioWindowCloseApproved = true;
            Close();
        }
        finally
        {
            _drawioWindowClosePending = false;
        }
    }

    private async Task<bool> CloseDrawioEditorForNavigationAsync()
    {
        // With the editor hidden there is nothing to save.
        if (DrawioEditorPanel.Visibility != Visibility.Visible) return true;
        CancelDrawioAutosave();
        // If the save fails, the editor stays open; the realtime session is stopped only after a
        // successful save.
        if (!await SaveOpenDrawioDiagramAsync(interactive: true))
            return false;
        await StopDrawioRealtimeSessionAsync();
        _openDrawioDiagram = null;
        _drawioDirty = false;
        UpdateDrawioEditorHeader();
        DrawioEditorPanel.Visibility = Visibility.Collapsed;
        DrawioReadOnlyOverlay.Visibility = Visibility.Collapsed;
        DrawioSaveButton.Visibility = Visibility.Visible;
        DrawioCorporatePaletteSelector.ItemsSource = null;
        DrawioCorporateProfileSelector.ItemsSource = null;
        _drawioCorporatePalettes = [];
        DrawioCatalogPanel.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Resets without saving. A pending export is cancelled through its completion source.
    /// </summary>
    private void ResetDrawioEditorState()
    {
        _drawioAccessValidationTimer.Stop();
        CancelDrawioAutosave();
        _pendingDrawioExport?.Completion.TrySetCanceled();
        _pendingDrawioExport = null;
        _openDrawioDiagram = null;
        _drawioDirty = false;
        UpdateDrawioEditorHeader();
        _drawioConflictDialogOpen = false;
        _drawioWindowClosePending = false;
        _drawioXml = EmptyDrawioDocument;
        ResetDrawioRealtimeClientState();
        DrawioReadOnlyOverlay.Visibility = Visibility.Collapsed;
        DrawioSaveButton.Visibility = Visibility.Visible;
    }

    private async void OnManageDrawioSharing(object sender, RoutedEventArgs e)
    {
        // Sharing opens only when the selected diagram allows managing it.
        if (_viewModel.SelectedDrawioDiagram is { } diagram && _viewModel.CanManageSelectedDrawioSharing)
            await ManageDrawioSharingAsync(diagram.Id, diagram.Name);
    }

    private async void OnViewDrawioRecipients(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble further.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: VALLALIO.CyleRa.Client.ViewModels.DrawioDiagramRowViewModel row }
            && row.CanInspectSharing)
            await ManageDrawioSharingAsync(row.Id, row.Name);
    }
}
