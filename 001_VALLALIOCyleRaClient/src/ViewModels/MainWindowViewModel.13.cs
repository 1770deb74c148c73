using System.IO;
using System.Net;
using System.Net.Http;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private string? _updateReminderPath;

    public void ApplyMatrixView()
    {
        if (_matrixMetadata is null)
        {
            _matrixViewResult = null;
            OnPropertyChanged(nameof(CanExportCurrentMatrix));
            return;
        }

        var sort = SelectedMatrixSort?.Value ?? MatrixCompanySort.Source;
        var values = Blocks.SelectMany(block => block.Rows
                .Where(row => !row.IsSensitive)
                .SelectMany(row => row.Cells
                    .Where(cell => cell.Target.EntryId is not null && !string.IsNullOrEmpty(cell.Value))
                    .Select(cell => new MatrixSearchValue(block.CompanyId, cell.BankId, row.FieldId, cell.Value))))
            .ToArray();
        var result = MatrixMetadataView.Build(_matrixMetadata, new MatrixViewQuery(
            MatrixSearchText ?? string.Empty,
            SelectedCompanyFilter?.Id,
            SelectedBankFilter?.Id,
            sort,
            values));
        _matrixViewResult = result;

        // Source order is the server's display order with the user's own company order laid over it.
        var order = sort == MatrixCompanySort.Source
            ? BankingOrderPreferences.Apply(result.OrderedCompanyIds, _bankingOrder.Companies)
            : result.OrderedCompanyIds;
        var position = 0;
        foreach (var companyId in order)
        {
            var index = IndexOfBlock(companyId);
            if (index < 0) continue;
            if (index != position) Blocks.Move(index, position);
            position++;
        }

        var visibleCompanies = result.VisibleCompanyIds.ToHashSet();
        var visibleBanks = result.VisibleBankIds.ToHashSet();
        var visibleFields = result.VisibleFieldIds.ToHashSet();
        foreach (var bank in Banks)
        {
            bank.IsVisible = visibleBanks.Contains(bank.Id);
        }

        foreach (var block in Blocks)
        {
            block.IsVisible = visibleCompanies.Contains(block.CompanyId);
            foreach (var row in block.Rows)
            {
                row.IsMatrixVisible = block.IsVisible && visibleFields.Contains(row.FieldId);
                foreach (var cell in row.Cells)
                {
                    cell.IsMatrixVisible = row.IsMatrixVisible && visibleBanks.Contains(cell.BankId);
                }
            }
        }

        OnPropertyChanged(nameof(CompanyHeaderWidth));
        OnPropertyChanged(nameof(CanExportCurrentMatrix));
        MatrixStatus = visibleCompanies.Count == 0
            ? L("MatrixNoMatches")
            : L("MatrixCounts", visibleCompanies.Count, visibleBanks.Count, visibleFields.Count, _syncCursor.Cursor);
    }

    private static string MatrixCellValue(IReadOnlyDictionary<Guid, AccessEntryDto> entries, AccessTargetViewModel target, Guid fieldId) =>
        target.EntryId is { } entryId && entries.TryGetValue(entryId, out var entry)
            ? entry.Fields.FirstOrDefault(field => field.FieldId == fieldId)?.Value ?? string.Empty
            : string.Empty;

    private int IndexOfBlock(Guid companyId)
    {
        for (var index = 0; index < Blocks.Count; index++)
        {
            if (Blocks[index].CompanyId == companyId) return index;
        }

        return -1;
    }

    public void ToggleAllExpanded()
    {
        var expand = _expandAllNext;
        foreach (var block in Blocks)
        {
            block.IsExpanded = expand;
        }

        _expandAllNext = !expand;
        OnPropertyChanged(nameof(ExpandCollapseText));
    }

    /// <summary>Saves the value typed into a cell; false keeps the cell in edit mode or reports why it was dropped.</summary>
    public async Task<bool> CommitInlineEditAsync(AccessCellViewModel cell)
    {
        if (!ReferenceEquals(_inlineEditingCell, cell)) return true;
        if (_isInlineEditSaving) return false;
        await _inlineEditGate.WaitAsync(_shutdown.Token);
        try
        {
            if (!ReferenceEquals(_inlineEditingCell, cell)) return true;
            var value = NormalizeInlineValue(cell.InlineEditValue);
            if (value == NormalizeInlineValue(cell.InlineOriginalValue))
            {
                CompleteInlineEdit(cell, cell.Value);
                return true;
            }

            var block = Blocks.Single(item => item.CompanyId == cell.CompanyId);
            var target = cell.Target;
            var previousValues = new Dictionary<Guid, string> { [cell.FieldId] = cell.InlineOriginalValue };
            var changes = new[] { new FieldChangeDto(cell.FieldId, value) };
            SetInlineEditSaving(cell, true);
            try
            {
                if (cell.InlineEntryId is { } entryId)
                {
                    var result = await _apiClient.PatchAccessEntryAsync(
                        entryId,
                        new PatchAccessEntryRequest(Guid.NewGuid(), cell.InlineBaseVersion, changes),
                        _shutdown.Token);
                    target.Version = Math.Max(target.Version, result.Version);
                    ApplyMatrixValues(block, target, result.Changes);
                    AddEntryDiffNotifications(result.Cursor, result.Version, block, target, previousValues,
                        result.Changes.Select(change => new FieldChangeDto(change.FieldId, change.Value)));
                    _syncCursor.Advance(result.Cursor);
                }
                else
                {
                    var result = await _apiClient.CreateAccessEntryAsync(
                        new CreateAccessEntryRequest(Guid.NewGuid(), block.CompanyId, target.BankId, changes),
                        _shutdown.Token);
                    target.EntryId = result.EntryId;
                    _syncCursor.Advance(result.Cursor);
                    await SubscribeTrackedEntriesAsync(_shutdown.Token);
                    if (!result.Created)
                    {
                        // Someone else created the entry first: show theirs and drop ours.
                        await RefreshInlineTargetAsync(block, target);
                        SetInlineEditSaving(cell, false);
                        CancelInlineEditCore(cell);
                        MatrixStatus = L("EditorCreateRace");
                        return false;
                    }

                    target.Version = result.Version;
                    ApplyMatrixValues(block, target, changes);
                    AddEntryDiffNotifications(result.Cursor, result.Version, block, target, previousValues, changes);
                }

                SetInlineEditSaving(cell, false);
                CompleteInlineEdit(cell, value);
                ApplyMatrixView();
                return true;
            }
            catch (AccessEntryConflictException)
            {
                await RefreshInlineTargetAsync(block, target);
                SetInlineEditSaving(cell, false);
                CancelInlineEditCore(cell);
                MatrixStatus = L("EditorConflict");
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
            {
                SetInlineEditSaving(cell, false);
                CancelInlineEditCore(cell);
                MatrixStatus = L("EditorEditRevoked");
            }
            catch (Exception exception) when (exception is HttpRequestException
                || exception is TaskCanceledException && !_shutdown.IsCancellationRequested)
            {
                // The typed value stays in the cell so the user can retry.
                SetInlineEditSaving(cell, false);
                MatrixStatus = L("EditorStorageUnavailable");
            }

            return false;
        }
        finally
        {
            _inlineEditGate.Release();
        }
    }

    private void SetInlineEditSaving(AccessCellViewModel cell, bool saving)
    {
        _isInlineEditSaving = saving;
        cell.SetInlineSaving(saving);
        OnPropertyChanged(nameof(IsInlineEditSaving));
    }

    public void BeginExportSelection()
    {
        if (!CanExportCurrentMatrix)
        {
            MatrixStatus = L("MatrixExportForbidden");
            return;
        }

        ClearExportSelection();
        IsExportSelectionMode = true;
        MatrixStatus = L("MatrixExportSelectHint");
    }

    public void CancelExportSelection()
    {
        ClearExportSelection();
        IsExportSelectionMode = false;
        MatrixStatus = string.Empty;
    }

    public bool ValidateExportSelection()
    {
        if (ResolveExportSelection() is not null) return true;
        MatrixStatus = L("MatrixExportSelectionRequired");
        return false;
    }

    public async Task OpenAuditAsync()
    {
        if (!CanViewAudit) return;
        CloseAuditDetail();
        AuditEvents.Clear();
        IsAuditOpen = true;
        IsAuditLoading = true;
        AuditStatus = L("AuditLoading");
        try
        {
            var items = new List<AuditEventDto>();
            PagedAuditEventsResponse page;
            do
            {
                page = await _apiClient.GetAuditAsync(items.Count, 200, _shutdown.Token);
                items.AddRange(page.Items);
            }
            while (page.HasMore && page.Items.Count > 0);

            if (!IsAuditOpen) return;
            foreach (var item in items)
            {
                var (nameRu, nameEn) = AuditTargetNames(item);
                AuditEvents.Add(new AuditEventViewModel(item, nameRu, nameEn, _localization));
            }

            AuditStatus = L("AuditLoaded", AuditEvents.Count);
        }
        catch (HttpRequestException)
        {
            AuditStatus = L("AuditLoadFailed");
        }
        finally
        {
            IsAuditLoading = false;
        }
    }

    private (string NameRu, string NameEn) AuditTargetNames(AuditEventDto item)
    {
        if (_matrixMetadata?.FieldDefinitions.FirstOrDefault(field => field.Id == item.TargetId) is { } field)
            return (field.DisplayNameRu, string.IsNullOrWhiteSpace(field.DisplayNameEn) ? field.DisplayNameRu : field.DisplayNameEn);
        var name = _matrixMetadata?.Companies.FirstOrDefault(company => company.Id == item.TargetId)?.Name
            ?? _matrixMetadata?.Banks.FirstOrDefault(bank => bank.Id == item.TargetId)?.Name
            ?? item.TargetName
            ?? item.TargetType;
        return (name, name);
    }

    public void OpenAuditDetail(AuditEventViewModel auditEvent)
    {
        SelectedAuditEvent = auditEvent;
        IsAuditDetailOpen = true;
    }

    public void CloseAuditDetail()
    {
        IsAuditDetailOpen = false;
        SelectedAuditEvent = null;
    }

    public void CloseAudit()
    {
        CloseAuditDetail();
        IsAuditOpen = false;
        IsAuditLoading = false;
        AuditEvents.Clear();
        AuditStatus = string.Empty;
    }

    public async Task ExportAuditAsync(string path)
    {
        if (!CanExportAudit)
        {
            AuditStatus = L("AuditExportForbidden");
            return;
        }

        try
        {
            var report = await _apiClient.ExportAuditAsync(_shutdown.Token);
            await WriteExportFileAsync(path, report, _shutdown.Token);
            AuditStatus = L("AuditExported");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            AuditStatus = L("AuditExportForbidden");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            AuditStatus = L("AuditExportFailed");
        }
    }

    private async Task ReloadSchemaAsync()
    {
        IsSchemaLoading = true;
        SchemaStatus = L("SchemaLoading");
        try
        {
            var schema = await _apiClient.GetSchemaAsync(_shutdown.Token);
            _allSchemaCompanies.Clear();
            _allSchemaCompanies.AddRange(schema.Companies.OrderBy(item => item.DisplayOrder));
            _allSchemaBanks.Clear();
            _allSchemaBanks.AddRange(schema.Banks.OrderBy(item => item.DisplayOrder));
            _allSchemaFields.Clear();
            _allSchemaFields.AddRange(schema.FieldDefinitions.OrderBy(item => item.DisplayOrder));
            ApplySchemaArchiveFilter();
            SchemaFieldCompanyChoices.Clear();
            foreach (var company in _allSchemaCompanies.Where(item => !item.IsArchived))
            {
                var name = _localization.Language == ClientLanguage.English
                    ? company.DisplayNameEn ?? company.Name
                    : company.DisplayNameRu ?? company.Name;
                SchemaFieldCompanyChoices.Add(new SchemaCompanyChoiceViewModel(company.Id, name, SchemaFieldAllCompanies));
            }

            OnPropertyChanged(nameof(SchemaFieldCompanySummary));
            SchemaStatus = L("SchemaLoaded", SchemaCompanies.Count, SchemaBanks.Count, SchemaFields.Count);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            CanManageSchema = false;
            SchemaStatus = L("SchemaForbidden");
        }
        catch (HttpRequestException)
        {
            SchemaStatus = L("SchemaLoadFailed");
        }
        finally
        {
            IsSchemaLoading = false;
        }
    }

    private void ApplySchemaArchiveFilter()
    {
        var companyId = SelectedSchemaCompany?.Id;
        var bankId = SelectedSchemaBank?.Id;
        var fieldId = SelectedSchemaField?.Id;
        SchemaCompanies.Clear();
        foreach (var company in _allSchemaCompanies.Where(item => ShowArchivedSchema || !item.IsArchived))
        {
            SchemaCompanies.Add(SchemaNamedRowViewModel.FromCompany(company));
        }

        SchemaBanks.Clear();
        foreach (var bank in _allSchemaBanks.Where(item => ShowArchivedSchema || !item.IsArchived))
        {
            SchemaBanks.Add(SchemaNamedRowViewModel.FromBank(bank));
        }

        // A field shared by several companies is one row: its definitions share a template.
        SchemaFields.Clear();
        foreach (var field in _allSchemaFields
            .Where(item => ShowArchivedSchema || !item.IsArchived)
            .DistinctBy(item => item.TemplateId ?? item.Id))
        {
            SchemaFields.Add(new SchemaFieldRowViewModel(field));
        }

        SelectedSchemaCompany = SchemaCompanies.FirstOrDefault(item => item.Id == companyId);
        SelectedSchemaBank = SchemaBanks.FirstOrDefault(item => item.Id == bankId);
        SelectedSchemaField = SchemaFields.FirstOrDefault(item => item.Id == fieldId);
    }

    private static int NextSchemaDisplayOrder(IEnumerable<SchemaNamedRowViewModel> rows) =>
        NextDisplayOrder(rows.Where(row => !row.IsArchived).Select(row => row.DisplayOrder));

    /// <summary>Runs one schema change, then reloads the schema and the matrix; false when it was refused.</summary>
    private async Task<bool> RunSchemaMutationAsync(Func<Task<SchemaMutationResponse>> mutation)
    {
        if (!CanManageSchema) return false;
        SchemaStatus = L("SchemaSaving");
        try
        {
            var result = await mutation();
            if (IsSchemaOpen) await ReloadSchemaAsync();
            if (_matrixMetadata is not null) await LoadMatrixAsync();
            SchemaStatus = L("SchemaSaved", result.EntityType, result.Version);
            return true;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            CanManageSchema = false;
            SchemaStatus = L("SchemaForbidden");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            if (IsSchemaOpen) await ReloadSchemaAsync();
            SchemaStatus = L("SchemaStale");
        }
        catch (HttpRequestException)
        {
            SchemaStatus = L("SchemaFailed");
        }

        return false;
    }

    public async Task SaveFieldAsync()
    {
        if (!CanManageSchema || !CanCreateSchemaField) return;
        var companyIds = SchemaFieldAllCompanies
            ? SchemaFieldCompanyChoices.Select(item => item.Id).ToArray()
            : SchemaFieldCompanyChoices.Where(item => item.IsSelected).Select(item => item.Id).ToArray();
        if (companyIds.Length == 0)
        {
            SchemaStatus = L("SchemaFailed");
            return;
        }

        var nameEn = SchemaFieldNameEn!.Trim();
        var request = new UpsertFieldDefinitionRequest(
            Guid.NewGuid(),
            Guid.NewGuid(),
            0,
            companyIds[0],
            null,
            SchemaFieldKey(nameEn),
            SchemaFieldNameRu!.Trim(),
            nameEn,
            SchemaFieldDataType ?? Sync.SchemaFieldDataType.Text,
            NextDisplayOrder(SchemaFields.Where(row => !row.IsArchived).Select(row => row.DisplayOrder)),
            SchemaFieldIsRequired,
            SchemaFieldIsSensitive,
            companyIds,
            SchemaFieldAllCompanies);
        if (await RunSchemaMutationAsync(() => _apiClient.UpsertFieldAsync(request, _shutdown.Token)))
        {
            ClearSchemaEditor();
        }
    }

    private static string SchemaFieldKey(string name)
    {
        var key = string.Join('_', new string(name.ToLowerInvariant()
                .Select(character => char.IsAsciiLetterOrDigit(character) ? character : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return key.Length == 0 ? "field_" + Guid.NewGuid().ToString("N")[..8] : key;
    }

    public async Task<bool> SaveFieldRowAsync(SchemaFieldRowViewModel row)
    {
        if (!CanManageSchema || !row.HasChanges ||
            string.IsNullOrWhiteSpace(row.DisplayNameRu) || string.IsNullOrWhiteSpace(row.DisplayNameEn) ||
            _allSchemaFields.FirstOrDefault(item => item.Id == row.Id) is not { } field)
        {
            return false;
        }

        return await RunSchemaMutationAsync(() => _apiClient.UpsertFieldAsync(new UpsertFieldDefinitionRequest(
            Guid.NewGuid(), row.Id, row.Version, field.CompanyId, row.TemplateId, row.Key,
            row.DisplayNameRu.Trim(), row.DisplayNameEn.Trim(), row.DataType, row.DisplayOrder,
            row.IsRequired, row.IsSensitive, field.CompanyIds, field.AppliesToAllCompanies), _shutdown.Token));
    }

    public async Task SetFieldArchivedAsync(SchemaFieldRowViewModel row, bool archived)
    {
        SelectedSchemaField = row;
        if (archived)
            await ArchiveSelectedSchemaAsync("FieldDefinition");
        else
            await RestoreSelectedSchemaAsync("FieldDefinition");
    }

    private (Guid Id, long Version)? SelectedSchemaEntity(string entityType) => entityType switch
    {
        "Company" when SelectedSchemaCompany is { } company => (company.Id, company.Version),
        "Bank" when SelectedSchemaBank is { } bank => (bank.Id, bank.Version),
        "FieldDefinition" when SelectedSchemaField is { } field => (field.Id, field.Version),
        _ => null
    };

    public async Task ArchiveSelectedSchemaAsync(string entityType)
    {
        if (SelectedSchemaEntity(entityType) is not { } entity) return;
        await RunSchemaMutationAsync(() => _apiClient.ArchiveSchemaAsync(entityType, entity.Id,
            new ArchiveSchemaEntityRequest(Guid.NewGuid(), entity.Version), _shutdown.Token));
    }

    /// <summary>Restores the version the entity had before it was archived.</summary>
    public async Task RestoreSelectedSchemaAsync(string entityType)
    {
        if (SelectedSchemaEntity(entityType) is not { } entity || entity.Version <= 1) return;
        await RunSchemaMutationAsync(() => _apiClient.RestoreSchemaAsync(entityType, entity.Id,
            new RestoreSchemaEntityRequest(Guid.NewGuid(), entity.Version, entity.Version - 1), _shutdown.Token));
    }

    public async Task ReorderSchemaFieldsAsync(SchemaFieldRowViewModel source, SchemaFieldRowViewModel target)
    {
        if (!CanManageSchema || source.IsArchived || target.IsArchived) return;
        var rows = SchemaFields.Where(item => !item.IsArchived).ToList();
        if (rows.Any(item => item.HasChanges))
        {
            SchemaStatus = L("SchemaSaveEditsFirst");
            return;
        }

        var sourceIndex = rows.IndexOf(source);
        var targetIndex = rows.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex) return;
        rows.RemoveAt(sourceIndex);
        rows.Insert(targetIndex, source);
        var items = rows
            .Select((row, index) => (Row: row, Order: (index + 1) * 10))
            .Where(pair => pair.Row.DisplayOrder != pair.Order)
            .Select(pair => new ReorderFieldDefinitionItem(pair.Row.Id, pair.Row.Version, pair.Order))
            .ToArray();
        if (items.Length == 0) return;
        SchemaStatus = L("SchemaSaving");
        try
        {
            await _apiClient.ReorderFieldsAsync(new ReorderFieldDefinitionsRequest(Guid.NewGuid(), items), _shutdown.Token);
            await ReloadSchemaAsync();
            if (_matrixMetadata is not null) await LoadMatrixAsync();
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            CanManageSchema = false;
            SchemaStatus = L("SchemaForbidden");
        }
        catch (HttpRequestException exception)
        {
            await ReloadSchemaAsync();
            SchemaStatus = L(exception.StatusCode == HttpStatusCode.Conflict ? "SchemaStale" : "SchemaFailed");
        }
    }

    public void ClearSchemaEditor()
    {
        NewSchemaCompany();
        NewSchemaBank();
        SelectedSchemaField = null;
        SchemaFieldNameRu = string.Empty;
        SchemaFieldNameEn = string.Empty;
        SchemaFieldDataType = Sync.SchemaFieldDataType.Text;
        SchemaFieldIsRequired = false;
        SchemaFieldIsSensitive = false;
        SchemaFieldAllCompanies = false;
        foreach (var company in SchemaFieldCompanyChoices)
        {
            company.IsSelected = false;
        }

        OnPropertyChanged(nameof(SchemaFieldCompanySummary));
    }

    /// <summary>Hiding a bank or company archives it; showing it again restores it.</summary>
    private async Task MutateSettingsSchemaEntityAsync(SchemaManagementOption option, bool restore)
    {
        if (!CanManageSchema) return;
        var saved = restore
            ? await RunSchemaMutationAsync(() => _apiClient.RestoreSchemaAsync(option.EntityType, option.Id,
                new RestoreSchemaEntityRequest(Guid.NewGuid(), option.Version, option.Version - 1), _shutdown.Token))
            : await RunSchemaMutationAsync(() => _apiClient.ArchiveSchemaAsync(option.EntityType, option.Id,
                new ArchiveSchemaEntityRequest(Guid.NewGuid(), option.Version), _shutdown.Token));
        SettingsStatus = SchemaStatus ?? string.Empty;
        if (saved || CanManageSchema) await LoadSettingsSchemaOptionsAsync();
    }

    public string NotificationAccountKey => _currentObjectId;

    private IEnumerable<ClientNotification> DrawioNotifications => _drawioInbox
        .Where(item => !item.IsDismissed)
        .Select(item => new ClientNotification(
            ClientNotificationKind.NewDiagram,
            0,
            item.CreatedAtUtc,
            item.DiagramName,
            IsRead: item.IsSeen,
            DiagramId: item.DiagramId,
            Module: "drawio",
            ReplacementKey: item.Id.ToString("N")));

    /// <summary>Takes an in-app notification published by the window (VPN state and the like).</summary>
    public void ReceiveLocalNotification(ApplicationNotification notification)
    {
        if (notification.ReplacementKey is { } key)
            _localNotifications.RemoveAll(item => item.Module == notification.Module && item.ReplacementKey == key);
        _localNotifications.Add(new ClientNotification(
            ClientNotificationKind.WebLink,
            0,
            DateTimeOffset.UtcNow,
            notification.Title,
            CurrentValue: notification.Message,
            Module: notification.Module,
            ReplacementKey: notification.ReplacementKey,
            Target: notification.Target));
        RefreshNotificationCollection();
    }

    public void ClearLocalNotifications(string? module = null)
    {
        if (_localNotifications.RemoveAll(item => module is null || item.Module == module) > 0)
            RefreshNotificationCollection();
    }

    public bool HasAvailableUpdate => _updateNotification is not null;

    public string AvailableUpdateText => _updateNotification is { } update
        ? L("UpdateAvailable", update.Version, update.Build)
        : string.Empty;

    private void LoadUpdateReminder(Version currentVersion, int currentBuild)
    {
        _updateReminderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa",
            "update-reminder.json");
        _updateNotification = UpdateNotificationState.Load(_updateReminderPath, currentVersion, currentBuild);
    }

    private void ObserveUpdate(ManualUpdateDecision decision)
    {
        var observed = UpdateNotificationState.Observe(_updateNotification, decision);
        if (observed == _updateNotification) return;
        _updateNotification = observed;
        SaveUpdateReminder();
        NotifyUpdateReminderChanged();
    }

    private void MarkUpdateReminderRead()
    {
        if (_updateNotification is not { IsRead: false } reminder) return;
        _updateNotification = reminder with { IsRead = true };
        SaveUpdateReminder();
        NotifyUpdateReminderChanged();
    }

    private void SaveUpdateReminder()
    {
        if (_updateReminderPath is null) return;
        try
        {
            UpdateNotificationState.Save(_updateReminderPath, _updateNotification);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The reminder stays in memory for this session.
        }
    }

    private void NotifyUpdateReminderChanged()
    {
        OnPropertyChanged(nameof(HasAvailableUpdate));
        OnPropertyChanged(nameof(AvailableUpdateText));
        OnPropertyChanged(nameof(NotificationUnreadCount));
        OnPropertyChanged(nameof(NotificationsNavigationText));
    }

    /// <summary>The periodic check: it only updates the reminder and never reports failures.</summary>
    public async Task CheckForUpdateInBackgroundAsync()
    {
        if (!_manualUpdate.IsEnabled || _isUpdateChecking || _automaticUpdateChecking) return;
        _automaticUpdateChecking = true;
        OnPropertyChanged(nameof(CanCheckForUpdates));
        try
        {
            var checkedUpdate = await _manualUpdate.CheckAsync(_shutdown.Token);
            ObserveUpdate(checkedUpdate.Decision);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
            or System.Security.Cryptography.CryptographicException or InvalidOperationException
            or OperationCanceledException or ArgumentException)
        {
        }
        finally
        {
            _automaticUpdateChecking = false;
            OnPropertyChanged(nameof(CanCheckForUpdates));
        }
    }
}
