/*
 * Downloads and launches verified update installers, exposes the bindable state behind the schema,
 * history, audit, matrix, inline-edit, authentication and connection views, and runs sign-in,
 * sign-out and opening the entry editor. Most setters go through SetField and raise change notices
 * for the computed properties that depend on them, so bindings such as the Can* flags refresh
 * together. The shared _shutdown token cancels every long-running call here, and IsSigningIn keeps
 * the two sign-in paths from overlapping. Sign-in applies the session before verifying protected
 * storage, while sign-out tears down sessions and sync before signing out and then resets every
 * permission flag. Inline editing tracks a single active cell in _inlineEditingCell, and a new
 * edit has to commit the previous one before it can start.
 */
using System.IO;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Update;
using VALLALIO.CyleRa.Contracts;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Marks the update as busy and streams download progress into the status text. It returns
    /// whatever LaunchInstallerAfterCurrentProcessExit reports. It returns false on shutdown or on
    /// any of the listed download, verification or launch failures, and the busy flag is cleared on
    /// every path.
    /// </summary>
    public async Task<bool> DownloadAndLaunchUpdateAsync(CheckedManualUpdate update)
    {
        SetUpdateChecking(true);
        // The percentage is reset before the first status line so that a retry starts at 0 instead
        // of the last run's value.
        UpdateProgressPercentage = 0;
        UpdateStatus = L("UpdateDownloadingProgress", update.Manifest.Version, UpdateProgressPercentage);
        try
        {
            // Progress<T> captures the synchronization context when it is constructed, so these
            // property updates run on the caller's context and not on whatever thread the download
            // reports from.
            var progress = new Progress<int>(percentage =>
            {
                UpdateProgressPercentage = percentage;
                UpdateStatus = L("UpdateDownloadingProgress", update.Manifest.Version, percentage);
            });
            var installerPath = await _manualUpdate.DownloadVerifiedInstallerAsync(update, _shutdown.Token, progress);
            // The bar is forced to 100 after verification, whatever value was last reported.
            UpdateProgressPercentage = 100;
            UpdateStatus = L("UpdateVerified");
            return ManualUpdateService.LaunchInstallerAfterCurrentProcessExit(installerPath);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or System.Security.Cryptography.CryptographicException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            UpdateStatus = L("UpdateVerificationFailed");
            return false;
        }
        finally
        {
            SetUpdateChecking(false);
        }
    }

    public string? HistoryStatus { get => _historyStatus; private set => SetField(ref _historyStatus, value); }
    public string? PermissionsStatus { get => _permissionsStatus; private set => SetField(ref _permissionsStatus, value); }
    public string? SchemaStatus { get => _schemaStatus; private set => SetField(ref _schemaStatus, value); }
    public bool ShowArchivedSchema
    {
        get => _showArchivedSchema;
        set
        {
            // The archive filter is reapplied only when the value actually changed, because
            // SetField returns false for an equal value.
            if (SetField(ref _showArchivedSchema, value))
            {
                ApplySchemaArchiveFilter();
            }
        }
    }
    public string? AuditStatus { get => _auditStatus; private set => SetField(ref _auditStatus, value); }
    /// <summary>
    /// The archive and restore flags are raised even when SetField reports no change, which is
    /// harmless because they are recomputed from the current selection.
    /// </summary>
    public SchemaNamedRowViewModel? SelectedSchemaCompany
    {
        get => _selectedSchemaCompany;
        set
        {
            SetField(ref _selectedSchemaCompany, value);
            OnPropertyChanged(nameof(CanArchiveSelectedSchemaCompany));
            OnPropertyChanged(nameof(CanRestoreSelectedSchemaCompany));
        }
    }
    public SchemaNamedRowViewModel? SelectedSchemaBank
    {
        get => _selectedSchemaBank;
        set
        {
            SetField(ref _selectedSchemaBank, value);
            OnPropertyChanged(nameof(CanArchiveSelectedSchemaBank));
            OnPropertyChanged(nameof(CanRestoreSelectedSchemaBank));
        }
    }
    public SchemaFieldRowViewModel? SelectedSchemaField
    {
        get => _selectedSchemaField;
        set
        {
            SetField(ref _selectedSchemaField, value);
            OnPropertyChanged(nameof(CanArchiveSelectedSchemaField));
            OnPropertyChanged(nameof(CanRestoreSelectedSchemaField));
        }
    }
    /// <summary>
    /// Property patterns fail on null, so a missing selection disables both actions. Archiving
    /// needs an active, unarchived row, and restoring needs an archived row whose Version is above
    /// 1. For example, an archived row at version 1 cannot be restored.
    /// </summary>
    public bool CanArchiveSelectedSchemaCompany => SelectedSchemaCompany is { IsActive: true, IsArchived: false };
    public bool CanRestoreSelectedSchemaCompany => SelectedSchemaCompany is { IsArchived: true, Version: > 1 };
    public bool CanArchiveSelectedSchemaBank => SelectedSchemaBank is { IsActive: true, IsArchived: false };
    public bool CanRestoreSelectedSchemaBank => SelectedSchemaBank is { IsArchived: true, Version: > 1 };
    public bool CanArchiveSelectedSchemaField => SelectedSchemaField is { IsActive: true, IsArchived: false };
    public bool CanRestoreSelectedSchemaField => SelectedSchemaField is { IsArchived: true, Version: > 1 };
    public string? SchemaEditName { get => _schemaEditName; set => SetField(ref _schemaEditName, value); }
    public string? SchemaCompanyNameRu
    {
        get => _schemaCompanyNameRu;
        // Either language name can change CanCreateSchemaCompany, so both setters raise it.
        set { if (SetField(ref _schemaCompanyNameRu, value)) OnPropertyChanged(nameof(CanCreateSchemaCompany)); }
    }
    public string? SchemaCompanyNameEn
    {
        get => _schemaCompanyNameEn;
        set { if (SetField(ref _schemaCompanyNameEn, value)) OnPropertyChanged(nameof(CanCreateSchemaCompany)); }
    }
    public string? SchemaBankNameRu
    {
        get => _schemaBankNameRu;
        set { if (SetField(ref _schemaBankNameRu, value)) OnPropertyChanged(nameof(CanCreateSchemaBank)); }
    }
    public string? SchemaBankNameEn
    {
        get => _schemaBankNameEn;
        set { if (SetField(ref _schemaBankNameEn, value)) OnPropertyChanged(nameof(CanCreateSchemaBank)); }
    }
    /// <summary>
    /// Both names must contain non-whitespace text. For example, Ru "Банк" with En "  " gives
    /// false.
    /// </summary>
    public bool CanCreateSchemaCompany => !string.IsNullOrWhiteSpace(SchemaCompanyNameRu) && !string.IsNullOrWhiteSpace(SchemaCompanyNameEn);
    public bool CanCreateSchemaBank => !string.IsNullOrWhiteSpace(SchemaBankNameRu) && !string.IsNullOrWhiteSpace(SchemaBankNameEn);
    public string? SchemaFieldNameRu
    {
        get => _schemaFieldNameRu;
        set { if (SetField(ref _schemaFieldNameRu, value)) OnPropertyChanged(nameof(CanCreateSchemaField)); }
    }
    public string? SchemaFieldNameEn
    {
        get => _schemaFieldNameEn;
        set { if (SetField(ref _schemaFieldNameEn, value)) OnPropertyChanged(nameof(CanCreateSchemaField)); }
    }
    public string? SchemaFieldDataType { get => _schemaFieldDataType; set => SetField(ref _schemaFieldDataType, value); }
    public bool SchemaFieldIsRequired { get => _schemaFieldIsRequired; set => SetField(ref _schemaFieldIsRequired, value); }
    public bool SchemaFieldIsSensitive { get => _schemaFieldIsSensitive; set => SetField(ref _schemaFieldIsSensitive, value); }
    public bool CanCreateSchemaField => !string.IsNullOrWhiteSpace(SchemaFieldNameRu) && !string.IsNullOrWhiteSpace(SchemaFieldNameEn);
    /// <summary>
    /// Turning the flag on selects every company choice. Turning it off leaves the current
    /// selections as they are, so the user edits from the full list.
    /// </summary>
    public bool SchemaFieldAllCompanies
    {
        get => _schemaFieldAllCompanies;
        set
        {
            // An unchanged value returns early, so the choices are not reselected and no extra
            // notices are raised.
            if (!SetField(ref _schemaFieldAllCompanies, value))
            {
                return;
            }
            if (value)
            {
                foreach (var company in SchemaFieldCompanyChoices) company.IsSelected = true;
            }
            OnPropertyChanged(nameof(CanSelectIndividualSchemaCompanies));
            OnPropertyChanged(nameof(SchemaFieldCompanySummary));
        }
    }
    public bool CanSelectIndividualSchemaCompanies => !SchemaFieldAllCompanies;
    /// <summary>
    /// This shows the localized all-companies text, or else the selected names joined by ", ". When
    /// nothing is selected it yields an empty string.
    /// </summary>
    public string SchemaFieldCompanySummary => SchemaFieldAllCompanies
        ? L("AllCompaniesIncludingFuture")
        : string.Join(", ", SchemaFieldCompanyChoices.Where(item => item.IsSelected).Select(item => item.Name));
    /// <summary>
    /// The field is assigned directly, so the three notices are raised by hand. Diff fields are
    /// cleared before the new value is stored. A version whose ChangeSetId maps to a record option
    /// also moves the history target, while null only clears the diffs.
    /// </summary>
    public HistoryVersionDto? SelectedHistoryVersion
    {
        get => _selectedHistoryVersion;
        set
        {
            if (Equals(_selectedHistoryVersion, value))
            {
                return;
            }
            HistoryDiffFields.Clear();
            _selectedHistoryVersion = value;
            // A version with no entry in _historyVersionRecords keeps the current target
            // unchanged.
            if (value is not null && _historyVersionRecords.TryGetValue(value.ChangeSetId, out var option))
            {
                SelectHistoryTarget(option);
            }
            OnPropertyChanged(nameof(SelectedHistoryVersion));
            OnPropertyChanged(nameof(CanRestoreHistoryVersion));
            OnPropertyChanged(nameof(RestoreHistoryButtonText));
        }
    }

    public HistoryRecordOption? SelectedHistoryRecordOption
    {
        get => _selectedHistoryRecordOption;
        set => SetField(ref _selectedHistoryRecordOption, value);
    }

    public AuditEventViewModel? SelectedAuditEvent { get => _selectedAuditEvent; private set => SetField(ref _selectedAuditEvent, value); }
    /// <summary>
    /// Saving state feeds CanSaveEditor, so a change raises that notice as well.
    /// </summary>
    public bool IsEditorSaving { get => _isEditorSaving; private set { if (SetField(ref _isEditorSaving, value)) { OnPropertyChanged(nameof(CanSaveEditor)); } } }
    /// <summary>
    /// Saving needs matrix write permission, no save in flight, and no pending remote changes in
    /// the edit session.
    /// </summary>
    public bool CanSaveEditor => CanWriteMatrix && !IsEditorSaving && !HasEditorConflicts;
    public string? EditorStatus { get => _editorStatus; private set => SetField(ref _editorStatus, value); }
    public bool IsMatrixLoading
    {
        get => _isMatrixLoading;
        private set
        {
            if (!SetField(ref _isMatrixLoading, value))
            {
                return;
            }

            // The indeterminate flag depends on the loading state, so it is raised only on a real
            // change.
            OnPropertyChanged(nameof(IsBankingTransitionIndeterminate));
        }
    }
    public int MatrixLoadingPercentage
    {
        get => _matrixLoadingPercentage;
        private set
        {
            // The value is clamped to 0..100 before comparison. Setting 150 while the field is
            // already 100 therefore raises nothing.
            if (!SetField(ref _matrixLoadingPercentage, Math.Clamp(value, 0, 100)))
            {
                return;
            }

            OnPropertyChanged(nameof(MatrixLoadingPercentageText));
            NotifyBankingTransitionProgress();
        }
    }
    public string MatrixLoadingPercentageText => $"{MatrixLoadingPercentage}%";

    public bool IsMatrixInteractionReady
    {
        get => _isMatrixInteractionReady;
        private set
        {
            if (SetField(ref _isMatrixInteractionReady, value))
            {
                NotifyBankingTransitionProgress();
            }
        }
    }

    /// <summary>
    /// The new value is persisted together with the current column widths and window settings. If
    /// saving fails, the field reverts and a settings error is shown. If saving succeeds and the
    /// value is off, any open inline edit is cancelled.
    /// </summary>
    public bool EditInCellEnabled
    {
        get => _editInCellEnabled;
        set
        {
            if (_editInCellEnabled == value)
            {
                return;
            }

            var previousValue = _editInCellEnabled;
            _editInCellEnabled = value;
            if (!_layoutPreferences.Save(
                FieldColumnWidth,
                Banks.ToDictionary(item => item.Id, item => item.Width),
                _layoutPreferences.Settings.WindowWidth,
                _layoutPreferences.Settings.WindowHeight,
                _layoutPreferences.Settings.IsWindowMaximized,
                editInCellEnabled: value))
            {
                _editInCellEnabled = previousValue;
                SettingsStatus = L("SettingsSaveFailed");
            }
            else if (!value)
            {
                CancelInlineEdit();
            }

            // The notice is raised on both outcomes, so a toggle that already flipped in the UI
            // snaps back to the reverted value after a failed save.
            OnPropertyChanged(nameof(EditInCellEnabled));
        }
    }
    public AccessCellViewModel? InlineEditingCell => _inlineEditingCell;
    public bool IsInlineEditSaving => _isInlineEditSaving;
    public string? MatrixStatus { get => _matrixStatus; private set => SetField(ref _matrixStatus, value); }
    /// <summary>
    /// Search, filter and sort setters rerun ApplyMatrixView only when their value changes.
    /// </summary>
    public string? MatrixSearchText { get => _matrixSearchText; set { if (SetField(ref _matrixSearchText, value)) ApplyMatrixView(); } }
    public MatrixFilterOption? SelectedCompanyFilter { get => _selectedCompanyFilter; set { if (SetField(ref _selectedCompanyFilter, value)) ApplyMatrixView(); } }
    public MatrixFilterOption? SelectedBankFilter { get => _selectedBankFilter; set { if (SetField(ref _selectedBankFilter, value)) ApplyMatrixView(); } }
    public MatrixSortOption? SelectedMatrixSort { get => _selectedMatrixSort; set { if (SetField(ref _selectedMatrixSort, value)) ApplyMatrixView(); } }
    public bool IsAuthenticationRequired { get => _isAuthenticationRequired; private set { if (SetField(ref _isAuthenticationRequired, value)) OnPropertyChanged(nameof(CanOpenNotifications)); } }
    public bool IsSigningIn { get => _isSigningIn; private set { if (SetField(ref _isSigningIn, value)) OnPropertyChanged(nameof(CanSignIn)); } }
    public bool CanSignIn => !IsSigningIn;
    /// <summary>
    /// Volatile.Read makes sure the counter updated by other threads is seen. The result is true
    /// while at least one request is active.
    /// </summary>
    public bool IsServerRequestInProgress => Volatile.Read(ref _activeServerRequests) > 0;
    public bool IsUpdateChecking => _isUpdateChecking;
    /// <summary>
    /// IsBusy combines server activity with update checks. Because it is computed, it reflects
    /// whichever of the two is active.
    /// </summary>
    public bool IsBusy => IsServerRequestInProgress || IsUpdateChecking;
    public bool CanOpenNotifications => !IsAuthenticationRequired;
    public string? AuthenticationStatus { get => _authenticationStatus; private set => SetField(ref _authenticationStatus, value); }
    public string? CurrentUserName { get => _currentUserName; private set => SetField(ref _currentUserName, value); }
    public string? CurrentUserRole { get => _currentUserRole; private set => SetField(ref _currentUserRole, value); }
    public string? CurrentUserInitials { get => _currentUserInitials; private set => SetField(ref _currentUserInitials, value); }
    internal string? CurrentObjectId => _currentObjectId;
    /// <summary>
    /// Any state other than Connected or Disconnected shows the connecting text.
    /// </summary>
    public string ConnectionText => _connectionState switch { ConnectionState.Connected => L("ConnectionConnected"), ConnectionState.Disconnected => L("ConnectionDisconnected"), _ => L("ConnectionConnecting") };
    /// <summary>
    /// The arms are tried in order. For example, Connected with verified storage and a Reconnecting
    /// sync shows the reconnecting text. Connected without verified storage shows the plain storage
    /// text whatever the sync state is.
    /// </summary>
    public string ConnectionDetails => _connectionState switch
    {
        ConnectionState.Connected when _isProtectedStorageVerified && _changeSyncState == ChangeSyncState.Connected => L("ConnectionStorageSync"),
        ConnectionState.Connected when _isProtectedStorageVerified && _changeSyncState == ChangeSyncState.Reconnecting => L("ConnectionStorageReconnecting"),
        ConnectionState.Connected when _isProtectedStorageVerified => L("ConnectionStorageNoSync"),
        ConnectionState.Connected => L("ConnectionStorage"),
        ConnectionState.Disconnected => L("ConnectionNoWrites"),
        _ => L("ConnectionChecking")
    };

    /// <summary>
    /// Localization switches only when the language actually differs. The status always reports
    /// whether the preference was saved.
    /// </summary>
    public void SetLanguage(ClientLanguage language, bool preferenceSaved)
    {
        if (_localization.Language != language)
        {
            _localization.SetLanguage(language);
        }

        MatrixStatus = L(preferenceSaved ? "LanguageSaved" : "LanguageSaveFailed");
    }

    /// <summary>
    /// With no edit session the comparison is null &gt; 0, and a lifted comparison with null is
    /// false.
    /// </summary>
    public bool HasEditorConflicts => _editSession?.PendingRemoteChanges.Count > 0;

    public System.Windows.Media.Brush ConnectionBrush => _connectionState switch
    {
        ConnectionState.Connected => ConnectedBrush,
        ConnectionState.Disconnected => DisconnectedBrush,
        _ => ConnectingBrush
    };

    /// <summary>
    /// Releasing the semaphore wakes the monitor loop. When the semaphore is already at its maximum
    /// count the exception is swallowed, so repeated wakes collapse into one.
    /// </summary>
    public void WakeConnectionMonitor()
    {
        try
        {
            _connectionWake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// The monitor is started at most once per _monitorStarted flag, fire-and-forget on the
    /// shutdown token. A completed task is returned immediately.
    /// </summary>
    public Task StartConnectionMonitorAsync()
    {
        if (!_monitorStarted)
        {
            _monitorStarted = true;
            _ = MonitorConnectionAsync(_shutdown.Token);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This tries a silent sign-in and returns at once if a sign-in is already running. With no
    /// cached session it only prompts. On success it applies the session and then verifies
    /// protected storage.
    /// </summary>
    public async Task InitializeAuthenticationAsync()
    {
        if (IsSigningIn)
        {
            return;
        }

        IsSigningIn = true;
        AuthenticationStatus = L("AuthChecking");
        try
        {
            // Linking the tokens means either application shutdown or the 10-second deadline
            // cancels the silent attempt.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            var session = await _authenticationService.TrySignInSilentlyAsync(deadline.Token);
            if (session is null)
            {
                AuthenticationStatus = L("AuthPrompt");
                return;
            }

            ApplyAuthenticationSession(session);
            await VerifyProtectedStorageAsync();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            AuthenticationStatus = L("AuthCheckTimedOut");
        }
        catch (Microsoft.Identity.Client.MsalException exception)
        {
            AuthenticationStatus = L("AuthCheckFailed", exception.ErrorCode);
        }
        catch (AuthenticationRequiredException)
        {
            RequireInteractiveAuthentication();
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// Interactive sign-in is parented to the given window. Unlike the silent path it has no
    /// deadline; only shutdown cancels it.
    /// </summary>
    public async Task SignInAsync(nint parentWindowHandle)
    {
        if (IsSigningIn)
        {
            return;
        }

        IsSigningIn = true;
        AuthenticationStatus = L("AuthWaiting");
        try
        {
            var session = await _authenticationService.SignInAsync(parentWindowHandle, _shutdown.Token);
            ApplyAuthenticationSession(session);
            await VerifyProtectedStorageAsync();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Microsoft.Identity.Client.MsalException exception)
        {
            // The "authentication_canceled" error code means the user dismissed the prompt, so it
            // gets its own message and is not shown as a failure code.
            AuthenticationStatus = exception.ErrorCode == "authentication_canceled" ? L("AuthCanceled") : L("AuthFailed", exception.ErrorCode);
        }
        catch (AuthenticationRequiredException)
        {
            RequireInteractiveAuthentication();
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// The steps are awaited one after another, so sessions are revoked and the sync client is
    /// disposed before the authentication service signs out. Identity, banking order, permission
    /// flags and the open panels are reset after that.
    /// </summary>
    public async Task SignOutAsync()
    {
        _authorizedModuleLoadTask = null;
        _clipboard.ClearIfOwned();
        await RevokeAllQwsSessionsAsync();
        await DisposeChangeSyncClientAsync();
        await _authenticationService.SignOutAsync();
        ClearMatrixMetadata();
        CurrentUserName = L("SignedOutUser");
        CurrentUserRole = "Microsoft Entra ID";
        _currentUserIsAdministrator = false;
        CurrentUserInitials = "?";
        _currentObjectId = string.Empty;
        _bankingOrderPath = null;
        _bankingOrder = BankingOrderPreferences.Default;
        // This notice is raised by hand because the identity fields just above are assigned
        // directly.
        OnPropertyChanged(nameof(NotificationAccountKey));
        _permissionRevision = 0;
        CanManagePermissions = false;
        CanManageSchema = false;
        CanViewAudit = false;
        CanExportAudit = false;
        CanExportMatrix = false;
        CanWriteMatrix = false;
        CanCopyMatrix = false;
        CanAccessBanking = false;
        CanAccessDrawio = false;
        CanAccessQwsTreasury = false;
        CanAccessQwsLegal = false;
        CanAccessVpn = false;
        CloseHistory();
        ClosePermissions();
        CloseSchema();
        CloseAudit();
        AuthenticationStatus = L("AuthSignedOut");
        MatrixStatus = L("MatrixSignIn");
        IsAuthenticationRequired = true;
        // Storage verification is cleared last, after authentication is already marked as
        // required.
        SetProtectedStorageVerified(false);
    }

    /// <summary>
    /// This returns false when in-cell editing is off, writing is not allowed, the matrix is not
    /// ready, or the editor dialog is open. Choosing the active cell again returns true without
    /// changes. A different active cell must commit first, and a failed commit keeps that cell
    /// active.
    /// </summary>
    public async Task<bool> BeginInlineEditAsync(AccessCellViewModel cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        if (!EditInCellEnabled || !CanWriteMatrix || !IsMatrixInteractionReady || IsEditorOpen)
        {
            return false;
        }
        if (ReferenceEquals(_inlineEditingCell, cell))
        {
            return true;
        }
        if (_inlineEditingCell is { } activeCell && !await CommitInlineEditAsync(activeCell))
        {
            return false;
        }
        // This check runs after the commit await, so a save still running at that point blocks the
        // new edit.
        if (IsInlineEditSaving)
        {
            return false;
        }

        _inlineEditingCell = cell;
        cell.BeginInlineEdit();
        OnPropertyChanged(nameof(InlineEditingCell));
        return true;
    }

    /// <summary>
    /// Nothing happens while a save is running or when no cell is active. Passing a cell other than
    /// the active one also does nothing, and null cancels whichever cell is active.
    /// </summary>
    public void CancelInlineEdit(AccessCellViewModel? cell = null)
    {
        if (_isInlineEditSaving || _inlineEditingCell is null || cell is not null && !ReferenceEquals(_inlineEditingCell, cell))
        {
            return;
        }
        CancelInlineEditCore(_inlineEditingCell);
    }

    /// <summary>
    /// The field is cleared before the cell is told to cancel. The deferred schema refresh is then
    /// queued.
    /// </summary>
    private void CancelInlineEditCore(AccessCellViewModel cell)
    {
        if (!ReferenceEquals(_inlineEditingCell, cell))
        {
            return;
        }
        var editingCell = _inlineEditingCell;
        _inlineEditingCell = null;
        editingCell.CancelInlineEdit();
        OnPropertyChanged(nameof(InlineEditingCell));
        QueueDeferredSchemaRefresh();
    }

    /// <summary>
    /// A cell that is no longer the active one is ignored, so a late completion cannot end another
    /// cell's edit.
    /// </summary>
    private void CompleteInlineEdit(AccessCellViewModel cell, string? value)
    {
        if (!ReferenceEquals(_inlineEditingCell, cell))
        {
            return;
        }
        _inlineEditingCell = null;
        cell.CompleteInlineEdit(value);
        OnPropertyChanged(nameof(InlineEditingCell));
        QueueDeferredSchemaRefresh();
    }

    /// <summary>
    /// Targets without an EntryId are skipped. Otherwise the entry is reloaded to refresh the
    /// version and values. HTTP failures and cancellations, including HttpClient timeouts, which
    /// surface as TaskCanceledException, leave the previous values in place.
    /// </summary>
    private async Task RefreshInlineTargetAsync(AccessBlockViewModel block, AccessTargetViewModel target)
    {
        if (target.EntryId is not { } entryId)
        {
            return;
        }

        try
        {
            var entry = await _apiClient.GetAccessEntryAsync(entryId, _shutdown.Token);
            target.Version = entry.Version;
            ApplyMatrixValues(block, target, entry.Fields);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// Empty or whitespace-only input becomes null. For example, "  " gives null, while " a " is
    /// kept as it is.
    /// </summary>
    private static string? NormalizeInlineValue(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Single throws unless exactly one block matches the company and exactly one target matches
    /// the bank.
    /// </summary>
    public async Task OpenEditorAsync(AccessCellViewModel cell)
    {
        if (IsEditorOpen || IsEditorSaving)
        {
            return;
        }

        var block = Blocks.Single(item => item.CompanyId == cell.CompanyId);
        var target = block.Targets.Single(item => item.BankId == cell.BankId);
        SelectedBlock = block;
        _selectedTarget = target;
        OnPropertyChanged(nameof(SelectedBankName));
        OnPropertyChanged(nameof(EditorSubtitle));
        EditorStatus = target.EntryId is null ? L("EditorNew") : L("EditorLoading");
        // The editor opens before loading, so the loading or new-entry status is visible while the
        // fetch runs.
        IsEditorOpen = true;

        try
        {
            // A target with no EntryId gets a local draft with Guid.Empty, version 0 and no
            // fields, without any server call.
            var entry = target.EntryId is { } entryId
                ? await _apiClient.GetAccessEntryAsync(entryId, _shutdown.Token)
                : new AccessEntryDto(Guid.Empty, block.CompanyId, target.BankId, 0, []);
            StartEditSession(entry);
            ApplyMatrixValues(block, target, entry.Fields);
            EditorStatus = target.EntryId is null ? L("EditorCreateHint") : L("EditorVersion", entry.Version);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            EditorStatus = L("EditorForbidden");
        }
        catch (HttpRequestException)
        {
            EditorStatus = L("EditorLoadFailed");
        }
    }
}
