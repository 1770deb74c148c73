/*
 * Runs the editor's save and conflict-resolution flows, opens a row's link, and drives the
 * version-history panel of the main window view model. A save either patches an existing entry or
 * creates a new one, then applies the server result in order to the edit session, the matrix
 * cells, the diff notifications and the sync cursor. History is read in pages per entry, for one
 * selected entry or for every entry with an id (at most four reads at a time). `_historyRequest`
 * is incremented by each load and by closing the panel, so a result that finishes after a newer
 * load or after closing is dropped. Restoring a version posts the restore, updates matching matrix
 * targets and the open editor, then reloads the history view that was showing.
 */
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Hubs;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
using System.Net;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public async Task CloseEditorAsync(bool save)
    {
        // The call does nothing while a save is running or when no block or target is selected, so
        // repeated clicks cannot start overlapping requests.
        if (IsEditorSaving || SelectedBlock is null || _selectedTarget is null) return;
        if (!save) { CloseEditorCore(); return; }
        // Saving needs a loaded edit session; cancelling without saving (the line above) does not.
        if (_editSession is null) { EditorStatus = L("EditorValuesNotLoaded", new object[0]); return; }
        // A save is refused while any field still has an unresolved remote change, so the user
        // must settle each conflict first.
        if (_editSession.PendingRemoteChanges.Count > 0) { EditorStatus = L("EditorResolveConflicts", new object[0]); return; }

        // An empty field list is passed here, while the keep-local path in ResolveConflictAsync
        // passes a single field id.
        var changes = _editSession.CreateChanges([]);
        if (changes.Count == 0) { CloseEditorCore(); return; }

        // The base values are read before any server result is applied, so the diff notifications
        // compare against what the session held before this save.
        var previousValues = changes.ToDictionary(change => change.FieldId, change => _editSession.GetBaseValue(change.FieldId));
        IsEditorSaving = true;
        // The operation id is reused when it is already set and cleared only after a successful
        // save, so a retry after a failure or timeout sends the same id again.
        _pendingOperationId ??= Guid.NewGuid();
        EditorStatus = L("EditorSaving", new object[0]);
        try
        {
            if (_selectedTarget.EntryId is { } entryId)
            {
                // Existing entry: the patch carries the session's server version and false as its
                // last argument, whereas the keep-local conflict path sends true.
                var result = await _apiClient.PatchAccessEntryAsync(
                    entryId,
                    new PatchAccessEntryRequest(_pendingOperationId.Value, _editSession.ServerVersion, changes, false),
                    _shutdown.Token);
                _editSession.CompleteSave(result);
                _selectedTarget.Version = result.Version;
                // The matrix takes the changes the server returned, not the local list, so the
                // cells show what was actually stored.
                ApplyMatrixValues(SelectedBlock, _selectedTarget, result.Changes);
                AddEntryDiffNotifications(result.Cursor, result.Version, SelectedBlock, _selectedTarget, previousValues, result.Changes.Select(change => new FieldChangeDto(change.FieldId, change.Value)));
                _syncCursor.Advance(result.Cursor);
            }
            else
            {
                // The local values are kept for LoadCreateRaceAsync in case the server reports
                // that it did not create a new entry.
                var localValues = changes.ToDictionary(change => change.FieldId, change => change.Value);
                var result = await _apiClient.CreateAccessEntryAsync(
                    new CreateAccessEntryRequest(_pendingOperationId.Value, SelectedBlock.CompanyId, _selectedTarget.BankId, changes),
                    _shutdown.Token);
                _selectedTarget.EntryId = result.EntryId;
                _selectedTarget.Version = result.Version;
                // For a new entry the local change list is applied, because the create response is
                // only read for id, version, cursor and Created.
                ApplyMatrixValues(SelectedBlock, _selectedTarget, changes);
                AddEntryDiffNotifications(result.Cursor, result.Version, SelectedBlock, _selectedTarget, previousValues, changes);
                _syncCursor.Advance(result.Cursor);
                // The target now has an entry id, so the tracked-entry subscription is renewed to
                // include it.
                await SubscribeTrackedEntriesAsync(_shutdown.Token);
                // When Created is false, the editor stays open, the operation id is not cleared,
                // and LoadCreateRaceAsync handles the entry the server returned.
                if (!result.Created)
                {
                    await LoadCreateRaceAsync(result.EntryId, localValues);
                    return;
                }
            }

            _pendingOperationId = null;
            CloseEditorCore();
        }
        catch (AccessEntryConflictException exception)
        {
            // The conflict body may be absent; then only the status changes and the session keeps
            // its current values.
            if (exception.Conflict is not null)
            {
                _editSession.ApplyConflict(exception.Conflict);
                _selectedTarget.Version = exception.Conflict.CurrentVersion;
                ApplySessionToEditorRows();
            }
            EditorStatus = L("EditorConflict", new object[0]);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            EditorStatus = L("EditorEditRevoked", new object[0]);
        }
        catch (HttpRequestException)
        {
            EditorStatus = L("EditorStorageUnavailable", new object[0]);
        }
        catch (TaskCanceledException) when (!_shutdown.IsCancellationRequested)
        {
            EditorStatus = L("EditorSaveTimeout", new object[0]);
        }
        finally
        {
            // The saving flag is reset on every exit path, including uncaught exceptions, so the
            // editor never stays locked.
            IsEditorSaving = false;
        }
    }

    public void OpenHttpsLink(AccessRowViewModel row)
    {
        // Only rows flagged as URLs with a non-blank value are passed on.
        if (!row.IsUrl || string.IsNullOrWhiteSpace(row.EditorValue))
        {
            EditorStatus = L("EditorInvalidHttps", new object[0]);
            return;
        }

        // The allowed host comes from the selected block's browser-field row and is null when
        // there is no block or no such row; SingleOrDefault throws if that row appears twice.
        var trustedHost = SelectedBlock?.Rows.SingleOrDefault(r => r.FieldId == BankingDataIds.BrowserField)?.EditorValue;
        try
        {
            // The launcher's return value is shown in the status; it signals a rejected link by
            // throwing InvalidOperationException.
            var opened = SafeBrowserLauncher.Open(row.EditorValue, trustedHost);
            EditorStatus = L("EditorOpenedHost", new object[] { opened });
        }
        catch (InvalidOperationException)
        {
            EditorStatus = L("EditorLinkRejected", new object[0]);
        }
    }

    public async Task ResolveConflictAsync(AccessRowViewModel row, bool keepLocal)
    {
        // Conflicts can only be resolved for an entry that already exists on the server and for a
        // row that is marked as a conflict.
        if (_editSession is null || _selectedTarget?.EntryId is not { } entryId || !row.IsConflict)
        {
            return;
        }

        if (IsEditorSaving)
        {
            return;
        }

        // Accepting the server value is local only: no request is sent, and it fails when
        // AcceptServer returns false (reported as a redacted server value).
        if (!keepLocal)
        {
            if (!_editSession.AcceptServer(row.FieldId))
            {
                EditorStatus = L("EditorServerValueRedacted", new object[0]);
                return;
            }

            ApplySessionToEditorRows();
            EditorStatus = L("EditorServerAccepted", new object[0]);
            return;
        }

        // Keeping the local value sends only this one field, leaving other dirty fields for the
        // normal save.
        var changes = _editSession.CreateChanges([row.FieldId]);
        if (changes.Count == 0)
        {
            return;
        }

        IsEditorSaving = true;
        try
        {
            // Each keep-local attempt gets a fresh operation id and passes true as the last
            // request argument, unlike the save path.
            var result = await _apiClient.PatchAccessEntryAsync(
                entryId,
                new PatchAccessEntryRequest(Guid.NewGuid(), _editSession.ServerVersion, changes, true),
                _shutdown.Token);
            _editSession.CompleteSave(result);
            _selectedTarget.Version = result.Version;
            _syncCursor.Advance(result.Cursor);
            ApplySessionToEditorRows();
            EditorStatus = L("EditorKeepLocalSaved", new object[] { result.Version });
        }
        catch (AccessEntryConflictException exception)
        {
            if (exception.Conflict is not null)
            {
                _editSession.ApplyConflict(exception.Conflict);
                _selectedTarget.Version = exception.Conflict.CurrentVersion;
                ApplySessionToEditorRows();
            }
            EditorStatus = L("EditorKeepLocalStale", new object[0]);
        }
        catch (HttpRequestException)
        {
            EditorStatus = L("EditorConflictSendFailed", new object[0]);
        }
        finally
        {
            IsEditorSaving = false;
        }
    }

    public async Task OpenEditorHistoryAsync()
    {
        // The record picker is hidden so the panel shows only the currently selected entry's
        // history.
        IsHistoryRecordPickerVisible = false;
        await OpenHistoryAsync();
    }

    public async Task OpenHistoryAsync()
    {
        // The context property is raised first so the header is refreshed even when the method
        // stops at the missing-entry check.
        OnPropertyChanged(nameof(HistoryRecordContext));
        if (_selectedTarget?.EntryId is not { } entryId)
        {
            EditorStatus = L("EditorNoHistory", new object[0]);
            return;
        }

        // This call's token; any later load or CloseHistory increments the counter, and the
        // comparisons below then drop this result.
        var request = ++_historyRequest;
        IsHistoryOpen = true;
        IsHistoryLoading = true;
        _historyVersionRecords.Clear();
        HistoryStatus = L("HistoryLoading", new object[0]);
        HistoryVersions.Clear();
        HistoryDiffFields.Clear();
        SelectedHistoryVersion = null;
        try
        {
            // The context is built before the await so every version is tagged with the entry that
            // was selected when the load began.
            var entryContext = new HistoryRecordOption(
                entryId,
                SelectedBlock.CompanyId,
                _selectedTarget.BankId,
                HistoryRecordContext);
            var versions = await ReadHistoryVersionsAsync(entryId);
            if (request != _historyRequest)
            {
                return;
            }

            foreach (var version in versions)
            {
                // Each change set id is mapped to its entry's context, and a repeated id keeps the
                // last value written.
                _historyVersionRecords[version.ChangeSetId] = entryContext;
                HistoryVersions.Add(version);
            }
            // The newest version by number is preselected, and its diff is loaded after the try
            // block.
            SelectedHistoryVersion = HistoryVersions.OrderByDescending(version => version.Version).FirstOrDefault();
            HistoryStatus = HistoryVersions.Count == 0 ? L("HistoryEmpty", new object[0]) : L("HistoryLoaded", new object[] { HistoryVersions.Count });
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryForbidden", new object[0]);
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryLoadFailed", new object[0]);
        }
        finally
        {
            // Only the latest request clears the loading flag, so a stale request finishing late
            // cannot hide the spinner of a newer one.
            if (request == _historyRequest)
            {
                IsHistoryLoading = false;
            }
        }

        // The diff is loaded outside the try so its own errors set the diff messages instead of
        // the list messages.
        if (request == _historyRequest && SelectedHistoryVersion is not null)
        {
            await LoadSelectedHistoryDiffAsync();
        }
    }

    public void BeginHistorySelection()
    {
        IsHistoryLoading = true;
        IsHistoryRecordPickerVisible = true;
        IsHistorySelectionMode = false;
        HistoryRecordOptions.Clear();
        // An option with all-empty ids stands for all records; OpenSelectedHistoryRecordAsync and
        // RestoreSelectedHistoryVersionAsync check for Guid.Empty.
        HistoryRecordOptions.Add(new HistoryRecordOption(Guid.Empty, Guid.Empty, Guid.Empty, "All"));
        // Only targets that already have an entry id are listed, because unsaved targets have no
        // history.
        foreach (var option in Blocks
            .SelectMany(block => block.Targets
                .Where(target => target.EntryId is not null)
                .Select(target => new HistoryRecordOption(
                    target.EntryId!.Value,
                    block.CompanyId,
                    target.BankId,
                    $"{block.CompanyName} · {target.BankName}")))
            .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            HistoryRecordOptions.Add(option);
        }

        _historyVersionRecords.Clear();
        HistoryVersions.Clear();
        HistoryDiffFields.Clear();
        SelectedHistoryVersion = null;
        // A count of 1 means only the all-records option exists, so there is no saved entry to
        // choose.
        HistoryStatus = HistoryRecordOptions.Count == 1
            ? L("HistorySelectExistingRecord", new object[0])
            : L("HistoryChooseRecord", new object[0]);
        IsHistoryOpen = true;
        SelectedHistoryRecordOption = HistoryRecordOptions[0];
        IsHistoryLoading = false;
    }

    public async Task OpenSelectedHistoryRecordAsync()
    {
        var option = SelectedHistoryRecordOption;
        if (option is null)
        {
            return;
        }

        // The empty entry id marks the all-records option.
        if (option.EntryId == Guid.Empty)
        {
            await OpenAllHistoryAsync();
            return;
        }

        if (!SelectHistoryTarget(option))
        {
            HistoryStatus = L("HistorySelectExistingRecord", new object[0]);
            return;
        }

        await OpenHistoryAsync();
    }

    private bool SelectHistoryTarget(HistoryRecordOption option)
    {
        // Both lookups use SingleOrDefault, so a duplicated company id or bank/entry pair throws
        // instead of returning false.
        var block = Blocks.SingleOrDefault(item => item.CompanyId == option.CompanyId);
        var target = block?.Targets.SingleOrDefault(item => item.BankId == option.BankId && item.EntryId == option.EntryId);
        if (block is null || target is null)
        {
            return false;
        }

        // Changing the selection also moves the editor context, so the dependent bank name,
        // subtitle and record context are raised.
        SelectedBlock = block;
        _selectedTarget = target;
        OnPropertyChanged(nameof(SelectedBankName));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(HistoryRecordContext));
        return true;
    }

    private async Task<List<HistoryVersionDto>> ReadHistoryVersionsAsync(Guid entryId)
    {
        var versions = new List<HistoryVersionDto>();
        // Pages of 100 are read with the current count as offset, e.g. 230 versions take requests
        // at 0, 100 and 200, the last returning 30 with HasMore false.
        for (var hasMore = true; hasMore;)
        {
            var page = await _apiClient.GetHistoryAsync(entryId, versions.Count, 100, _shutdown.Token);
            versions.AddRange(page.Versions);
            // An empty page also ends the loop, so a server that keeps reporting HasMore cannot
            // make it spin forever.
            hasMore = page.HasMore && page.Versions.Count > 0;
        }

        return versions;
    }

    private async Task OpenAllHistoryAsync()
    {
        var request = ++_historyRequest;
        IsHistoryLoading = true;
        HistoryStatus = L("HistoryLoading", new object[0]);
        SelectedHistoryVersion = null;
        HistoryVersions.Clear();
        HistoryDiffFields.Clear();
        _historyVersionRecords.Clear();
        try
        {
            // The semaphore limits history reads to four entries in flight at once.
            using var gate = new SemaphoreSlim(4);
            // ToArray fixes the set of options before the tasks start, so later edits to
            // HistoryRecordOptions do not affect this load.
            var tasks = HistoryRecordOptions
                .Where(record => record.EntryId != Guid.Empty)
                .ToArray()
                .Select(async record =>
                {
                    // Waiting uses the shutdown token, so a shutdown ends queued reads with a
                    // cancellation that this method does not catch.
                    await gate.WaitAsync(_shutdown.Token);
                    try
                    {
                        return (Context: record, Versions: await ReadHistoryVersionsAsync(record.EntryId));
                    }
                    finally
                    {
                        gate.Release();
                    }
                });
            // If any entry's read fails, WhenAll throws and results from the other entries are
            // discarded with it.
            var results = await Task.WhenAll(tasks);
            if (request != _historyRequest)
            {
                return;
            }

            foreach (var result in results)
            {
                foreach (var version in result.Versions)
                {
                    _historyVersionRecords[version.ChangeSetId] = result.Context;
                }
            }

            // Versions from all entries are merged newest first by timestamp, with version number
            // breaking ties.
            foreach (var version in results
                .SelectMany(result => result.Versions)
                .OrderByDescending(version => version.TimestampUtc)
                .ThenByDescending(version => version.Version))
            {
                HistoryVersions.Add(version);
            }

            // The first item is the newest across all records.
            SelectedHistoryVersion = HistoryVersions.FirstOrDefault();
            HistoryStatus = HistoryVersions.Count == 0 ? L("HistoryEmpty", new object[0]) : L("HistoryLoaded", new object[] { HistoryVersions.Count });
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryForbidden", new object[0]);
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryLoadFailed", new object[0]);
        }
        finally
        {
            if (request == _historyRequest)
            {
                IsHistoryLoading = false;
            }
        }

        if (request == _historyRequest && SelectedHistoryVersion is not null)
        {
            await LoadSelectedHistoryDiffAsync();
        }
    }

    public async Task OpenHistoryFromMatrixAsync(AccessCellViewModel cell)
    {
        IsHistoryRecordPickerVisible = false;
        // Only saved targets have history, and the message goes to the matrix status because the
        // history panel is not open.
        if (!cell.Target.EntryId.HasValue)
        {
            MatrixStatus = L("HistorySelectExistingRecord", new object[0]);
            return;
        }
        IsHistorySelectionMode = false;
        // Single throws if the cell's company is not in Blocks.
        SelectedBlock = Blocks.Single(item => item.CompanyId == cell.CompanyId);
        _selectedTarget = cell.Target;
        OnPropertyChanged(nameof(SelectedBankName));
        OnPropertyChanged(nameof(EditorSubtitle));
        await OpenHistoryAsync();
    }

    public void CloseHistory()
    {
        // Incrementing the counter makes any load still in flight drop its result and leave the
        // loading flag alone.
        _historyRequest++;
        IsHistoryLoading = false;
        HistoryDiffFields.Clear();
        HistoryVersions.Clear();
        SelectedHistoryVersion = null;
        HistoryStatus = string.Empty;
        SelectedHistoryRecordOption = null;
        IsHistoryOpen = false;
    }

    public async Task LoadSelectedHistoryDiffAsync()
    {
        if (_selectedTarget?.EntryId is not { } entryId || SelectedHistoryVersion is null)
        {
            HistoryStatus = L("HistorySelectDiff", new object[0]);
            return;
        }

        IsHistoryLoading = true;
        HistoryStatus = L("HistoryDiffLoading", new object[0]);
        HistoryDiffFields.Clear();
        try
        {
            // The diff runs from the selected version's previous version to itself; this call is
            // not guarded by the request counter.
            var diff = await _apiClient.GetHistoryDiffAsync(entryId, SelectedHistoryVersion.PreviousVersion, SelectedHistoryVersion.Version, _shutdown.Token);
            foreach (var field in diff.Fields)
            {
                HistoryDiffFields.Add(field);
            }
            HistoryStatus = HistoryDiffFields.Count == 0 ? L("HistoryDiffSame", new object[0]) : L("HistoryDiffLoaded", new object[] { diff.FromVersion, diff.ToVersion });
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryDiffForbidden", new object[0]);
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryDiffFailed", new object[0]);
        }
        finally
        {
            IsHistoryLoading = false;
        }
    }

    public async Task RestoreSelectedHistoryVersionAsync()
    {
        if (!CanRestoreHistoryVersion || _selectedTarget?.EntryId is not { } entryId || SelectedHistoryVersion is null)
        {
            HistoryStatus = L("HistorySelectRestore", new object[0]);
            return;
        }

        // A restore is refused while the edit session has unsaved fields, so a draft is not
        // silently replaced.
        if (_editSession?.DirtyFields.Count > 0)
        {
            HistoryStatus = L("HistoryRestoreDraft", new object[0]);
            return;
        }

        IsHistoryLoading = true;
        HistoryStatus = L("HistoryRestoring", new object[0]);
        // The version, target and session are captured before the await so the code can tell
        // afterwards whether the selection changed meanwhile.
        var sourceVersion = SelectedHistoryVersion.Version;
        var historyTarget = _selectedTarget;
        var editSession = _editSession;
        try
        {
            // The target's current version is sent with the restore request alongside the version
            // to restore.
            var result = await _apiClient.RestoreAsync(
                entryId,
                new RestoreAccessEntryRequest(Guid.NewGuid(), sourceVersion, historyTarget.Version),
                _shutdown.Token);
            ApplyRestoredEntry(result);
            // The selected target and open session are updated only when they are still the same
            // objects that started the restore.
            if (ReferenceEquals(_selectedTarget, historyTarget) && ReferenceEquals(_editSession, editSession))
            {
                // Max keeps a newer version the sync may have set during the request, e.g. local 9
                // and result 8 leaves 9.
                historyTarget.Version = Math.Max(historyTarget.Version, result.Version);
                // The session takes the restored values only if the result is not older than what
                // it already holds.
                if (IsEditorOpen && editSession is not null && result.Version >= editSession.ServerVersion)
                {
                    editSession.CompleteSave(result);
                    ApplySessionToEditorRows();
                }
            }

            // The view that was showing is reloaded: all records when the picker's all option is
            // selected, otherwise the single entry.
            if (IsHistoryRecordPickerVisible && SelectedHistoryRecordOption?.EntryId == Guid.Empty)
            {
                await OpenAllHistoryAsync();
            }
            else
            {
                await OpenHistoryAsync();
            }
            // Set after the reload, this message replaces the status left by the reload and its
            // diff.
            HistoryStatus = L("HistoryRestored", new object[] { sourceVersion, result.Version });
        }
        catch (AccessEntryConflictException exception)
        {
            // The session is updated only when both a conflict body and an edit session exist.
            if (exception.Conflict is not null && _editSession is not null)
            {
                _editSession.ApplyConflict(exception.Conflict);
                _selectedTarget.Version = exception.Conflict.CurrentVersion;
                ApplySessionToEditorRows();
            }
            HistoryStatus = L("HistoryRestoreConflict", new object[0]);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryRestoreForbidden", new object[0]);
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryRestoreFailed", new object[0]);
        }
        finally
        {
            IsHistoryLoading = false;
        }
    }

    private void ApplyRestoredEntry(PatchAccessEntryResponse result)
    {
        // Each block is scanned because the restored entry id is matched against every target.
        foreach (var block in Blocks)
        {
            var target = block.Targets.SingleOrDefault(item => item.EntryId == result.EntryId);
            // A target already at a newer version is skipped, e.g. target 7 and result 6 stays
            // unchanged, while equal versions still apply.
            if (target is not null && target.Version <= result.Version)
            {
                ApplyMatrixValues(block, target, result.Changes);
                target.Version = result.Version;
            }
        }
        // The matrix view is refreshed once after all blocks have been updated.
        ApplyMatrixView();
    }

}
