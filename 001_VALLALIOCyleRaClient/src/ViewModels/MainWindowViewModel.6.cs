/*
 * Drives the matrix screen's file exchange, the editor session, connection monitoring and
 * permission grid rows. Matrix and metadata exports ask the API for bytes and pass them through
 * one shared file writer that checks the result. Metadata import takes two steps: a preview stores
 * a pending path, preview and operation id only when the server reports valid changes, and apply
 * re-reads that file and sends it with the same id. Every async call uses the `_shutdown` token,
 * which Dispose cancels before it releases the clients. Editor rows are subscribed to change
 * tracking when a session starts and unsubscribed when it closes.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Update;
using VALLALIO.CyleRa.Contracts;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.SignalR.Client;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns with no status change when no selection resolves. Field ids are flattened across all
    /// chosen companies and deduplicated, so a field shown under two companies is requested once.
    /// The selection is cleared only after the file has been written, so a failed export keeps it
    /// for a retry.
    /// </summary>
    public async Task ExportSelectedMatrixAsync(string path)
    {
        var selection = ResolveExportSelection();
        if (selection is null) return;

        try
        {
            var workbook = await _apiClient.ExportMatrixAsync(
                selection.Banks.Select(bank => bank.Id).ToArray(),
                selection.Companies.Select(block => block.CompanyId).ToArray(),
                selection.RowsByCompany.Values.SelectMany(rows => rows).Select(row => row.FieldId).Distinct().ToArray(),
                _shutdown.Token);
            await WriteExportFileAsync(path, workbook.Content, _shutdown.Token);
            CancelExportSelection();
            MatrixStatus = L("MatrixExported");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            // A 403 gets its own message, so this filter must stay before the broader catch, which
            // also accepts HttpRequestException. Exceptions outside the listed types, such as
            // cancellation through `_shutdown`, propagate to the caller.
            MatrixStatus = L("MatrixExportForbidden");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            MatrixStatus = L("MatrixExportFailed");
        }
    }

    /// <summary>
    /// Blank paths and empty content raise InvalidDataException, which callers map to their failure
    /// status. The path is made absolute first so that a relative name still yields a parent folder
    /// to check. A missing folder raises DirectoryNotFoundException, an IOException that the same
    /// catch handles.
    /// </summary>
    private static async Task WriteExportFileAsync(string path, byte[] workbook, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || workbook.Length == 0) throw new InvalidDataException("The export destination or workbook is empty.");
        var file = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(file);
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) throw new DirectoryNotFoundException("The export destination folder does not exist.");
        // FileMode.Create truncates an existing file. FileShare.None keeps other handles out while
        // writing, and WriteThrough asks the OS to send the data past its cache.
        await using var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(workbook, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        // After the flush, the stream length must equal the byte count, so a short write surfaces
        // as IOException rather than as success.
        if (stream.Length != workbook.Length) throw new IOException("The exported workbook was not written completely.");
    }

    /// <summary>
    /// Resets the flags on every bank, block and row, hidden ones included.
    /// </summary>
    private void ClearExportSelection()
    {
        foreach (var bank in Banks) bank.IsExportSelected = false;
        foreach (var block in Blocks)
        {
            block.IsExportSelected = false;
            foreach (var row in block.Rows) row.IsExportSelected = false;
        }
    }

    /// <summary>
    /// Only visible blocks and banks are considered. A company counts as requested when the block
    /// is ticked or one of its matrix-visible rows is ticked. When an axis has nothing ticked, all
    /// of its visible items are taken. For example, if only bank B is ticked, the result is every
    /// visible company, bank B alone, and every matrix-visible row of each company.
    /// </summary>
    private MatrixExportSelection? ResolveExportSelection()
    {
        var visibleCompanies = Blocks.Where(item => item.IsVisible).ToArray();
        var visibleBanks = Banks.Where(item => item.IsVisible).ToArray();
        var requestedCompanies = visibleCompanies.Any(block => block.IsExportSelected ||
            block.Rows.Any(row => row.IsMatrixVisible && row.IsExportSelected));
        var requestedBanks = visibleBanks.Any(bank => bank.IsExportSelected);
        if (!requestedCompanies && !requestedBanks) return null;

        var companies = requestedCompanies
            ? visibleCompanies.Where(block => block.IsExportSelected ||
                block.Rows.Any(row => row.IsMatrixVisible && row.IsExportSelected)).ToArray()
            : visibleCompanies;
        var banks = requestedBanks ? visibleBanks.Where(bank => bank.IsExportSelected).ToArray() : visibleBanks;
        var rows = companies.ToDictionary(block => block.CompanyId, block =>
        {
            // Per company, ticked visible rows win, and otherwise all of its matrix-visible rows
            // are exported.
            var selected = block.Rows.Where(row => row.IsMatrixVisible && row.IsExportSelected).ToArray();
            return selected.Length > 0 ? selected : block.Rows.Where(row => row.IsMatrixVisible).ToArray();
        });
        // Yields null when no visible bank or company remains, or when a chosen company has no
        // matrix-visible rows, instead of exporting an empty block.
        return companies.Length > 0 && banks.Length > 0 && !rows.Values.Any(values => values.Length == 0)
            ? new MatrixExportSelection(companies, banks, rows)
            : null;
    }

    public void ResizeFieldColumn(double horizontalChange)
    {
        // The raw drag delta is added as given. CompanyHeaderWidth depends on the column widths,
        // so it is raised by hand.
        FieldColumnWidth += horizontalChange;
        OnPropertyChanged(nameof(CompanyHeaderWidth));
    }

    public void ResizeBankColumn(Guid bankId, double horizontalChange)
    {
        // An unknown bank id is ignored.
        var bank = Banks.FirstOrDefault(item => item.Id == bankId);
        if (bank is null) return;
        bank.Width += horizontalChange;
        // The new width is copied to that bank's cells in every block, so the cells stay aligned
        // with the resized header.
        foreach (var cell in Blocks.SelectMany(block => block.Rows).SelectMany(row => row.Cells).Where(cell => cell.BankId == bankId))
            cell.ColumnWidth = bank.Width;
        OnPropertyChanged(nameof(CompanyHeaderWidth));
    }

    public void SaveLayoutPreferences(double? windowWidth = null, double? windowHeight = null, bool? isWindowMaximized = null)
    {
        // A null argument reuses the stored window value, so a call with no arguments updates only
        // the column widths. Bank widths are keyed by bank id.
        _layoutPreferences.Save(FieldColumnWidth,
            Banks.ToDictionary(item => item.Id, item => item.Width),
            windowWidth ?? _layoutPreferences.Settings.WindowWidth,
            windowHeight ?? _layoutPreferences.Settings.WindowHeight,
            isWindowMaximized ?? _layoutPreferences.Settings.IsWindowMaximized);
    }

    public void ClearMatrixView()
    {
        // Backing fields are written directly, each with its own notification. The view is then
        // rebuilt once, after all four are reset. FirstOrDefault gives null when an option list is
        // empty.
        _matrixSearchText = string.Empty;
        OnPropertyChanged(nameof(MatrixSearchText));
        _selectedCompanyFilter = CompanyFilterOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedCompanyFilter));
        _selectedBankFilter = BankFilterOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedBankFilter));
        _selectedMatrixSort = MatrixSortOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedMatrixSort));
        ApplyMatrixView();
    }

    public async Task ExportMatrixMetadataAsync(string path)
    {
        try
        {
            // Each export sends a fresh Guid in the request. Status handling matches the matrix
            // export, but there is no selection to resolve or clear.
            var metadata = await _apiClient.ExportMatrixMetadataAsync(
                new ExportMatrixMetadataRequest(Guid.NewGuid()),
                _shutdown.Token);
            await WriteExportFileAsync(path, metadata, _shutdown.Token);
            MatrixStatus = L("MatrixExported");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            MatrixStatus = L("MatrixExportForbidden");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            MatrixStatus = L("MatrixExportFailed");
        }
    }

    /// <summary>Reads a metadata CSV within the import limit; null when it is empty or too large.</summary>
    private static async Task<byte[]?> ReadMetadataImportAsync(string path, CancellationToken cancellationToken)
    {
        // The size is checked from file metadata before reading, so an oversized file is never
        // loaded. A missing or empty file also gives null.
        var file = new FileInfo(path);
        if (!file.Exists || file.Length == 0 || file.Length > MaximumMetadataImportBytes) return null;
        var content = await File.ReadAllBytesAsync(file.FullName, cancellationToken);
        // The length is checked again after reading, because the file can change between the
        // metadata check and the read.
        return content.Length is > 0 and <= MaximumMetadataImportBytes ? content : null;
    }

    public async Task PreviewMetadataImportAsync(string path)
    {
        // Earlier pending and issue state is cleared first, so a preview that fails leaves nothing
        // to apply or export.
        ClearMetadataImportState();
        try
        {
            var content = await ReadMetadataImportAsync(path, _shutdown.Token);
            if (content is null)
            {
                // An empty, missing or oversized file is reported without calling the server.
                MatrixStatus = L("MatrixPreviewSize");
                return;
            }

            var preview = await _apiClient.PreviewMetadataImportAsync(content, _shutdown.Token);
            // The preview is kept only when it has issues, and that is what makes an issue report
            // exportable.
            _lastMetadataImportIssuePreview = preview.Issues.Count > 0 ? preview : null;
            var summary = L("MatrixPreviewSummary", preview.RowCount,
                preview.Companies.WouldCreate, preview.Companies.WouldUpdate, preview.Companies.WouldRestore, preview.Companies.Unchanged,
                preview.Banks.WouldCreate, preview.Banks.WouldUpdate, preview.Banks.WouldRestore, preview.Banks.Unchanged,
                preview.FieldDefinitions.WouldCreate, preview.FieldDefinitions.WouldUpdate, preview.FieldDefinitions.WouldRestore, preview.FieldDefinitions.Unchanged);
            if (preview.Issues.Count > 0)
            {
                // Only the first three issues are listed inline. The "+" marks a list that the
                // server truncated.
                summary += L("MatrixPreviewIssues", preview.Issues.Count, preview.IssuesTruncated ? "+" : string.Empty,
                    string.Join("; ", preview.Issues.Take(3).Select(issue => L("MatrixPreviewIssue", issue.RowNumber, issue.Column, issue.Code))));
            }

            // Apply becomes possible only for a valid preview with proposed changes. Each such
            // preview gets a new operation id, which apply later reuses.
            if (preview is { IsValid: true, HasProposedChanges: true })
            {
                _pendingMetadataImportPath = Path.GetFullPath(path);
                _pendingMetadataImportPreview = preview;
                _pendingMetadataImportOperationId = Guid.NewGuid();
                summary += L("MatrixPreviewApplyReady");
            }

            MatrixStatus = summary;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            MatrixStatus = L("MatrixPreviewForbidden");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            MatrixStatus = L("MatrixPreviewFailed");
        }
        finally
        {
            // Runs on every outcome, so the apply and issue-export states match whatever was
            // cleared or set above.
            OnPropertyChanged(nameof(CanApplyMetadataImport));
            OnPropertyChanged(nameof(CanExportMetadataImportIssues));
        }
    }

    public async Task ExportMetadataImportIssuesAsync(string path)
    {
        // Returns silently when there is no issue preview to export.
        if (!CanExportMetadataImportIssues || _lastMetadataImportIssuePreview is null) return;
        byte[]? report = null;
        try
        {
            report = MetadataImportIssueReport.BuildCsv(_lastMetadataImportIssuePreview);
            // Unlike the export writer, this writes directly with no folder or length check.
            // InvalidDataException is not caught here.
            await File.WriteAllBytesAsync(path, report, _shutdown.Token);
            MatrixStatus = L("MatrixIssueReportSaved", _lastMetadataImportIssuePreview.Issues.Count,
                _lastMetadataImportIssuePreview.IssuesTruncated ? "+" : string.Empty);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            MatrixStatus = L("MatrixIssueReportFailed");
        }
        finally
        {
            // The report bytes are zeroed after the write attempt, whether it succeeded or failed.
            if (report is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(report);
        }
    }

    public async Task ApplyMetadataImportAsync()
    {
        // All three pending values from a successful preview are required, otherwise nothing
        // happens.
        if (!CanApplyMetadataImport || _pendingMetadataImportPath is not { } path ||
            _pendingMetadataImportPreview is not { } preview || _pendingMetadataImportOperationId is not { } operationId) return;

        try
        {
            // The server compares the file with the previewed fingerprints, so a changed file is refused.
            var content = await ReadMetadataImportAsync(path, _shutdown.Token);
            if (content is null)
            {
                // If the file is now empty or too large, the pending import is dropped and a new
                // preview is needed.
                ClearPendingMetadataImport();
                MatrixStatus = L("MatrixApplyFileRejected");
                return;
            }

            var result = await _apiClient.ApplyMetadataImportAsync(content, operationId, preview, _shutdown.Token);
            // State is cleared before the cursor advances and the matrix reloads, so the same
            // preview cannot be applied twice from this client.
            ClearMetadataImportState();
            _syncCursor.Advance(result.Cursor);
            MatrixStatus = L("MatrixApplySuccess", result.ChangedEntityCount, result.Cursor, result.IsReplay ? L("MatrixReplaySuffix") : string.Empty);
            await LoadMatrixAsync();
            // The schema is reloaded only when its view is open.
            if (IsSchemaOpen) await ReloadSchemaAsync();
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            ClearPendingMetadataImport();
            MatrixStatus = L("MatrixApplyForbidden");
        }
        catch (HttpRequestException exception) when (exception.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.PreconditionFailed)
        {
            // Conflict and PreconditionFailed must be caught before the general catch. Every
            // failure path clears the pending import, so any failed apply needs a fresh preview.
            ClearPendingMetadataImport();
            MatrixStatus = L("MatrixApplyStale");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            ClearPendingMetadataImport();
            MatrixStatus = L("MatrixApplyFailed");
        }
    }

    /// <summary>
    /// Drops only the apply state and leaves the issue preview for export.
    /// </summary>
    private void ClearPendingMetadataImport()
    {
        _pendingMetadataImportPath = null;
        _pendingMetadataImportPreview = null;
        _pendingMetadataImportOperationId = null;
        OnPropertyChanged(nameof(CanApplyMetadataImport));
    }

    /// <summary>
    /// Drops both the apply state and the issue preview.
    /// </summary>
    private void ClearMetadataImportState()
    {
        ClearPendingMetadataImport();
        _lastMetadataImportIssuePreview = null;
        OnPropertyChanged(nameof(CanExportMetadataImportIssues));
    }

    public void Dispose()
    {
        // The handler is removed first, and `_shutdown` is cancelled before any resource is
        // released, so in-flight operations see cancellation.
        _localization.LanguageChanged -= OnLanguageChanged;
        _shutdown.Cancel();
        _clipboard.Dispose();
        _manualUpdate.Dispose();
        if (_changeSyncClient is not null)
        {
            // The async dispose is waited on for at most two seconds. If it takes longer, Wait
            // returns false and disposal continues without it.
            try { _changeSyncClient.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception exception) when (exception is AggregateException or OperationCanceledException) { }
            _changeSyncClient = null;
        }
        _deltaGate.Dispose();
        // `_shutdown` is disposed only after it was cancelled and the sync client was released.
        _shutdown.Dispose();
        _healthClient.Dispose();
        _authenticatedApiClient.Dispose();
    }

    private void StartEditSession(AccessEntryDto entry)
    {
        // Without a selected block, no session is created.
        if (SelectedBlock is null) return;
        // The session is limited to the field ids of the selected block's rows.
        var supported = SelectedBlock.Rows.Select(row => row.FieldId).ToArray();
        _editSession = new EntryEditSession(entry, supported);
        var serverFields = entry.Fields.ToDictionary(field => field.FieldId);
        // The flag is set while editor values are loaded and is reset in finally, even if a row
        // throws.
        _suppressEditorTracking = true;
        try
        {
            foreach (var row in SelectedBlock.Rows)
            {
                row.EditorValue = _editSession.GetLocalValue(row.FieldId);
                // Fields that the server does not report get version 0.
                row.LastChangedVersion = serverFields.GetValueOrDefault(row.FieldId)?.LastChangedVersion ?? 0;
                row.IsDirty = false;
                row.ClearConflict();
                // This subscription is removed in CloseEditorCore.
                row.PropertyChanged += OnEditorRowPropertyChanged;
            }
        }
        finally { _suppressEditorTracking = false; }
        OnPropertyChanged(nameof(HasEditorConflicts));
        OnPropertyChanged(nameof(CanSaveEditor));
    }

    private async Task LoadCreateRaceAsync(Guid entryId, IReadOnlyDictionary<Guid, string> localValues)
    {
        // The current entry is fetched and a session started from it, and the user's local values
        // are then laid back over it.
        var entry = await _apiClient.GetAccessEntryAsync(entryId, _shutdown.Token);
        StartEditSession(entry);
        if (_editSession is null) return;
        foreach (var pair in localValues) _editSession.SetLocalValue(pair.Key, pair.Value);
        var fields = entry.Fields.ToDictionary(field => field.FieldId);
        // Each locally edited field becomes a conflict carrying the server's value and version.
        // For example, if the server has field F at version 7, the conflict holds 7 and the server
        // value. A field the server lacks takes entry.Version and a null value.
        _editSession.ApplyConflict(new AccessEntryConflictResponse(entry.Id, entry.Version, false,
            localValues.Keys.Select(fieldId => new ConflictingFieldDto(fieldId,
                fields.GetValueOrDefault(fieldId)?.LastChangedVersion ?? entry.Version,
                fields.GetValueOrDefault(fieldId)?.Value,
                false)).ToArray()));
        ApplySessionToEditorRows(null);
        // The pending operation id is cleared.
        _pendingOperationId = null;
        EditorStatus = L("EditorCreateRace");
    }

    private void CloseEditorCore()
    {
        if (SelectedBlock is not null)
            foreach (var row in SelectedBlock.Rows)
            {
                // The handler is removed before EditorValue is reset, so clearing the values does
                // not reach OnEditorRowPropertyChanged.
                row.PropertyChanged -= OnEditorRowPropertyChanged;
                row.EditorValue = null;
                row.IsDirty = false;
                row.ClearConflict();
            }
        _editSession = null;
        _selectedTarget = null;
        _pendingOperationId = null;
        EditorStatus = string.Empty;
        IsEditorOpen = false;
        SelectedBlock = null;
        OnPropertyChanged(nameof(SelectedBankName));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(HasEditorConflicts));
        OnPropertyChanged(nameof(CanSaveEditor));
        // The deferred schema refresh is queued after the editor state is fully reset.
        QueueDeferredSchemaRefresh();
    }

    private async Task MonitorConnectionAsync(CancellationToken cancellationToken)
    {
        // Each pass shows Connecting, probes health/live, and starts change sync only when the
        // probe succeeds and no interactive login is needed.
        while (!cancellationToken.IsCancellationRequested)
        {
            SetConnectionState(ConnectionState.Connecting);
            try
            {
                using var response = await _healthClient.GetAsync("health/live", cancellationToken);
                SetConnectionState(response.IsSuccessStatusCode ? ConnectionState.Connected : ConnectionState.Disconnected);
                if (response.IsSuccessStatusCode && !IsAuthenticationRequired)
                    await EnsureChangeSyncConnectedAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (AuthenticationRequiredException) { RequireInteractiveAuthentication(); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                SetConnectionState(ConnectionState.Disconnected);
            }
            // Waits at most ten seconds, less if `_connectionWake` is signalled. Cancellation ends
            // the loop.
            try { await _connectionWake.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void SetConnectionState(ConnectionState state)
    {
        // All three connection display properties are derived from this state, so each is raised.
        _connectionState = state;
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(ConnectionDetails));
        OnPropertyChanged(nameof(ConnectionBrush));
    }

    private void OnServerRequestActivityChanged(bool isStarting)
    {
        void Notify()
        {
            OnPropertyChanged(nameof(IsServerRequestInProgress));
            OnPropertyChanged(nameof(IsBusy));
        }

        // The counter is changed with Interlocked because this can run on any thread.
        if (isStarting) Interlocked.Increment(ref _activeServerRequests);
        else Interlocked.Decrement(ref _activeServerRequests);
        var dispatcher = Application.Current?.Dispatcher;
        // Notifications are raised directly when there is no Application or the caller is on the
        // UI thread, and are otherwise posted to the dispatcher.
        if (dispatcher is null || dispatcher.CheckAccess()) Notify();
        else dispatcher.BeginInvoke(Notify);
    }

    private void SetUpdateChecking(bool value)
    {
        // An unchanged value returns early and raises no notifications.
        if (_isUpdateChecking == value) return;
        _isUpdateChecking = value;
        OnPropertyChanged(nameof(IsUpdateChecking));
        OnPropertyChanged(nameof(IsUpdateProgressVisible));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanCheckForUpdates));
    }


    private void RebuildPermissionGrantRows()
    {
        // Lookups are built once per rebuild. The rows are cleared and recreated from
        // PermissionGrants.
        var principals = Principals.ToDictionary(item => item.Id, item => item.DisplayName);
        var groups = PermissionGroups.ToDictionary(item => item.Id, item => item.Name);
        PermissionGrantRows.Clear();
        foreach (var grant in PermissionGrants)
        {
            var principal = principals.GetValueOrDefault(grant.PrincipalId) ?? ShortId(grant.PrincipalId);
            // Scope names are tried in this order: permission group, company, bank, then the short
            // id. A grant without ScopeId covers the entire module.
            var scope = grant.ScopeId is { } scopeId
                ? groups.GetValueOrDefault(scopeId)
                    ?? _matrixMetadata?.Companies.FirstOrDefault(item => item.Id == scopeId)?.Name
                    ?? _matrixMetadata?.Banks.FirstOrDefault(item => item.Id == scopeId)?.Name
                    ?? ShortId(scopeId)
                : L("PermissionEntireModule");
            PermissionGrantRows.Add(new PermissionGrantRowViewModel(
                principal, $"{LocalizePermissionScope(grant.ScopeType)} · {scope}",
                FormatPermissionFlags(grant.Crud, grant.Extended),
                L(grant.IsDeny ? "PermissionDenied" : "PermissionAllowed"), grant.IsArchived));
        }
    }
}
