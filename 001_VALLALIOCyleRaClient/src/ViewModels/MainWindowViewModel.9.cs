/*
 * Keeps the main window in step with the server and the current language: it tracks VPN access and
 * native session ids, syncs editor rows with the active edit session, and defers schema-driven
 * matrix reloads while editing is in progress. When the language changes, it rebuilds every
 * localized label, sort option, status text and notification. It merges notifications from several
 * sources into one list ordered newest first. It also computes the Drawio catalog's selection and
 * capability flags and loads the catalog in pages, then marks shared-inbox items as seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using VALLALIO.CyleRa.Contracts;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Awaits the caller's in-flight request when one is given, otherwise starts a new one. The
    /// permission revision only grows: if 7 is held and the response carries 5, it stays 7. Only a
    /// status that the policy treats as confirmed revocation clears access. Other exception types
    /// propagate to the caller.
    /// </summary>
    private async Task RefreshVpnAccessAsync(Task<VpnAccessResponse>? pending = null)
    {
        // With VPN disabled or no current object id, no request is made and access is simply
        // denied.
        if (!_configuration.Vpn.Enabled || string.IsNullOrWhiteSpace(_currentObjectId)) { CanAccessVpn = false; return; }
        try { var access = await (pending ?? _apiClient.GetVpnAccessAsync(_shutdown.Token)); CanAccessVpn = access.Allowed; _permissionRevision = Math.Max(_permissionRevision, access.PermissionRevision); }
        catch (HttpRequestException ex) when (VpnAccessFailurePolicy.IsConfirmedAccessRevocation(ex.StatusCode)) { CanAccessVpn = false; }
        catch (HttpRequestException) { /* Do not clear previously known access on transient network/5xx failures. */ }
    }

    /// <summary>
    /// Best-effort revoke for an id that is not in the tracked set; the listed failure types are
    /// swallowed and local state is not touched.
    /// </summary>
    private async Task TryRevokeUntrackedQwsSessionAsync(Guid nativeSessionId) { try { await _apiClient.RevokeQwsSessionAsync(nativeSessionId, _shutdown.Token); } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException) { } }
    public async Task RevokeQwsSessionAsync(Guid nativeSessionId)
    {
        // Ids that are not tracked return without any server call.
        if (!_qwsNativeSessions.Contains(nativeSessionId)) return;
        // The id is removed only after the server call succeeds, so a failed id stays tracked and
        // a later revoke-all retries it. Cancellation and other exceptions are not caught here.
        try { await _apiClient.RevokeQwsSessionAsync(nativeSessionId, _shutdown.Token); _qwsNativeSessions.Remove(nativeSessionId); }
        catch (HttpRequestException) { /* Keep local ID on transient failure. */ }
    }
    /// <summary>
    /// Iterates a snapshot because each successful revoke removes its id from the set, and changing
    /// a collection while enumerating it would throw. Revokes run one after another; an uncaught
    /// exception stops the rest.
    /// </summary>
    private async Task RevokeAllQwsSessionsAsync() { foreach (var id in _qwsNativeSessions.ToArray()) await RevokeQwsSessionAsync(id); }
    /// <summary>
    /// Pushes the current matrix capability flags into every row of every block, and the copy flag
    /// into each cell as well.
    /// </summary>
    private void ApplyCurrentCapabilitiesToRows()
    {
        foreach (var block in Blocks)
        {
            foreach (var row in block.Rows)
            {
                row.CanWrite = CanWriteMatrix;
                row.CanCopy = CanCopyMatrix;
                foreach (var cell in row.Cells) cell.CanCopy = CanCopyMatrix;
            }
        }
    }

    private void QueueDeferredSchemaRefresh()
    {
        // Does nothing while the editor, an inline edit or an inline save is active. The pending
        // flag stays set, so a later call after editing ends performs the refresh.
        if (!_schemaRefreshPending || IsEditorOpen || _inlineEditingCell is not null || _isInlineEditSaving) return;
        var cursor = _schemaRefreshPendingCursor;
        // The flag and cursor are reset before the refresh starts, so a second call right after
        // this one does not start a duplicate refresh.
        _schemaRefreshPending = false;
        _schemaRefreshPendingCursor = 0;
        // Fire-and-forget; failures are turned into status text inside the called method.
        _ = RefreshMatrixForSchemaChangeAsync(cursor);
    }

    private async Task RefreshMatrixForSchemaChangeAsync(long cursor)
    {
        try
        {
            // InvokeAsync with an async lambda yields an operation whose result is the inner task.
            // Unwrap makes this await last until the whole body finishes and lets its exceptions
            // reach the catch blocks below.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await LoadMatrixAsync();
                // Subscriptions are renewed only after the matrix has been reloaded.
                await SubscribeTrackedEntriesAsync(_shutdown.Token);
                // Open schema and module-settings views are reloaded so they reflect the changed
                // schema.
                if (IsSchemaOpen) await ReloadSchemaAsync();
                if (IsModuleSettingsOpen && CanManageSchema) await LoadSettingsSchemaOptionsAsync();
                MatrixStatus = L("MatrixSchemaChanged", cursor);
                AddSchemaNotification(cursor);
            }).Task.Unwrap();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // Application exit, not a sync failure.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A TaskCanceledException that is not caused by shutdown lands here and is reported as
            // a failed refresh.
            await Application.Current.Dispatcher.InvokeAsync(() => MatrixStatus = L("MatrixSchemaRefreshFailed"));
        }
    }

    /// <summary>
    /// Copies local values and dirty flags from the edit session into the selected block's rows. An
    /// optional server entry supplies each field's last changed version, and pending remote changes
    /// become row conflicts.
    /// </summary>
    private void ApplySessionToEditorRows(AccessEntryDto? entry = null)
    {
        if (_editSession is null || SelectedBlock is null) return;
        // ToDictionary throws if the entry lists the same field id twice.
        var fieldValues = entry?.Fields.ToDictionary(field => field.FieldId);
        // Setting EditorValue below would otherwise fire the row handler, write the value back
        // into the session and clear the pending operation id. The finally block restores tracking
        // even if a row update throws.
        _suppressEditorTracking = true;
        try
        {
            foreach (var row in SelectedBlock.Rows)
            {
                row.EditorValue = _editSession.GetLocalValue(row.FieldId);
                row.IsDirty = _editSession.IsDirty(row.FieldId);
                if (fieldValues?.GetValueOrDefault(row.FieldId) is { } serverField)
                    row.LastChangedVersion = serverField.LastChangedVersion;
                if (_editSession.PendingRemoteChanges.TryGetValue(row.FieldId, out var pending))
                    row.SetConflict(pending.ServerVersion, pending.IsRedacted);
                else
                    row.ClearConflict();
            }
        }
        finally
        {
            _suppressEditorTracking = false;
        }
        OnPropertyChanged(nameof(HasEditorConflicts));
        OnPropertyChanged(nameof(CanSaveEditor));
    }

    private void OnEditorRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to user edits of EditorValue; programmatic updates made under suppression
        // are ignored.
        if (_suppressEditorTracking || e.PropertyName != nameof(AccessRowViewModel.EditorValue) ||
            sender is not AccessRowViewModel row || _editSession is null) return;
        _editSession.SetLocalValue(row.FieldId, row.EditorValue);
        row.IsDirty = _editSession.IsDirty(row.FieldId);
        // Any local edit discards the stored pending operation id.
        _pendingOperationId = null;
    }

    private void SetProtectedStorageVerified(bool isVerified)
    {
        // Notifications are raised only when the value actually changes.
        if (_isProtectedStorageVerified == isVerified) return;
        _isProtectedStorageVerified = isVerified;
        OnPropertyChanged(nameof(ConnectionDetails));
        OnPropertyChanged(nameof(CanOpenNotifications));
    }

    private string L(string key, params object[] arguments) => _localization.Get(key, arguments);

    /// <summary>
    /// When auto-clear is off, the slider shows the NeverClipboardClearSliderValue constant instead
    /// of a seconds count.
    /// </summary>
    private static int ClipboardClearSliderValue(ClientSecuritySettings settings) =>
        settings.IsClipboardAutoClearEnabled ? settings.ClipboardClearSeconds : NeverClipboardClearSliderValue;

    /// <summary>
    /// A null delay means the clipboard is never cleared; 30 seconds yields a delay of 00:00:30.
    /// </summary>
    private static TimeSpan? ClipboardClearDelay(ClientSecuritySettings settings) =>
        settings.IsClipboardAutoClearEnabled ? TimeSpan.FromSeconds(settings.ClipboardClearSeconds) : null;

    /// <summary>
    /// Uses the timed key with the seconds as its argument, or the never key with no arguments.
    /// </summary>
    private string ClipboardSettingsStatus(string timedKey, string neverKey) =>
        _securityPreferences.Settings.IsClipboardAutoClearEnabled
            ? L(timedKey, _securityPreferences.Settings.ClipboardClearSeconds)
            : L(neverKey);

    private string ClipboardCopyStatus(string timedKey, string neverKey) =>
        _securityPreferences.Settings.IsClipboardAutoClearEnabled
            ? L(timedKey, _securityPreferences.Settings.ClipboardClearSeconds)
            : L(neverKey);

    /// <summary>
    /// The English name is used only in English and only when it is not blank; every other case
    /// falls back to the Russian name.
    /// </summary>
    private string LocalizedFieldName(FieldDefinitionDto field) => _localization.Language == ClientLanguage.English && !string.IsNullOrWhiteSpace(field.DisplayNameEn) ? field.DisplayNameEn : field.DisplayNameRu;

    private void RebuildMatrixSortOptions(MatrixCompanySort selected)
    {
        MatrixSortOptions.Clear();
        MatrixSortOptions.Add(new MatrixSortOption(MatrixCompanySort.Source, L("SortSource")));
        MatrixSortOptions.Add(new MatrixSortOption(MatrixCompanySort.NameAscending, L("SortAscending")));
        MatrixSortOptions.Add(new MatrixSortOption(MatrixCompanySort.NameDescending, L("SortDescending")));
        // Single throws if the requested sort is not one of the three options. The backing field
        // is assigned directly, followed by a single change notification.
        _selectedMatrixSort = MatrixSortOptions.Single(item => item.Value == selected);
        OnPropertyChanged(nameof(SelectedMatrixSort));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        foreach (var scope in DrawioScopes) scope.NotifyChanged();
        OnPropertyChanged(nameof(RestoreHistoryButtonText));
        // The current choice is read before the rebuild clears the option list.
        var selectedSort = SelectedMatrixSort?.Value ?? MatrixCompanySort.Source;
        RebuildMatrixSortOptions(selectedSort);
        // During a load, only the progress text is re-localized; otherwise the rows are renamed
        // from the metadata, or the sign-in prompt is shown.
        if (IsMatrixLoading)
        {
            MatrixStatus = L("MatrixLoadingProgress", MatrixLoadingPercentage);
        }
        else if (_matrixMetadata is not null)
        {
            RebuildMatrixFilterOptions(_matrixMetadata);
            foreach (var block in Blocks)
            {
                foreach (var target in block.Targets) target.NotifyLanguageChanged();
                foreach (var row in block.Rows)
                {
                    // Matches on both field id and company id; Single throws if no definition, or
                    // more than one, matches.
                    var field = _matrixMetadata.FieldDefinitions.Single(item => item.Id == row.FieldId && item.CompanyId == block.CompanyId);
                    row.FieldName = LocalizedFieldName(field);
                    row.NotifyLanguageChanged();
                    foreach (var cell in row.Cells) cell.NotifyLanguageChanged();
                }
            }
            // Reapplied after renaming so any ordering or filtering that depends on names is
            // redone.
            ApplyMatrixView();
        }
        else MatrixStatus = L("MatrixSignIn");
        // The role text is set only once authentication is no longer required.
        if (!IsAuthenticationRequired)
            CurrentUserRole = L(_currentUserIsAdministrator ? "RoleAdministrator" : "RoleUser");
        AuthenticationStatus = L("GenericLanguageChanged");
        if (IsEditorOpen) EditorStatus = L("EditorLanguageChanged");
        if (IsHistoryOpen) HistoryStatus = L("HistoryLanguageChanged");
        // Forces the history diff view to refresh its items so localized field names are shown
        // again.
        CollectionViewSource.GetDefaultView(HistoryDiffFields).Refresh();
        if (IsPermissionsOpen)
        {
            RebuildUserPermissionRows();
            RebuildPermissionGrantRows();
            PermissionsStatus = L("PermissionsLanguageChanged");
        }
        if (IsSchemaOpen) SchemaStatus = L("SchemaLanguageChanged");
        if (IsAuditOpen) AuditStatus = L("AuditLanguageChanged");
        foreach (var row in DrawioDiagrams) row.NotifyLanguageChanged();
        OnPropertyChanged(nameof(DrawioParticipantSummary));
        DrawioCatalogStatus = DrawioDiagrams.Count == 0
            ? L(DrawioEmptyKey)
            : L("DrawioCatalogLoaded", DrawioDiagrams.Count);
        if (IsSettingsOpen)
        {
            SettingsStatus = ClipboardSettingsStatus("SettingsCurrent", "SettingsCurrentNever");
            // Shows the available update first, then whether manual update is enabled.
            UpdateStatus = HasAvailableUpdate ? AvailableUpdateText : _manualUpdate.IsEnabled ? L("UpdateReady") : L("UpdateSigningPending");
        }
        if (IsModuleSettingsOpen && CanManageSchema)
            _ = LoadSettingsSchemaOptionsAsync();
        NotifyUpdateReminderChanged();
        foreach (var item in Notifications) item.NotifyLanguageChanged();
        foreach (var item in AuditEvents) item.NotifyLanguageChanged();
        // An available update counts as one extra notification: 3 items plus an update report 4.
        // With no items and no update, the empty text is shown.
        NotificationsStatus = Notifications.Count == 0 && !HasAvailableUpdate
            ? L("NotificationsEmpty")
            : L("NotificationsLoaded", Notifications.Count + (HasAvailableUpdate ? 1 : 0));
        OnPropertyChanged(nameof(ClipboardClearSecondsText));
        OnPropertyChanged(nameof(SchemaNamePromptTitle));
        OnPropertyChanged(nameof(ExportButtonText));
        OnPropertyChanged(nameof(ExpandCollapseText));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(CurrentLanguageIndex));
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(ConnectionDetails));
        OnPropertyChanged(nameof(NotificationsNavigationText));
    }

    /// <summary>
    /// Adds one notification for each changed field that has a row in the block, with the previous
    /// value (null when unknown) and the new value.
    /// </summary>
    private void AddEntryDiffNotifications(
        long cursor,
        long version,
        AccessBlockViewModel block,
        AccessTargetViewModel target,
        IReadOnlyDictionary<Guid, string> previousValues,
        IEnumerable<FieldChangeDto> currentValues)
    {
        var added = false;
        foreach (var current in currentValues)
        {
            // Fields with no row in the block are skipped; SingleOrDefault throws if two rows
            // share a field id.
            var field = block.Rows.SingleOrDefault(item => item.FieldId == current.FieldId);
            if (field is null) continue;
            // The OR collects whether the center accepted any notification, so the list is rebuilt
            // once, and only if something was added.
            added |= _notificationCenter.AddEntryFieldChanged(
                cursor, version, block.CompanyName, target.BankName, field.FieldName,
                previousValues.GetValueOrDefault(current.FieldId), current.Value,
                DateTimeOffset.UtcNow, target.EntryId, current.FieldId);
        }
        if (added) RefreshNotificationCollection();
    }

    private string LocalizedHistoryFieldName(HistoryDiffFieldDto field)
    {
        var preferred = _localization.Language == ClientLanguage.English ? field.DisplayNameEn : field.DisplayNameRu;
        var fallback = _localization.Language == ClientLanguage.English ? field.DisplayNameRu : field.DisplayNameEn;
        // Falls back to the other language when the preferred name is blank; the result is blank
        // only if both names are.
        return !string.IsNullOrWhiteSpace(preferred) ? preferred : fallback;
    }

    private void AddSchemaNotification(long cursor)
    {
        // The list is rebuilt only when the center reports that the notification was added.
        if (_notificationCenter.AddSchemaChanged(cursor, DateTimeOffset.UtcNow)) RefreshNotificationCollection();
    }

    private void ReplaceNotificationsForPermissionRevision(long revision)
    {
        // Closes the panel before the contents are replaced by a single permissions-changed
        // notice.
        IsNotificationsOpen = false;
        _notificationCenter.ReplaceWithPermissionsChanged(revision, DateTimeOffset.UtcNow);
        RefreshNotificationCollection();
        NotificationsStatus = L("NotificationsPermissionsChanged");
    }

    private void ClearNotificationCenter()
    {
        IsNotificationsOpen = false;
        // Both the center and the local list are emptied; Drawio notifications are kept and
        // reappear in the rebuilt list.
        _notificationCenter.Clear();
        _localNotifications.Clear();
        RefreshNotificationCollection();
        NotificationsStatus = string.Empty;
    }

    private void RefreshNotificationCollection()
    {
        Notifications.Clear();
        // Merges the three sources and orders them newest first, creating new view models on each
        // rebuild.
        foreach (var item in _notificationCenter.Items.Concat(DrawioNotifications).Concat(_localNotifications).OrderByDescending(item => item.ReceivedAtUtc))
            Notifications.Add(new ClientNotificationViewModel(item, _localization));
        OnPropertyChanged(nameof(NotificationUnreadCount));
        OnPropertyChanged(nameof(NotificationsNavigationText));
    }

    private static string GetInitials(string displayName)
    {
        // Splits only on spaces: "alpha beta gamma" gives "AG", "delta" gives "D", and an empty or
        // all-space name gives "?".
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch { 0 => "?", 1 => parts[0][..1].ToUpperInvariant(), _ => string.Concat(parts[0][0], parts[^1][0]).ToUpperInvariant() };
    }

    private static System.Windows.Media.Brush Freeze(System.Windows.Media.SolidColorBrush brush)
    {
        // A frozen brush can no longer be modified and can be shared across threads; the same
        // instance is returned.
        brush.Freeze();
        return brush;
    }

    public string DrawioRealtimeStatus
    {
        get => _drawioRealtimeStatus;
        private set => SetField(ref _drawioRealtimeStatus, value);
    }

    public string DrawioParticipantSummary => L("DrawioParticipantsCount", DrawioPresenceParticipants.Count);

    public DrawioDiagramRowViewModel? SelectedDrawioDiagram
    {
        get => _selectedDrawioDiagram;
        set
        {
            // Dependent flags are re-announced only when the selection actually changed.
            if (!SetField(ref _selectedDrawioDiagram, value)) return;
            OnPropertyChanged(nameof(HasSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanOpenSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanEditSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanArchiveSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanRestoreSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanManageSelectedDrawioSharing));
        }
    }

    /// <summary>
    /// The current user is shown as owner for owned diagrams; otherwise the owner is looked up in
    /// the full list, with a dash if the id is not found.
    /// </summary>
    public string DrawioOwnerName(Guid id, DrawioDiagramRole role) =>
        role == DrawioDiagramRole.Owner ? CurrentUserName : _allDrawioDiagrams.FirstOrDefault(item => item.Id == id)?.OwnerDisplayName ?? "—";

    public bool HasSelectedDrawioDiagram => SelectedDrawioDiagram is not null;

    /// <summary>
    /// Every action flag is false while the catalog is loading or nothing is selected.
    /// </summary>
    public bool CanOpenSelectedDrawioDiagram =>
        SelectedDrawioDiagram is { } row && DrawioClientPolicy.CanOpen(row.AccessRole, row.IsArchived) && !IsDrawioCatalogLoading;

    public bool CanEditSelectedDrawioDiagram =>
        SelectedDrawioDiagram is { } row && DrawioClientPolicy.CanEdit(row.AccessRole, row.IsArchived) && CanEditDrawioModule && !IsDrawioCatalogLoading;

    /// <summary>
    /// Archiving is allowed under exactly the same conditions as editing.
    /// </summary>
    public bool CanArchiveSelectedDrawioDiagram => CanEditSelectedDrawioDiagram;

    public bool CanRestoreSelectedDrawioDiagram =>
        SelectedDrawioDiagram is { } row && DrawioClientPolicy.CanRestore(row.AccessRole, row.IsArchived) && CanEditDrawioModule && !IsDrawioCatalogLoading;

    public bool CanManageSelectedDrawioSharing =>
        SelectedDrawioDiagram is { } row && DrawioClientPolicy.CanManageSharing(row.AccessRole, row.IsArchived, CanManageDrawioPermissions) && !IsDrawioCatalogLoading;

    public bool IsDrawioCatalogLoading
    {
        get => _isDrawioCatalogLoading;
        // Changes to the loading state re-announce every flag that depends on it.
        private set
        {
            if (!SetField(ref _isDrawioCatalogLoading, value)) return;
            OnPropertyChanged(nameof(CanOpenSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanArchiveSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanEditSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanRestoreSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanManageSelectedDrawioSharing));
        }
    }

    public bool ShowArchivedDrawio
    {
        get => _showArchivedDrawio;
        set => SetField(ref _showArchivedDrawio, value);
    }

    public int DrawioScopeIndex
    {
        get => _drawioScopeIndex;
        set
        {
            // Only 0 (all), 1 (owned) and 2 (shared) are accepted; other values are ignored
            // without a notification.
            if (value is < 0 or > 2 || !SetField(ref _drawioScopeIndex, value)) return;
            OnPropertyChanged(nameof(ShowSharedDrawio));
            OnPropertyChanged(nameof(ShowOwnedDrawio));
            ApplyDrawioCatalogFilter();
        }
    }

    private DrawioCatalogSection DrawioSection => DrawioScopeIndex switch
    {
        1 => DrawioCatalogSection.Owned,
        2 => DrawioCatalogSection.Shared,
        _ => DrawioCatalogSection.All
    };
    public bool ShowSharedDrawio
    {
        get => DrawioScopeIndex == 2;
        // Clearing the shared flag returns to "all", while clearing the owned flag below changes
        // nothing.
        set => DrawioScopeIndex = value ? 2 : 0;
    }
    public bool ShowOwnedDrawio { get => DrawioScopeIndex == 1; set { if (value) DrawioScopeIndex = 1; } }
    private string DrawioEmptyKey => DrawioScopeIndex switch { 1 => "DrawioCatalogOwnedEmpty", 2 => "DrawioCatalogSharedEmpty", _ => "DrawioCatalogAllEmpty" };

    public string DrawioCatalogStatus
    {
        get => _drawioCatalogStatus;
        private set => SetField(ref _drawioCatalogStatus, value);
    }

    public async Task LoadDrawioCatalogAsync()
    {
        // Without Drawio access the catalog is cleared and no request is made.
        if (!CanAccessDrawio) { ClearDrawioCatalog(); return; }
        // The selected id is captured before the reload so the selection can be restored by id.
        var selectedId = SelectedDrawioDiagram?.Id;
        IsDrawioCatalogLoading = true;
        DrawioCatalogStatus = L("DrawioCatalogLoading");
        try
        {
            var inboxSnapshot = await RefreshDrawioInboxAsync();
            // The scope is captured so inbox items are marked seen only if the user was on the
            // shared scope both before and after the load.
            var scopeAtStart = DrawioScopeIndex;
            var items = new List<DrawioDiagramSummaryDto>();
            var offset = 0;
            while (true)
            {
                // Fetches pages of 100: with 230 diagrams, the offsets are 0, 100 and 200, and the
                // third page of 30 reports no more. An empty page also ends the loop even if
                // HasMore is true.
                var page = await _apiClient.GetDrawioDiagramsAsync(ShowArchivedDrawio, offset, 100, _shutdown.Token);
                items.AddRange(page.Items); offset += page.Items.Count;
                if (!page.HasMore || page.Items.Count == 0) break;
            }
            _allDrawioDiagrams.Clear(); _allDrawioDiagrams.AddRange(items);
            ApplyDrawioCatalogFilter(selectedId);
            if (scopeAtStart == 2 && DrawioScopeIndex == 2)
            {
                var shown = DrawioDiagrams.Select(row => row.Id).ToHashSet();
                // Marks as seen only unseen inbox items whose diagram is now visible in the
                // filtered list.
                await MarkDrawioInboxSeenAsync(inboxSnapshot.Where(item => !item.IsSeen && shown.Contains(item.DiagramId)).Select(item => item.Id));
            }
            DrawioCatalogStatus = DrawioDiagrams.Count == 0 ? L(DrawioEmptyKey) : L("DrawioCatalogLoaded", DrawioDiagrams.Count);
        }
        finally { IsDrawioCatalogLoading = false; }
    }

    public async Task<DrawioDiagramDto> CreateDrawioDiagramAsync(string name, string xml, DrawioCreationKind kind = DrawioCreationKind.New)
    {
        IsDrawioCatalogLoading = true;
        try
        {
            // A new client-generated id is sent with each create request.
            var created = await _apiClient.CreateDrawioDiagramAsync(new CreateDrawioDiagramRequest(Guid.NewGuid(), name, xml, kind), _shutdown.Token);
            // When the shared scope is active, the catalog switches to the owned scope before the
            // new row is inserted.
            if (ShowSharedDrawio) DrawioScopeIndex = 1;
            UpsertDrawioRow(created, true); DrawioCatalogStatus = L("DrawioCreated", created.Name); return created;
        }
        finally { IsDrawioCatalogLoading = false; }
    }
}
