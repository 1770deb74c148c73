/*
 * Loads the banking access matrix and keeps it current through live change sync.
 * LoadMatrixCoreAsync fetches the matrix metadata, then each entry's values with at most eight
 * requests in flight. It builds bank columns and company blocks of rows and cells, and reports
 * progress in stages: 0, 8 to 72 while entries load, 72 to 97 while blocks are built, then 99 and
 * 100. Sync events from ChangeSyncClient are compared against _syncCursor and _permissionRevision.
 * Newer ones trigger paged catch-up under _deltaGate or a permission reconciliation. That
 * reconciliation refreshes capabilities first, then the permissions tab, then the open editor, and
 * finally reloads the matrix.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Hubs;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
using WebView2CoreEnvironment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;
using WebView2EnvironmentOptions = Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The awaits after the first one resume on the captured context. The Blocks, Banks and
    /// progress updates below assume this runs on the UI dispatcher.
    /// </summary>
    private async Task LoadMatrixCoreAsync()
    {
        // Inline edit must be settled before metadata is replaced.
        await _inlineEditGate.WaitAsync(_shutdown.Token);
        try
        {
            if (_inlineEditingCell is { } editingCell)
            {
                CancelInlineEditCore(editingCell);
            }
        }
        finally
        {
            _inlineEditGate.Release();
        }

        // Interaction stays disabled for the whole rebuild and is only re-enabled once a load has
        // fully succeeded.
        IsMatrixInteractionReady = false;
        IsMatrixLoading = true;
        SetMatrixLoadingProgress(0);
        var loadedSuccessfully = false;
        try
        {
            // The two numeric arguments are passed straight to the API client; everything below is
            // built from this single metadata snapshot.
            var metadata = await _apiClient.GetMatrixAsync(0, 50, _shutdown.Token);
            SetMatrixLoadingProgress(8);
            // Throws if any entry fails, so no blocks are replaced when the load is incomplete.
            var loadedEntries = await LoadMatrixEntryValuesAsync(
                metadata.Entries,
                (completed, total) => ReportEntryProgress(completed, total));
            SetMatrixLoadingProgress(72);
            Banks.Clear();
            foreach (var bank in metadata.Banks)
            {
                var id = bank.Id.ToString("D");
                // Saved per-bank widths are keyed by the bank Guid in "D" format; a bank without a
                // saved width gets 190.
                var width = _layoutPreferences.Settings.BankColumnWidths.GetValueOrDefault(id, 190);
                Banks.Add(new BankColumnViewModel(bank.Id, bank.Name, width));
            }
            Blocks.Clear();
            // Keyed by company and bank pair, so a pair without an entry yields a target with a
            // null EntryId and version 0. A duplicate pair makes ToDictionary throw
            // ArgumentException, which the HttpRequestException handlers below do not catch.
            var entries = metadata.Entries.ToDictionary(entry => (entry.CompanyId, entry.BankId));
            var companyCount = metadata.Companies.Count;
            for (var companyIndex = 0; companyIndex < companyCount; companyIndex++)
            {
                var company = metadata.Companies[companyIndex];
                // Each company gets one target per bank in metadata order. The entry version comes
                // from the freshly loaded values, so every entry listed in metadata must be
                // present in loadedEntries.
                var targets = metadata.Banks.Select(bank => entries.TryGetValue((company.Id, bank.Id), out var entry)
                    ? new AccessTargetViewModel(company.Id, bank.Id, bank.Name, entry.Id, loadedEntries[entry.Id].Version, _localization)
                    : new AccessTargetViewModel(company.Id, bank.Id, bank.Name, null, 0, _localization)).ToArray();
                var block = new AccessBlockViewModel(company.Id, company.Name, targets, true);
                // Only fields belonging to this company are added, in DisplayOrder. Each row gets
                // one cell per target, sized to that bank's column width and flagged when the
                // field is a URL.
                foreach (var field in metadata.FieldDefinitions.Where(f => f.CompanyId == company.Id).OrderBy(field => field.DisplayOrder))
                {
                    block.Rows.Add(new AccessRowViewModel(field.Id, LocalizedFieldName(field), field.DataType, field.IsSensitive, targets.Select(target => new AccessCellViewModel(company.Id, field.Id, target, MatrixCellValue(loadedEntries, target, field.Id), _localization,
                        Banks.First(bank => bank.Id == target.BankId).Width, field.DataType == Sync.SchemaFieldDataType.Url)), _localization));
                }
                Blocks.Add(block);
                // Spreads the block stage over 25 points. With 4 companies, the first block gives
                // 72 + round(6.25) = 78 and the last gives 72 + 25 = 97. The Max guard avoids a
                // division by zero when there are no companies.
                SetMatrixLoadingProgress(72 + (int)Math.Round(25d * (companyIndex + 1) / Math.Max(1, companyCount)));
                // Every second company, and after the last, awaiting an empty Background-priority
                // operation lets higher-priority render and input work run, so the progress
                // display updates during long loads.
                if ((companyIndex + 1) % 2 == 0 || companyIndex + 1 == companyCount)
                {
                    await Application.Current.Dispatcher.InvokeAsync(
                        static () => { },
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            ApplyPersonalBankOrder();
            ApplyCurrentCapabilitiesToRows();
            // The cursor is reset to the snapshot's cursor only after the blocks exist, so later
            // catch-ups continue from the state now shown.
            _syncCursor.Reset(metadata.CurrentCursor);
            _matrixMetadata = metadata;
            _expandAllNext = false;
            OnPropertyChanged(nameof(ExpandCollapseText));
            RebuildMatrixFilterOptions(metadata);
            SetMatrixLoadingProgress(99);
            ApplyMatrixView();
            // Waiting for a Render-priority pass lets the rebuilt view render before 100% is shown
            // and interaction is re-enabled.
            await Application.Current.Dispatcher.InvokeAsync(
                static () => { },
                System.Windows.Threading.DispatcherPriority.Render);
            MatrixLoadingPercentage = 100;
            IsMatrixInteractionReady = true;
            loadedSuccessfully = true;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            // A stale historical successful load must not look loadable after Administrator credentials are revoked.
            ClearMatrixMetadata();
            MatrixStatus = L("MatrixForbidden");
        }
        catch (HttpRequestException)
        {
            MatrixStatus = L("MatrixLoadFailed");
        }
        finally
        {
            // On any failure, including an uncaught exception, interaction stays disabled while
            // the loading flag is still cleared.
            if (!loadedSuccessfully)
            {
                IsMatrixInteractionReady = false;
            }
            IsMatrixLoading = false;
        }
    }

    /// <summary>
    /// Updates both the numeric percentage and the localized status text built from it.
    /// </summary>
    private void SetMatrixLoadingProgress(int percentage)
    {
        MatrixLoadingPercentage = percentage;
        MatrixStatus = L("MatrixLoadingProgress", MatrixLoadingPercentage);
    }

    /// <summary>
    /// Maps entry loading onto the 8 to 72 band: 10 of 40 entries gives 8 + round(64 × 10 / 40) =
    /// 24.
    /// </summary>
    private void ReportEntryProgress(int completed, int total)
    {
        var percentage = 8 + (int)Math.Round(64d * completed / Math.Max(1, total));
        var dispatcher = Application.Current.Dispatcher;
        // Entry fetches call this from arbitrary threads, so off-thread calls are queued to the
        // dispatcher. Math.Max keeps the bar from moving backwards when queued updates arrive out
        // of order.
        if (dispatcher.CheckAccess()) SetMatrixLoadingProgress(Math.Max(MatrixLoadingPercentage, percentage));
        else dispatcher.BeginInvoke(() => SetMatrixLoadingProgress(Math.Max(MatrixLoadingPercentage, percentage)), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RebuildMatrixFilterOptions(BankingMatrixMetadataResponse metadata)
    {
        // A refresh must not discard the administrator's current narrowing. If either selected company or
        // bank has been revoked, fall back independently to “all” for that axis instead of clearing both.
        var selectedCompanyId = SelectedCompanyFilter?.Id;
        // Captures the current selections before the option lists are rebuilt. A null Id means the
        // "all" option was selected.
        var selectedBankId = SelectedBankFilter?.Id;

        CompanyFilterOptions.Clear();
        // The "all" option is always at index 0, which the fallbacks below rely on.
        CompanyFilterOptions.Add(new MatrixFilterOption(null, L("AllCompanies")));
        foreach (var company in metadata.Companies.OrderBy(item => item.DisplayOrder))
        {
            CompanyFilterOptions.Add(new MatrixFilterOption(company.Id, company.Name));
        }
        BankFilterOptions.Clear();
        BankFilterOptions.Add(new MatrixFilterOption(null, L("AllBanks")));
        foreach (var bank in metadata.Banks.OrderBy(item => item.DisplayOrder))
        {
            BankFilterOptions.Add(new MatrixFilterOption(bank.Id, bank.Name));
        }

        // Assigns the backing fields and then raises notifications for both properties. If only
        // the selected company has disappeared, the company filter falls back to "All companies"
        // while the bank selection is kept.
        _selectedCompanyFilter = CompanyFilterOptions.FirstOrDefault(item => item.Id == selectedCompanyId) ?? CompanyFilterOptions[0];
        _selectedBankFilter = BankFilterOptions.FirstOrDefault(item => item.Id == selectedBankId) ?? BankFilterOptions[0];

        OnPropertyChanged(nameof(SelectedCompanyFilter));
        OnPropertyChanged(nameof(SelectedBankFilter));
    }

    /// <summary>
    /// Drops the metadata, view result, rows, columns and filter options. It resets search text,
    /// both filters and the sort (to the first sort option), leaves history selection mode and
    /// clears the notification center, so nothing from a previous load remains visible.
    /// </summary>
    private void ClearMatrixMetadata()
    {
        _matrixMetadata = null;
        _matrixViewResult = null;
        Blocks.Clear();
        Banks.Clear();
        CompanyFilterOptions.Clear();
        BankFilterOptions.Clear();
        _matrixSearchText = string.Empty;
        _selectedCompanyFilter = null;
        _selectedBankFilter = null;
        _selectedMatrixSort = MatrixSortOptions.FirstOrDefault();
        IsHistorySelectionMode = false;
        IsMatrixInteractionReady = false;
        OnPropertyChanged(nameof(MatrixSearchText));
        OnPropertyChanged(nameof(SelectedCompanyFilter));
        OnPropertyChanged(nameof(SelectedBankFilter));
        OnPropertyChanged(nameof(SelectedMatrixSort));
        OnPropertyChanged(nameof(CanExportCurrentMatrix));
        ClearNotificationCenter();
    }

    /// <summary>
    /// Returns the loaded entries keyed by entry Id. An empty input yields an empty dictionary
    /// without any request.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, AccessEntryDto>> LoadMatrixEntryValuesAsync(
        IReadOnlyList<AccessEntryMetadataDto> entries,
        Action<int, int>? reportProgress = null)
    {
        // Bound concurrency and fail the whole load when any entry fails, so partial metadata with
        // missing cells or filter options is never published.
        using var gate = new SemaphoreSlim(8, 8);
        var completed = 0;
        // Task.WhenAll rethrows a failure from any fetch, and the using gate is disposed only
        // after every task has completed.
        var values = await Task.WhenAll(entries.Select(async entry =>
        {
            // Cancelling the shutdown token throws OperationCanceledException here, and
            // LoadMatrixCoreAsync does not catch it.
            await gate.WaitAsync(_shutdown.Token);
            try
            {
                var value = await _apiClient.GetAccessEntryAsync(entry.Id, _shutdown.Token);
                // Fetches finish concurrently, so Interlocked gives each callback a unique count
                // from 1 to entries.Count.
                reportProgress?.Invoke(Interlocked.Increment(ref completed), entries.Count);
                return value;
            }
            finally
            {
                gate.Release();
            }
        }));
        // Throws if two fetched entries share an Id.
        return values.ToDictionary(entry => entry.Id);
    }

    private static void ApplyMatrixValues(
        AccessBlockViewModel block,
        AccessTargetViewModel target,
        IEnumerable<FieldValueDto> values)
    {
        // Converts stored field values into change records so all three overloads share one
        // implementation.
        ApplyMatrixValues(block, target, values.Select(value => new FieldChangeDto(value.FieldId, value.Value)));
    }

    private static void ApplyMatrixValues(
        AccessBlockViewModel block,
        AccessTargetViewModel target,
        IEnumerable<AppliedFieldChangeDto> values)
    {
        ApplyMatrixValues(block, target, values.Select(value => new FieldChangeDto(value.FieldId, value.Value)));
    }

    private static void ApplyMatrixValues(
        AccessBlockViewModel block,
        AccessTargetViewModel target,
        IEnumerable<FieldChangeDto> values)
    {
        // Only fields present in the input are touched; rows without a value keep their current
        // cell value. A repeated FieldId makes ToDictionary throw.
        var byField = values.ToDictionary(value => value.FieldId, value => value.Value);
        foreach (var row in block.Rows
            .Where(row => byField.TryGetValue(row.FieldId, out _)))
        {
            // The cell is located by reference to the target instance, so the target must be the
            // same object held by this block. Single throws if no cell, or more than one,
            // references it.
            var cell = row.Cells.Single(cell => ReferenceEquals(cell.Target, target));
            cell.Value = byField[row.FieldId];
        }
    }

    private async Task EnsureChangeSyncConnectedAsync(CancellationToken cancellationToken)
    {
        if (_changeSyncClient is null)
        {
            // Handlers are attached only when the client is created. Repeated calls reconnect and
            // resubscribe without adding duplicate handlers.
            _changeSyncClient = new ChangeSyncClient(new Uri(_configuration.Api.BaseUrl), _authenticationService);
            _changeSyncClient.EntryChanged += OnEntryChangedAsync;
            _changeSyncClient.PermissionsChanged += OnPermissionsChangedAsync;
            _changeSyncClient.SchemaChanged += OnSchemaChangedAsync;
            _changeSyncClient.StateChanged += OnChangeSyncStateChangedAsync;
            _changeSyncClient.Reconnected += OnReconnectedAsync;
        }
        await _changeSyncClient.EnsureConnectedAsync(cancellationToken);
        // Resubscribes after every connect so entries added by a reload are tracked.
        await SubscribeTrackedEntriesAsync(cancellationToken);
    }

    private async Task SubscribeTrackedEntriesAsync(CancellationToken cancellationToken)
    {
        if (_changeSyncClient is null) return;
        // Permission changes can introduce a subset that was not already visible; entry notifications alone are insufficient.
        var entryIds = await Application.Current.Dispatcher.InvokeAsync(() => Blocks.SelectMany(block => block.Targets)
            .Where(target => target.EntryId.HasValue).Select(target => target.EntryId!.Value).Distinct().ToArray());
        await _changeSyncClient.SubscribeEntriesAsync(entryIds, cancellationToken);
    }

    private async Task DisposeChangeSyncClientAsync()
    {
        if (_changeSyncClient is null) return;
        await _changeSyncClient.DisposeAsync();
        // Cleared after disposal so EnsureChangeSyncConnectedAsync builds a new client. The
        // Disconnected report then updates the connection display.
        _changeSyncClient = null;
        await OnChangeSyncStateChangedAsync(ChangeSyncState.Disconnected);
    }

    private async Task OnChangeSyncStateChangedAsync(ChangeSyncState state)
    {
        // Events may arrive on background threads; state and its dependent notifications are
        // updated on the dispatcher.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _changeSyncState = state;
            OnPropertyChanged(nameof(ConnectionDetails));
            OnPropertyChanged(nameof(CanOpenNotifications));
        });
    }

    private Task OnEntryChangedAsync(ChangeNotificationDto notification)
    {
        // Notifications can arrive out of order. Only fetch when our cursor has not reached the notification.
        return notification.Cursor > _syncCursor.Cursor ? CatchUpChangesAsync() : Task.CompletedTask;
    }

    private Task OnPermissionsChangedAsync(long revision)
    {
        // Stale or repeated revisions are ignored. HandlePermissionRevisionAsync checks the
        // revision again itself.
        return revision > _permissionRevision ? HandlePermissionRevisionAsync(revision) : Task.CompletedTask;
    }

    private Task OnSchemaChangedAsync(long cursor)
    {
        // With the cursor at 120, a schema cursor of 118 is ignored and 125 starts a catch-up.
        return cursor > _syncCursor.Cursor ? CatchUpChangesAsync() : Task.CompletedTask;
    }

    private async Task OnReconnectedAsync()
    {
        // Subscriptions are renewed before catching up on changes missed while disconnected.
        await SubscribeTrackedEntriesAsync(_shutdown.Token);
        await CatchUpChangesAsync();
    }

    private async Task CatchUpChangesAsync()
    {
        // Serializes catch-ups, so overlapping notifications run one after another. Each run
        // resumes from the cursor the previous one left.
        await _deltaGate.WaitAsync(_shutdown.Token);
        try
        {
            bool hasMore;
            do
            {
                // Reads at most 100 changes per page, starting from the current cursor, and loops
                // while the server reports more.
                var page = await _apiClient.GetChangesAsync(_syncCursor.Cursor, 100, _shutdown.Token);
                // A newer permission revision in the page is handled before the page's deltas are
                // applied.
                if (page.PermissionRevision > _permissionRevision) await HandlePermissionRevisionAsync(page.PermissionRevision);
                // Only the deltas returned by the cursor's Apply are processed, one at a time in
                // order.
                var normalized = _syncCursor.Apply(page);
                foreach (var delta in normalized)
                {
                    await ApplySyncChangeAsync(delta);
                }
                hasMore = page.HasMore;
            } while (hasMore);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (HttpRequestException)
        {
            // One failed catch-up must not leave the notification center pinned to a stale Connected state.
            await OnChangeSyncStateChangedAsync(ChangeSyncState.Disconnected);
        }
        finally
        {
            _deltaGate.Release();
        }
    }

    private async Task HandlePermissionRevisionAsync(long revision)
    {
        // Out-of-order permission, entry and reconnect notifications must not reapply an already handled revision.
        if (revision <= _permissionRevision) return;
        await Application.Current.Dispatcher.InvokeAsync(() => ReplaceNotificationsForPermissionRevision(revision));
        // Recorded before the following awaits, so another notification carrying the same revision
        // returns early.
        _permissionRevision = revision;
        // Always reconcile administrator tabs first so the matrix reload below uses the final capability state.
        await Application.Current.Dispatcher.InvokeAsync(() => RefreshAdministrativeCapabilityAsync()).Task.Unwrap();
        // The permissions tab is refreshed only when it is open and the refreshed capabilities
        // still allow managing permissions.
        if (IsPermissionsOpen && CanManagePermissions) await Application.Current.Dispatcher.InvokeAsync(RefreshPermissionsAsync).Task.Unwrap();
        var readRevoked = false;
        // Guid.TryParse fails when there is no selected target or no entry id, which skips the
        // check.
        if (IsEditorOpen && Guid.TryParse(_selectedTarget?.EntryId?.ToString(), out var entryId))
        {
            try
            {
                // Verify the exact open entry directly so a revoked bank permission cannot keep an invalid
                // Edit/History dialog open.
                await _apiClient.GetAccessEntryAsync(entryId, _shutdown.Token);
                await Application.Current.Dispatcher.InvokeAsync(() => EditorStatus = L("EditorPermissionsChanged"));
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
            {
                readRevoked = true;
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CloseHistory();
                    CloseEditorCore();
                    MatrixStatus = L("MatrixReadRevoked");
                });
            }
        }
        // The matrix is reloaded when no editor is open or the open entry became unreadable. An
        // editor still holding a readable entry only gets a status message and no reload.
        if (!IsEditorOpen || readRevoked)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await LoadMatrixAsync();
                await SubscribeTrackedEntriesAsync(_shutdown.Token);
            }).Task.Unwrap();
        }
    }

    private async Task RefreshAdministrativeCapabilityAsync(Task<CurrentCapabilitiesResponse>? capabilities = null, Task<VpnAccessResponse>? vpnAccess = null, Task<QwsAccessResponse>? qwsAccess = null, Task<DrawioAccessResponse>? drawioAccess = null)
    {
        // Without a signed-in object id, every capability is cleared without calling the API.
        if (string.IsNullOrWhiteSpace(_currentObjectId))
        {
            CanManagePermissions = CanManageSchema = CanViewAudit = CanExportAudit = CanExportMatrix = false;
            CanWriteMatrix = CanCopyMatrix = CanAccessBanking = CanAccessDrawio = CanAccessVpn = CanAccessQwsTreasury = CanAccessQwsLegal = false;
            return;
        }

        try
        {
            // Callers may pass an already started request; otherwise a new one is made.
            var response = await (capabilities ?? _apiClient.GetCurrentCapabilitiesAsync(_shutdown.Token));
            // Administrator requires all three extended flags; any one missing makes the user a
            // regular user.
            _currentUserIsAdministrator = (response.Extended & ExtendedManagePermissions) != 0
                && (response.Extended & ExtendedManageSchema) != 0
                && (response.Extended & ExtendedViewAudit) != 0;
            CanManagePermissions = _currentUserIsAdministrator;
            CanManageSchema = _currentUserIsAdministrator;
            CanViewAudit = _currentUserIsAdministrator;
            // Export is single-purpose; Administrator alone does not imply matrix or audit export.
            CanExportAudit = _currentUserIsAdministrator && (response.Extended & 4) != 0;
            CanExportMatrix = _currentUserIsAdministrator && (response.Extended & 4) != 0;
            // Writing needs both Create and Update; View alone grants banking access.
            CanWriteMatrix = ((ObjectCapabilities)response.Crud & ObjectCapabilities.Create) != 0
                && ((ObjectCapabilities)response.Crud & ObjectCapabilities.Update) != 0;
            CanCopyMatrix = (response.Extended & ExtendedCopy) != 0;
            CanAccessBanking = ((ObjectCapabilities)response.Crud & ObjectCapabilities.View) != 0;
            CurrentUserRole = L(_currentUserIsAdministrator ? "RoleAdministrator" : "RoleUser");
            // Math.Max keeps the permission revision from moving backwards when responses race.
            _permissionRevision = Math.Max(_permissionRevision, response.Revision);
            // Open administrative dialogs are closed as soon as their capability is gone.
            if (!CanManagePermissions) ClosePermissions();
            if (!CanManageSchema) CloseSchema();
            if (!CanViewAudit) CloseAudit();

            // VPN/QWS/Drawio access is refreshed independently of Banking CRUD.
            await Task.WhenAll(RefreshVpnAccessAsync(vpnAccess), RefreshQwsAccessAsync(qwsAccess), RefreshDrawioAccessAsync(true, drawioAccess));
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            // On Forbidden, every capability including VPN and Drawio is cleared and all
            // administrative dialogs are closed.
            CanManagePermissions = CanManageSchema = CanViewAudit = CanExportAudit = CanExportMatrix = false;
            CanWriteMatrix = CanCopyMatrix = CanAccessBanking = CanAccessDrawio = CanAccessVpn = CanAccessQwsTreasury = CanAccessQwsLegal = false;
            ClosePermissions();
            CloseSchema();
            CloseAudit();
        }
        catch (HttpRequestException)
        {
            // A transient capability failure must not leave stale privileged UI visible or mutable.
            CanManagePermissions = CanManageSchema = CanViewAudit = CanExportAudit = CanExportMatrix = false;
            // This branch leaves CanAccessDrawio and CanAccessVpn unchanged and closes no dialogs.
            CanWriteMatrix = CanCopyMatrix = CanAccessBanking = CanAccessQwsTreasury = CanAccessQwsLegal = false;
        }
    }

    private async Task RefreshQwsAccessAsync(Task<QwsAccessResponse>? pending = null)
    {
        // QWS access is off when the feature is disabled in configuration or no user is signed in.
        if (!_configuration.Qws.Enabled || string.IsNullOrWhiteSpace(_currentObjectId))
        {
            CanAccessQwsTreasury = CanAccessQwsLegal = false;
            return;
        }

        try
        {
            var response = await (pending ?? _apiClient.GetQwsAccessAsync(_shutdown.Token));
            // Each area is granted only by an allowed entry whose Id matches exactly; absent
            // entries mean no access.
            CanAccessQwsTreasury = response.Entries.Any(item => item.Id == "treasury" && item.Allowed);
            CanAccessQwsLegal = response.Entries.Any(item => item.Id == "legal" && item.Allowed);
            _permissionRevision = Math.Max(_permissionRevision, response.PermissionRevision);
        }
        catch (HttpRequestException)
        {
            // Any HTTP failure removes both QWS permissions.
            CanAccessQwsTreasury = CanAccessQwsLegal = false;
        }
    }

    public async Task RefreshDrawioAccessAsync(bool preserveOnTransientFailure = true, Task<DrawioAccessResponse>? pending = null)
    {
        if (string.IsNullOrWhiteSpace(_currentObjectId))
        {
            CanAccessDrawio = false;
            return;
        }

        try
        {
            var response = await (pending ?? _apiClient.GetDrawioAccessAsync(_shutdown.Token));
            CanAccessDrawio = response.Allowed;
            // When access is not allowed, the CRUD flags are set to 0 and Drawio permission
            // management is turned off.
            SetDrawioCrud(response.Allowed ? response.Crud : 0);
            CanManageDrawioPermissions = response.Allowed && response.CanManagePermissions;
            // Capability refreshes can race, so keep the newer monotonic revision.
            _permissionRevision = Math.Max(_permissionRevision, response.PermissionRevision);
        }
        catch (HttpRequestException exception) when (DrawioFailureRecoveryPolicy.IsConfirmedAccessRevocation(exception.StatusCode))
        {
            // Only statuses that the recovery policy treats as confirmed revocation remove access
            // here.
            CanAccessDrawio = false;
        }
        // A transient Drawio failure keeps the current access state.
        catch (HttpRequestException) when (preserveOnTransientFailure)
        {
        }
    }
}
