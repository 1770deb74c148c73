/*
 * Drives the main window against the CyleRa API. InitializeAsync reads capabilities, the entry
 * matrix, required-field marks, the audit page and QWS access. Selecting an entry loads it into a
 * draft: an editor session plus the rows that show it. Drafts are kept per entry id, so switching
 * entries keeps unsaved edits, and a revisit merges the server copy into the session. Saves,
 * conflict choices, secret copies, history, CSV jobs and QWS bootstrap share one API client and
 * one shutdown token, and they report through Status and HistoryStatus. DisposeAsync tries to
 * revoke the QWS sessions created here, then cancels the token.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.ViewModels;

/// <summary>
/// Pairs the accepted bootstrap response with the nonce that was sent in its request.
/// </summary>
public sealed record QwsBootstrapLaunch(CreateQwsBootstrapResponse Response, string ClientNonce);

/// <summary>One access entry in the entry list: the bank, its company and the stored version, which a write moves on.</summary>
public sealed class EntrySummaryItem(Guid id, string title, string subtitle, string detail) : INotifyPropertyChanged
{
    private string _detail = detail;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; } = id;

    public string Title { get; } = title;

    public string Subtitle { get; } = subtitle;

    public string Detail
    {
        get => _detail;
        set
        {
            // Every set raises PropertyChanged, even when the value is equal.
            _detail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
        }
    }
}

public sealed class MainWindowViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// A bit tested against capabilities.Crud. For example, a Crud value of 5 (binary 101) has it,
    /// and 3 (binary 011) does not.
    /// </summary>
    private const int CrudEdit = 4;
    /// <summary>
    /// A bit tested against capabilities.Extended in the same way: any value with that bit set
    /// enables copying.
    /// </summary>
    private const int ExtendedCopy = 128;
    private readonly CyleRaApiClient _apiClient;
    private readonly MacClientSettings _settings;
    /// <summary>
    /// All labels and status strings come from this one instance, created for Russian. L formats
    /// them with arguments.
    /// </summary>
    private readonly ClientLocalization _localization = new(ClientLanguage.Russian);
    /// <summary>
    /// Passed to every API call and file write here. DisposeAsync cancels it after revoking the QWS
    /// sessions.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Ids of QWS native sessions accepted by CreateQwsBootstrapAsync and not yet revoked.
    /// RevokeQwsSessionAsync ignores any id that is not listed here.
    /// </summary>
    private readonly HashSet<Guid> _qwsNativeSessions = [];
    /// <summary>
    /// One draft per entry id, kept across selection changes. RefreshAfterImportAsync is the only
    /// place that removes drafts, and it removes only those without unsaved changes.
    /// </summary>
    private readonly Dictionary<Guid, LoadedEntry> _drafts = [];
    /// <summary>
    /// Continuations run asynchronously, so the code awaiting Disposed, such as App's Closed
    /// handler, does not run inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IReadOnlyList<FieldDefinitionDto> _fieldDefinitions = [];
    /// <summary>
    /// Ids of required fields from the schema. It is empty when the schema could not be read, and
    /// then no row is marked required.
    /// </summary>
    private HashSet<Guid> _requiredFieldIds = [];
    /// <summary>
    /// The draft shown in the editor. It changes only after an entry has loaded successfully.
    /// </summary>
    private LoadedEntry? _draft;
    /// <summary>
    /// True while ShowSession writes session values into rows, so that the rows' Value change
    /// handlers do not record those writes as local edits.
    /// </summary>
    private bool _showingSession;
    private EntrySummaryItem? _selectedEntry;
    private HistoryVersionItem? _selectedHistoryVersion;
    private string _status = string.Empty;
    private string _historyStatus = string.Empty;
    private bool _canEdit;
    private bool _canCopy;
    private bool _canAccessQwsTreasury;
    private bool _canAccessQwsLegal;

    public MainWindowViewModel(CyleRaApiClient apiClient, MacClientSettings settings)
    {
        _apiClient = apiClient;
        _settings = settings;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Asks the window to close a QWS entry, or every entry when null.</summary>
    public event Func<string?, Task>? QwsCloseRequested;

    public ObservableCollection<EntrySummaryItem> Entries { get; } = [];

    public ObservableCollection<EditorFieldItem> EditorFields { get; } = [];

    public ObservableCollection<HistoryVersionItem> HistoryVersions { get; } = [];

    public ObservableCollection<HistoryDiffFieldItem> HistoryDiffFields { get; } = [];

    public ObservableCollection<AuditEventItem> AuditEvents { get; } = [];

    public EntrySummaryItem? SelectedEntry { get => _selectedEntry; set => Set(ref _selectedEntry, value); }

    public HistoryVersionItem? SelectedHistoryVersion { get => _selectedHistoryVersion; set => Set(ref _selectedHistoryVersion, value); }

    public string Status { get => _status; private set => Set(ref _status, value); }

    public string HistoryStatus { get => _historyStatus; private set => Set(ref _historyStatus, value); }

    public bool CanEdit { get => _canEdit; private set => Set(ref _canEdit, value); }

    public bool CanCopy { get => _canCopy; private set => Set(ref _canCopy, value); }

    public bool CanAccessQwsTreasury
    {
        get => _canAccessQwsTreasury;
        private set
        {
            // Only a change from true to false asks the window to close the module. Setting false
            // again, or granting access, requests nothing.
            if (Set(ref _canAccessQwsTreasury, value) && !value)
            {
                _ = QwsCloseRequested?.Invoke("treasury");
            }
        }
    }

    public bool CanAccessQwsLegal
    {
        get => _canAccessQwsLegal;
        private set
        {
            if (Set(ref _canAccessQwsLegal, value) && !value)
            {
                _ = QwsCloseRequested?.Invoke("legal");
            }
        }
    }

    public int ClipboardClearSeconds => _settings.ClipboardClearSeconds;

    public Uri QwsPublicOrigin => _settings.QwsPublicOrigin;

    public string ExportLabel => L("ExportCsv");

    public string ImportLabel => L("ImportCsv");

    public string ExportAuditLabel => L("AuditExportCsv");

    public string AuditTitle => L("AuditTitle");

    public string HistoryTitle => L("History");

    public string SaveLabel => L("SettingsSave");

    public string QwsCloseLabel => L("QwsClose");

    public string QwsLoadingLabel => L("QwsLoading");

    /// <summary>The last CSV whose preview the server found valid, with that preview; Save applies it.</summary>
    internal (byte[] Csv, MetadataImportPreviewResponse Preview)? LastPreviewedImport { get; private set; }

    /// <summary>Completes once DisposeAsync has run, so the app can exit after the window's cleanup.</summary>
    internal Task Disposed => _disposed.Task;

    public async Task InitializeAsync()
    {
        try
        {
            // When the capabilities or the matrix cannot be read, the catch below leaves Entries
            // as they were and turns editing and copying off.
            var capabilities = await _apiClient.GetCurrentCapabilitiesAsync(_shutdown.Token);
            CanEdit = (capabilities.Crud & CrudEdit) != 0;
            CanCopy = (capabilities.Extended & ExtendedCopy) != 0;
            var matrix = await _apiClient.GetMatrixAsync(0, 500, _shutdown.Token);
            _fieldDefinitions = matrix.FieldDefinitions;
            // The required marks are read before any row is built, so rows created on a later
            // selection carry them.
            await LoadRequiredFieldsAsync();
            var companies = matrix.Companies.ToDictionary(company => company.Id, company => company.Name);
            var banks = matrix.Banks.ToDictionary(bank => bank.Id, bank => bank.Name);
            Entries.Clear();
            foreach (var entry in matrix.Entries)
            {
                // A bank or company id missing from the matrix shows the NoEntry text rather than
                // failing.
                Entries.Add(new EntrySummaryItem(
                    entry.Id,
                    banks.GetValueOrDefault(entry.BankId, L("NoEntry")),
                    companies.GetValueOrDefault(entry.CompanyId, L("NoEntry")),
                    L("EditorVersion", entry.Version)));
            }

            Status = L("ConnectionStorage");
        }
        catch (HttpRequestException)
        {
            CanEdit = CanCopy = false;
            Status = L("ConnectionDisconnected");
        }

        // Audit and QWS access load whether or not the block above succeeded, and each handles its
        // own HTTP failures.
        await LoadAuditAsync();
        await RefreshQwsAccessAsync();
    }

    /// <summary>
    /// After a metadata import: the field names and required marks are read again, and the open
    /// entry is shown with them. A draft with unsaved values keeps its rows.
    /// </summary>
    public async Task RefreshAfterImportAsync()
    {
        try
        {
            _fieldDefinitions = (await _apiClient.GetMatrixAsync(0, 500, _shutdown.Token)).FieldDefinitions;
            await LoadRequiredFieldsAsync();
        }
        catch (HttpRequestException)
        {
            Status = L("ConnectionDisconnected");
            return;
        }

        // Drafts without dirty fields are dropped so that their rows are rebuilt from the new
        // definitions. The set is copied first, so removing entries does not alter the sequence
        // being walked.
        foreach (var (entryId, _) in _drafts.Where(item => item.Value.Session.DirtyFields.Count == 0).ToArray())
        {
            _drafts.Remove(entryId);
        }

        // A dropped draft is rebuilt here for the selected entry, and a kept one is merged with
        // the server copy.
        await LoadSelectedEntryAsync();
        await LoadAuditAsync();
    }

    public async Task RefreshQwsAccessAsync()
    {
        try
        {
            var response = await _apiClient.GetQwsAccessAsync(_shutdown.Token);
            // Access is granted only when the id is listed with Allowed set. The setters close a
            // module whose access has just turned false.
            CanAccessQwsTreasury = response.Entries.Any(item => item.Id == "treasury" && item.Allowed);
            CanAccessQwsLegal = response.Entries.Any(item => item.Id == "legal" && item.Allowed);
        }
        catch (HttpRequestException)
        {
            // An unreachable server counts as no access, which closes any open QWS module.
            CanAccessQwsTreasury = CanAccessQwsLegal = false;
        }
    }

    public async Task LoadSelectedEntryAsync()
    {
        if (SelectedEntry is not { } selected)
        {
            return;
        }

        Status = L("EditorLoading");
        try
        {
            var entry = await _apiClient.GetAccessEntryAsync(selected.Id, _shutdown.Token);
            // The selection can change while the request is awaited. A reply for an entry that is
            // no longer selected is dropped, so it cannot replace a newer entry's rows.
            if (SelectedEntry != selected)
            {
                return;
            }

            var values = entry.Fields.ToDictionary(field => field.FieldId);
            if (!_drafts.TryGetValue(entry.Id, out var draft))
            {
                // Only the definitions of the entry's company become rows, in DisplayOrder. A
                // definition with no stored value gets an empty row.
                var fields = _fieldDefinitions
                    .Where(field => field.CompanyId == entry.CompanyId)
                    .OrderBy(field => field.DisplayOrder)
                    .Select(field => new EditorFieldItem(field, values.GetValueOrDefault(field.Id), _requiredFieldIds.Contains(field.Id)))
                    .ToList();
                draft = new LoadedEntry(entry.Id, new EntryEditSession(entry, fields.Select(item => item.FieldId)), fields);
                foreach (var item in fields)
                {
                    // Each user edit is copied into the session. The draft and the row are
                    // captured, so this keeps working after the user switches entries and comes
                    // back.
                    item.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(EditorFieldItem.Value) && !_showingSession)
                        {
                            draft.Session.SetLocalValue(item.FieldId, item.Value);
                        }
                    };
                }

                _drafts.Add(entry.Id, draft);
            }
            else
            {
                // Unedited fields take the server's value; an edited field the server changed meanwhile is a conflict.
                draft.Session.ApplyRemote(entry);
                ShowSession(draft);
            }

            // On a failed load the editor keeps the previous entry's rows and its draft.
            _draft = draft;
            EditorFields.Clear();
            foreach (var item in draft.Fields)
            {
                EditorFields.Add(item);
            }

            // While any field conflicts with the server, the status shows the conflict rather than
            // the version.
            Status = draft.Session.PendingRemoteChanges.Count > 0
                ? L("EditorConflict")
                : L("EditorVersion", entry.Version);
            await LoadHistoryAsync(entry.Id);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            Status = L("EditorForbidden");
        }
        catch (HttpRequestException)
        {
            Status = L("EditorLoadFailed");
        }
    }

    /// <summary>
    /// Returns the text to copy, or null when nothing may be copied, with Status saying why.
    /// </summary>
    public async Task<string?> GetClipboardValueAsync(EditorFieldItem field)
    {
        if (!CanCopy || _draft is null)
        {
            return null;
        }

        // A plain field's current text, edited or not, is returned without asking the server.
        if (!field.IsSecret)
        {
            Status = L("MatrixCellCopied");
            return field.Value;
        }

        // Only the saved server value of a secret is copied, never an unsaved draft.
        if (field.IsEdited)
        {
            Status = L("EditorSaveSecretFirst");
            return null;
        }

        try
        {
            // Asks the server for the secret at the session's server version, with a new request
            // id.
            var response = await _apiClient.CopySecretAsync(
                _draft.EntryId,
                new CopySecretRequest(Guid.NewGuid(), field.FieldId, _draft.Session.ServerVersion),
                _shutdown.Token);
            Status = L("EditorSecretCopied", ClipboardClearSeconds);
            return response.Value;
        }
        catch (HttpRequestException exception)
        {
            // A Conflict status means the session's version is stale; Forbidden means copying is
            // not permitted for this user.
            Status = exception.StatusCode switch
            {
                HttpStatusCode.Conflict => L("EditorCopyStale"),
                HttpStatusCode.Forbidden => L("EditorCopyForbidden"),
                _ => L("EditorCopyFailed")
            };
            return null;
        }
    }

    public Task AcceptServerConflictAsync(EditorFieldItem field)
    {
        if (!field.HasConflict || _draft is null)
        {
            return Task.CompletedTask;
        }

        // Since && binds tighter than ||, this reads as: a secret with no known server value, or a
        // field the session refuses to take from the server. Both cases show the redacted message
        // and change nothing.
        if (field.ServerValue is null && field.IsSecret || !_draft.Session.AcceptServer(field.FieldId))
        {
            Status = L("EditorServerValueRedacted");
            return Task.CompletedTask;
        }

        // The rows are redrawn from the session after the server value has been taken.
        ShowSession(_draft);
        Status = L("EditorServerAccepted");
        return Task.CompletedTask;
    }

    public async Task KeepLocalConflictAsync(EditorFieldItem field)
    {
        if (!field.HasConflict || _draft is not { } draft)
        {
            return;
        }

        // Only this one field is sent, flagged KeepLocal, so the local value is written over the
        // server's.
        var changes = draft.Session.CreateChanges([field.FieldId]);
        try
        {
            var result = await _apiClient.PatchAccessEntryAsync(
                draft.EntryId,
                new PatchAccessEntryRequest(Guid.NewGuid(), draft.Session.ServerVersion, changes, KeepLocal: true),
                _shutdown.Token);
            Status = L("EditorKeepLocalSaved", result.Version);
            await CompleteWriteAsync(draft, changes, result);
        }
        catch (AccessEntryConflictException exception)
        {
            // When the refusal carries conflict details, they are merged into the session and
            // shown. Otherwise only the status changes.
            if (exception.Conflict is { } conflict)
            {
                draft.Session.ApplyConflict(conflict);
                ShowSession(draft);
            }

            Status = L("EditorKeepLocalStale");
        }
        catch (HttpRequestException)
        {
            Status = L("EditorConflictSendFailed");
        }
    }

    /// <summary>
    /// Sends the entry's edited fields at the session's server version. A field that another client
    /// changed meanwhile comes back as a conflict, which the row's banner then shows.
    /// </summary>
    public async Task SaveEntryAsync()
    {
        if (!CanEdit || _draft is not { } draft)
        {
            return;
        }

        // A save is refused while any conflict is unresolved; each conflicting row must be
        // accepted or kept first.
        if (draft.Session.PendingRemoteChanges.Count > 0)
        {
            Status = L("EditorResolveConflicts");
            return;
        }

        // When there is nothing to send, the method returns without changing Status.
        var changes = draft.Session.CreateChanges([]);
        // A required field left empty is not sent; its row already says why.
        if (changes.Count == 0 || draft.Fields.Any(field => field.ShowRequiredError))
        {
            return;
        }

        Status = L("EditorSaving");
        try
        {
            // The request id is new on each attempt, and the version is the one the session last
            // took from the server.
            var result = await _apiClient.PatchAccessEntryAsync(
                draft.EntryId,
                new PatchAccessEntryRequest(Guid.NewGuid(), draft.Session.ServerVersion, changes),
                _shutdown.Token);
            Status = L("EditorVersion", result.Version);
            await CompleteWriteAsync(draft, changes, result);
        }
        catch (AccessEntryConflictException exception)
        {
            if (exception.Conflict is { } conflict)
            {
                draft.Session.ApplyConflict(conflict);
                ShowSession(draft);
            }

            Status = L("EditorConflict");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            Status = L("EditorEditRevoked");
        }
        catch (HttpRequestException)
        {
            Status = L("EditorStorageUnavailable");
        }
    }

    public async Task LoadSelectedHistoryDiffAsync()
    {
        if (_draft is null || SelectedHistoryVersion is not { } version)
        {
            HistoryStatus = L("HistorySelectDiff");
            return;
        }

        HistoryStatus = L("HistoryDiffLoading");
        // Old diff rows are cleared before the request, so a failed load leaves the list empty.
        HistoryDiffFields.Clear();
        try
        {
            // The diff runs from the selected version's PreviousVersion to its Version.
            var diff = await _apiClient.GetHistoryDiffAsync(_draft.EntryId, version.PreviousVersion, version.Version, _shutdown.Token);
            foreach (var field in diff.Fields)
            {
                HistoryDiffFields.Add(new HistoryDiffFieldItem(field));
            }

            // A diff with no fields means the two versions hold the same values.
            HistoryStatus = HistoryDiffFields.Count == 0
                ? L("HistoryDiffSame")
                : L("HistoryDiffLoaded", diff.FromVersion, diff.ToVersion);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryDiffForbidden");
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryDiffFailed");
        }
    }

    public async Task ExportMatrixMetadataAsync(string path)
    {
        try
        {
            var csv = await _apiClient.ExportMatrixMetadataAsync(new ExportMatrixMetadataRequest(Guid.NewGuid()), _shutdown.Token);
            // The file is written only after the server has returned the CSV. A write failure gets
            // the same status as a failed download.
            await File.WriteAllBytesAsync(path, csv, _shutdown.Token);
            Status = L("MatrixExported");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            Status = L("MatrixExportForbidden");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Status = L("MatrixExportFailed");
        }
    }

    public async Task PreviewMetadataImportAsync(string path)
    {
        LastPreviewedImport = null;
        try
        {
            var csv = await File.ReadAllBytesAsync(path, _shutdown.Token);
            // An empty file or one larger than 524,288 bytes is rejected before upload. For
            // example, 524,288 bytes pass and 524,289 do not.
            if (csv.Length is 0 or > 512 * 1024)
            {
                Status = L("MatrixPreviewSize");
                return;
            }

            var preview = await _apiClient.PreviewMetadataImportAsync(csv, _shutdown.Token);
            var summary = L(
                "MatrixPreviewSummary",
                preview.RowCount,
                preview.Companies.WouldCreate, preview.Companies.WouldUpdate, preview.Companies.WouldRestore, preview.Companies.Unchanged,
                preview.Banks.WouldCreate, preview.Banks.WouldUpdate, preview.Banks.WouldRestore, preview.Banks.Unchanged,
                preview.FieldDefinitions.WouldCreate, preview.FieldDefinitions.WouldUpdate, preview.FieldDefinitions.WouldRestore, preview.FieldDefinitions.Unchanged);
            if (preview.Issues.Count > 0)
            {
                // The issue list is appended. A "+" after the count marks a list the server
                // truncated.
                summary += L(
                    "MatrixPreviewIssues",
                    preview.Issues.Count,
                    preview.IssuesTruncated ? "+" : string.Empty,
                    string.Join("; ", preview.Issues.Select(issue => L("MatrixPreviewIssue", issue.RowNumber, issue.Column, issue.Code))));
            }

            if (preview.IsValid)
            {
                // Only a valid preview is kept, together with the exact bytes previewed, so Save
                // applies those bytes even if the file changes afterwards.
                LastPreviewedImport = (csv, preview);
                summary += L("MatrixPreviewApplyReady");
            }

            Status = summary;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            Status = L("MatrixPreviewForbidden");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Status = L("MatrixPreviewFailed");
        }
    }

    public async Task ExportAuditAsync(string path)
    {
        try
        {
            var csv = await _apiClient.ExportAuditAsync(_shutdown.Token);
            await File.WriteAllBytesAsync(path, csv, _shutdown.Token);
            Status = L("AuditExported");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            Status = L("AuditExportForbidden");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Status = L("AuditExportFailed");
        }

        // The audit list is reloaded whether or not the export succeeded.
        await LoadAuditAsync();
    }

    public async Task<QwsBootstrapLaunch> CreateQwsBootstrapAsync(string entry)
    {
        if (!QwsContract.TryResolveEntry(entry, out _, out _))
        {
            throw new InvalidOperationException("The QWS entry is invalid.");
        }

        // Entries other than "treasury" are checked against legal access, but only after the
        // contract has accepted the entry.
        if (entry == "treasury" ? !CanAccessQwsTreasury : !CanAccessQwsLegal)
        {
            throw new UnauthorizedAccessException("QWS permission is not granted.");
        }

        // Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is removed.
        // For example, 32 bytes give 44 Base64 characters ending in one '=', so 43 characters
        // remain.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(QwsContract.BootstrapNonceBytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        CreateQwsBootstrapResponse response;
        try
        {
            response = await _apiClient.CreateQwsBootstrapAsync(
                entry, new CreateQwsBootstrapRequest(QwsContract.ContractVersion, nonce), _shutdown.Token);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            // The server withdrew the permission: the access flags follow, which closes the module.
            await RefreshQwsAccessAsync();
            throw;
        }

        if (!QwsContract.IsAcceptableBootstrap(response, entry))
        {
            // A response that fails the contract check is never used. If it named a session, that
            // session is revoked on a best-effort basis before the error is thrown.
            if (response.NativeSessionId != Guid.Empty)
            {
                await TryRevokeAsync(response.NativeSessionId);
            }

            throw new InvalidOperationException("CyleRa returned an invalid QWS bootstrap response.");
        }

        // Only accepted sessions are tracked, so RevokeQwsSessionAsync and DisposeAsync can end
        // them later.
        _qwsNativeSessions.Add(response.NativeSessionId);
        return new QwsBootstrapLaunch(response, nonce);
    }

    public async Task RevokeQwsSessionAsync(Guid nativeSessionId)
    {
        if (!_qwsNativeSessions.Contains(nativeSessionId))
        {
            return;
        }

        try
        {
            await _apiClient.RevokeQwsSessionAsync(nativeSessionId, _shutdown.Token);
            // The id is removed only after the server has confirmed the revoke.
            _qwsNativeSessions.Remove(nativeSessionId);
        }
        catch (HttpRequestException)
        {
            // The id is kept on a transient failure, so disposal tries again.
        }
    }

    public void NotifyQwsLaunchFailed() => Status = L("QwsLaunchFailed");

    public async ValueTask DisposeAsync()
    {
        // The revokes run before the token is cancelled, because they use that token.
        foreach (var id in _qwsNativeSessions.ToArray())
        {
            await RevokeQwsSessionAsync(id);
        }

        await _shutdown.CancelAsync();
        _shutdown.Dispose();
        // App awaits Disposed before it disposes the tray icon and calls Shutdown.
        _disposed.TrySetResult();
    }

    /// <summary>
    /// Takes a write the server applied into the entry's session, then re-reads what it changed:
    /// the entry's version in the list, its history while it is open, and the audit list.
    /// </summary>
    private async Task CompleteWriteAsync(LoadedEntry draft, IReadOnlyList<FieldChangeDto> changes, PatchAccessEntryResponse result)
    {
        // The server applied the values sent; it echoes a secret's value redacted, so the sent one is taken.
        draft.Session.CompleteSave(result with { Changes = [.. changes.Select(change => new AppliedFieldChangeDto(change.FieldId, change.Value))] });
        // The rows take the saved values as their new base, which clears their edited state.
        ShowSession(draft);
        if (Entries.FirstOrDefault(item => item.Id == draft.EntryId) is { } listed)
        {
            listed.Detail = L("EditorVersion", result.Version);
        }

        // The user may have switched entries while the write was in flight. History reloads only
        // while this entry is still shown.
        if (_draft == draft)
        {
            await LoadHistoryAsync(draft.EntryId);
        }

        await LoadAuditAsync();
    }

    private async Task LoadRequiredFieldsAsync()
    {
        try
        {
            var schema = await _apiClient.GetSchemaAsync(_shutdown.Token);
            // Only fields that the schema marks required are kept, as a set of ids.
            _requiredFieldIds = schema.FieldDefinitions.Where(field => field.IsRequired).Select(field => field.Id).ToHashSet();
        }
        catch (HttpRequestException)
        {
            // Without the schema no field is marked required; the values still load.
            _requiredFieldIds = [];
        }
    }

    private async Task LoadHistoryAsync(Guid entryId)
    {
        // The versions, the diff rows and the selection are cleared first, so nothing from the
        // previous entry remains during the load or after a failure.
        HistoryVersions.Clear();
        HistoryDiffFields.Clear();
        SelectedHistoryVersion = null;
        HistoryStatus = L("HistoryLoading");
        try
        {
            var history = await _apiClient.GetHistoryAsync(entryId, 0, 50, _shutdown.Token);
            foreach (var version in history.Versions)
            {
                HistoryVersions.Add(new HistoryVersionItem(version));
            }

            HistoryStatus = HistoryVersions.Count == 0 ? L("HistoryEmpty") : L("HistoryLoaded", HistoryVersions.Count);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            HistoryStatus = L("HistoryForbidden");
        }
        catch (HttpRequestException)
        {
            HistoryStatus = L("HistoryLoadFailed");
        }
    }

    private async Task LoadAuditAsync()
    {
        try
        {
            // The list is replaced only after a successful fetch; a failed fetch leaves the
            // previous items.
            var page = await _apiClient.GetAuditAsync(0, 100, _shutdown.Token);
            AuditEvents.Clear();
            foreach (var item in page.Items)
            {
                AuditEvents.Add(new AuditEventItem(item));
            }
        }
        catch (HttpRequestException)
        {
            // Without ViewAudit the list stays empty; the other jobs are unaffected.
        }
    }

    /// <summary>
    /// Failures are ignored here. The id was never tracked, so nothing retries it later.
    /// </summary>
    private async Task TryRevokeAsync(Guid nativeSessionId)
    {
        try
        {
            await _apiClient.RevokeQwsSessionAsync(nativeSessionId, _shutdown.Token);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>Shows the session's draft in the entry's rows: values, base values and conflicts.</summary>
    private void ShowSession(LoadedEntry draft)
    {
        // Writing Value below fires the rows' change handlers; this flag stops them from writing
        // the same values back into the session.
        _showingSession = true;
        foreach (var item in draft.Fields)
        {
            // BaseValue is set before Value, so IsEdited reflects the session's new base once
            // Value's change is announced.
            item.BaseValue = draft.Session.GetBaseValue(item.FieldId) ?? string.Empty;
            item.Value = draft.Session.GetLocalValue(item.FieldId) ?? string.Empty;
            if (!draft.Session.PendingRemoteChanges.TryGetValue(item.FieldId, out var pending))
            {
                // Rows without a pending conflict keep their last ServerValue and ConflictMessage;
                // only the flag is cleared.
                item.HasConflict = false;
                continue;
            }

            // A redacted server value counts as unknown.
            var serverValue = pending.IsRedacted ? null : pending.ServerValue;
            item.ServerValue = serverValue;
            // A secret whose server value is unknown gets the redacted message.
            // AcceptServerConflictAsync refuses such a row.
            item.ConflictMessage = serverValue is null && item.IsSecret
                ? L("ConflictRedacted", draft.Session.ServerVersion)
                : L("ConflictDraft", draft.Session.ServerVersion);
            item.HasConflict = true;
        }

        _showingSession = false;
    }

    private string L(string key, params object[] arguments) => _localization.Get(key, arguments);

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>A loaded entry: its editor session and the rows that show it.</summary>
    private sealed record LoadedEntry(Guid EntryId, EntryEditSession Session, IReadOnlyList<EditorFieldItem> Fields);
}
