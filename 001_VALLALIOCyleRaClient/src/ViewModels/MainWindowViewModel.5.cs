/*
 * Runs the permissions panel, the user lookup and add flow, schema (company and bank) editing, and
 * the personal reordering of matrix bank columns and company blocks. Permission data comes from
 * three paged loads that run at the same time. Their results are copied into shared observable
 * collections and rebuilt into display rows, and an HTTP failure clears those collections. Schema
 * changes go through RunSchemaMutationAsync, and display orders are spaced in steps of ten. Matrix
 * reorders write a preferences file first and rearrange the on-screen collections only after that
 * save succeeds.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.AspNetCore.SignalR.Client;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Localization;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public async Task OpenPermissionsAsync()
    {
        if (!CanManagePermissions)
        {
            return;
        }

        // The panel is flagged open before the refresh is awaited, so the loading status is
        // visible while the requests run.
        IsPermissionsOpen = true;
        await RefreshPermissionsAsync();
    }

    public async Task RefreshPermissionsAsync()
    {
        // A call made while a refresh is in flight returns at once rather than queuing. A caller
        // that awaits it, such as the add flow, then gets the in-flight load's data rather than a
        // second load.
        if (!CanManagePermissions || IsPermissionsRefreshing)
        {
            return;
        }

        IsPermissionsRefreshing = true;
        PermissionsStatus = L("PermissionsLoading");
        try
        {
            // All three loads start before any await, so their requests run concurrently, and they
            // share the shutdown token so closing cancels them together.
            var principalsTask = LoadAllPrincipalsAsync(_shutdown.Token);
            var grantsTask = LoadAllPermissionGrantsAsync(_shutdown.Token);
            var qwsTask = LoadAllQwsPermissionsAsync(_shutdown.Token);
            // WhenAll rethrows if any load fails. The awaits after it only read results of tasks
            // that have already completed.
            await Task.WhenAll(principalsTask, grantsTask, qwsTask);
            var principals = await principalsTask;
            var grants = await grantsTask;
            var qws = await qwsTask;
            // Old rows are cleared only here, after every load has succeeded. A shutdown
            // cancellation therefore leaves the previous rows untouched, while HTTP failures clear
            // them in the catch blocks.
            ClearPermissionRows();
            // This assignment must follow ClearPermissionRows, which nulls this field.
            _qwsUserPermissions = qws;
            foreach (var principal in principals)
            {
                Principals.Add(principal);
            }

            foreach (var grant in grants)
            {
                PermissionGrants.Add(grant);
            }

            // Both rebuilds read the collections and the field filled just above, so they must
            // come after the adds.
            RebuildUserPermissionRows();
            RebuildPermissionGrantRows();
            PermissionsStatus = L("UserPermissionsLoaded", UserPermissionRows.Count);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (HttpRequestException exception) when (DrawioFailureRecoveryPolicy.IsConfirmedAccessRevocation(exception.StatusCode))
        {
            // A confirmed revocation drops the management right and closes the panel instead of
            // showing a load error.
            CanManagePermissions = false;
            IsPermissionsOpen = false;
            ClearPermissionRows();
        }
        catch (HttpRequestException)
        {
            ClearPermissionRows();
            PermissionsStatus = L("PermissionsLoadFailed");
        }
        finally
        {
            // The guard is reset in finally so that a failed or cancelled load cannot block every
            // later refresh.
            IsPermissionsRefreshing = false;
        }
    }

    public void ClosePermissions()
    {
        // Dropping loaded data and lookup state means the next open starts from a fresh load.
        ClearPermissionRows();
        ClearEntraUserLookup();
        PermissionsStatus = string.Empty;
        IsPermissionsOpen = false;
    }

    public async Task SearchEntraUserAsync()
    {
        if (!CanSearchEntraUser)
        {
            return;
        }

        IsEntraUserSearching = true;
        // An earlier result is cleared before the request, so a match for a previous address is
        // not shown during the search.
        FoundEntraUser = null;
        PermissionsStatus = L("EntraUserSearching");
        try
        {
            var response = await _apiClient.LookupEntraUserAsync(NewUserEmail.Trim(), _shutdown.Token);
            // Only the Found flag decides the result, so a user object returned with Found false
            // is ignored.
            FoundEntraUser = response.Found ? response.User : null;
            PermissionsStatus = FoundEntraUser is null
                ? L("EntraUserNotFound")
                : L("EntraUserFound", FoundEntraUser.DisplayName, FoundEntraUser.Email);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (HttpRequestException exception)
            when (DrawioFailureRecoveryPolicy.IsConfirmedAccessRevocation(exception.StatusCode))
        {
            CanManagePermissions = false;
            // Unlike a refresh failure, this path also clears the lookup state through
            // ClosePermissions.
            ClosePermissions();
        }
        catch (HttpRequestException)
        {
            PermissionsStatus = L("EntraUserLookupFailed");
        }
        finally
        {
            IsEntraUserSearching = false;
        }
    }

    public async Task AddFoundEntraUserAsync()
    {
        // The request below is built from the trimmed NewUserEmail. The found user supplies only
        // the name shown in the progress status.
        if (!CanAddEntraUser || FoundEntraUser is null)
        {
            return;
        }

        IsEntraUserAdding = true;
        PermissionsStatus = L("EntraUserAdding", FoundEntraUser.DisplayName);
        try
        {
            var response = await _apiClient.AddEntraPrincipalAsync(
                new AddEntraPrincipalRequest(Guid.NewGuid(), NewUserEmail.Trim()),
                _shutdown.Token);
            // Max keeps the stored revision from moving backwards. For example, a stored 12 with a
            // response revision of 9 stays 12.
            _permissionRevision = Math.Max(_permissionRevision, response.PermissionRevision);
            var displayName = response.Principal.DisplayName;
            // Any outcome other than "Created" or "Updated", including null, falls to the
            // already-added message.
            var outcomeKey = response.Outcome switch
            {
                "Created" => "EntraUserAdded",
                "Updated" => "EntraUserUpdated",
                _ => "EntraUserAlreadyAdded"
            };
            ClearEntraUserLookup();
            // The refresh overwrites PermissionsStatus with the loaded count, so the outcome
            // message is set after it, not before.
            await RefreshPermissionsAsync();
            PermissionsStatus = L(outcomeKey, displayName);
        }
        catch (EntraPrincipalArchivedException)
        {
            // An archived principal gets its own message, and the panel stays open.
            PermissionsStatus = L("EntraUserArchived");
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (HttpRequestException exception)
            when (DrawioFailureRecoveryPolicy.IsConfirmedAccessRevocation(exception.StatusCode))
        {
            CanManagePermissions = false;
            ClosePermissions();
        }
        catch (HttpRequestException)
        {
            PermissionsStatus = L("EntraUserAddFailed");
        }
        finally
        {
            IsEntraUserAdding = false;
        }
    }

    private void ClearEntraUserLookup()
    {
        // The backing field is written directly, bypassing the NewUserEmail setter, so both change
        // notifications are raised here by hand.
        _newUserEmail = string.Empty;
        OnPropertyChanged(nameof(NewUserEmail));
        FoundEntraUser = null;
        OnPropertyChanged(nameof(CanSearchEntraUser));
    }

    private void ClearPermissionRows()
    {
        // Clears every collection and the Qws snapshot that RefreshPermissionsAsync fills.
        Principals.Clear();
        PermissionGrants.Clear();
        UserPermissionRows.Clear();
        PermissionGrantRows.Clear();
        _qwsUserPermissions = null;
    }

    /// <summary>
    /// Requests pages of 100 and advances the offset by the count actually returned. The loop ends
    /// when HasMore is false or a page is empty, and the empty-page check stops an endless loop if
    /// the server reports more but sends nothing. For example, 230 principals are read at offsets
    /// 0, 100 and 200; the last page holds 30 items and ends the loop.
    /// </summary>
    private async Task<IReadOnlyList<PrincipalDto>> LoadAllPrincipalsAsync(CancellationToken cancellationToken)
    {
        var items = new List<PrincipalDto>();
        var offset = 0;
        PagedPrincipalsResponse page;
        do
        {
            page = await _apiClient.GetPrincipalsAsync(offset, 100, cancellationToken);
            items.AddRange(page.Items);
            offset += page.Items.Count;
        }
        while (page.HasMore && page.Items.Count > 0);
        return items;
    }

    /// <summary>
    /// Uses the same paging and stop rules as the principal load.
    /// </summary>
    private async Task<IReadOnlyList<PermissionGrantDto>> LoadAllPermissionGrantsAsync(
        CancellationToken cancellationToken)
    {
        var items = new List<PermissionGrantDto>();
        var offset = 0;
        PagedPermissionGrantsResponse page;
        do
        {
            page = await _apiClient.GetPermissionGrantsAsync(offset, 100, cancellationToken);
            items.AddRange(page.Items);
            offset += page.Items.Count;
        }
        while (page.HasMore && page.Items.Count > 0);
        return items;
    }

    /// <summary>
    /// Merges all pages and keeps the highest PermissionRevision seen across them. For example,
    /// page revisions 7 and then 8 give 8. The merged items and that revision are packed into one
    /// response object.
    /// </summary>
    private async Task<PagedQwsUserPermissionsResponse> LoadAllQwsPermissionsAsync(CancellationToken cancellationToken)
    {
        var items = new List<QwsUserPermissionDto>();
        var offset = 0;
        var revision = 0L;
        PagedQwsUserPermissionsResponse page;
        do
        {
            page = await _apiClient.GetQwsPermissionsAsync(offset, 100, cancellationToken);
            items.AddRange(page.Items);
            revision = Math.Max(revision, page.PermissionRevision);
            offset += page.Items.Count;
        }
        while (page.HasMore && page.Items.Count > 0);
        return new PagedQwsUserPermissionsResponse(items, 0, items.Count, false, revision);
    }

    public async Task OpenSchemaAsync()
    {
        if (!CanManageSchema)
        {
            return;
        }

        // The panel is opened before the reload, mirroring OpenPermissionsAsync.
        IsSchemaOpen = true;
        await ReloadSchemaAsync();
    }
    public void CloseSchema()
    {
        // Both the unfiltered caches and the displayed lists and selections are cleared, so
        // nothing stale survives until the next open reloads.
        _allSchemaCompanies.Clear();
        _allSchemaBanks.Clear();
        _allSchemaFields.Clear();
        SchemaCompanies.Clear();
        SchemaBanks.Clear();
        SchemaFields.Clear();
        SchemaFieldCompanyChoices.Clear();
        SelectedSchemaCompany = null;
        SelectedSchemaBank = null;
        SelectedSchemaField = null;
        SchemaStatus = string.Empty;
        IsSchemaOpen = false;
    }

    public async Task SaveCompanyAsync()
    {
        if (!CanManageSchema || !CanCreateSchemaCompany)
        {
            return;
        }
        // Both identifiers are newly generated and version 0 is sent. NextSchemaDisplayOrder
        // places the company after the ones currently listed.
        var request = new UpsertCompanyRequest(Guid.NewGuid(), Guid.NewGuid(), 0,
            SchemaCompanyNameEn.Trim(), NextSchemaDisplayOrder(SchemaCompanies), SchemaCompanyNameRu.Trim(),
            SchemaCompanyNameEn.Trim());
        // The form is reset only when the mutation reports success, so a failed save keeps the
        // typed names.
        if (await RunSchemaMutationAsync(() => _apiClient.UpsertCompanyAsync(request, _shutdown.Token)))
        {
            NewSchemaCompany();
        }
    }
    public void NewSchemaCompany()
    {
        SelectedSchemaCompany = null;
        SchemaCompanyNameRu = string.Empty;
        SchemaCompanyNameEn = string.Empty;
    }
    public async Task SaveBankAsync()
    {
        if (!CanManageSchema || !CanCreateSchemaBank)
        {
            return;
        }
        var request = new UpsertBankRequest(Guid.NewGuid(), Guid.NewGuid(), 0,
            SchemaBankNameEn.Trim(), NextSchemaDisplayOrder(SchemaBanks), SchemaBankNameRu.Trim(), SchemaBankNameEn.Trim());
        // Works the same way as the company save, with the order taken from the listed banks.
        if (await RunSchemaMutationAsync(() => _apiClient.UpsertBankAsync(request, _shutdown.Token)))
        {
            NewSchemaBank();
        }
    }
    public void NewSchemaBank()
    {
        SelectedSchemaBank = null;
        SchemaBankNameRu = string.Empty;
        SchemaBankNameEn = string.Empty;
    }

    public void OpenSchemaNamePrompt(string entityType)
    {
        // Only "Bank" and "Company" open the prompt; any other value returns without change.
        if (!CanManageSchema || entityType is not ("Bank" or "Company"))
        {
            return;
        }

        _schemaNamePromptEntityType = entityType;
        SchemaNamePromptValue = string.Empty;
        // The entity type field is written directly, so the notifications for the type and the
        // derived title are raised by hand.
        OnPropertyChanged(nameof(SchemaNamePromptEntityType));
        OnPropertyChanged(nameof(SchemaNamePromptTitle));
        IsSchemaNamePromptOpen = true;
    }

    public void CancelSchemaNamePrompt()
    {
        IsSchemaNamePromptOpen = false;
        _schemaNamePromptEntityType = string.Empty;
        SchemaNamePromptValue = string.Empty;
        OnPropertyChanged(nameof(SchemaNamePromptEntityType));
        OnPropertyChanged(nameof(SchemaNamePromptTitle));
    }

    public async Task<bool> ConfirmSchemaNamePromptAsync()
    {
        if (!CanConfirmSchemaNamePrompt)
        {
            return false;
        }

        try
        {
            var name = SchemaNamePromptValue.Trim();
            // The schema is fetched from the server first, so the new display order comes from
            // server data rather than the loaded lists. Archived entries are left out of that
            // calculation. Errors from this fetch land in the catch blocks below.
            var schema = await _apiClient.GetSchemaAsync(_shutdown.Token);
            // Only an exact "Bank" takes the bank branch; any other type value creates a company.
            var success = string.Equals(_schemaNamePromptEntityType, "Bank", StringComparison.Ordinal)
                ? await RunSchemaMutationAsync(() => _apiClient.UpsertBankAsync(new UpsertBankRequest(
                    Guid.NewGuid(), Guid.NewGuid(), 0,
                    name,
                    NextDisplayOrder(schema.Banks.Where(item => !item.IsArchived).Select(item => item.DisplayOrder)),
                    name, name), _shutdown.Token))
                : await RunSchemaMutationAsync(() => _apiClient.UpsertCompanyAsync(new UpsertCompanyRequest(
                    Guid.NewGuid(), Guid.NewGuid(), 0,
                    name,
                    NextDisplayOrder(schema.Companies.Where(item => !item.IsArchived).Select(item => item.DisplayOrder)),
                    name, name), _shutdown.Token));
            // The mutation's status is copied into MatrixStatus, with null becoming empty.
            MatrixStatus = SchemaStatus ?? string.Empty;
            if (success)
            {
                // The prompt closes only on success, so the typed name stays available for another
                // try.
                CancelSchemaNamePrompt();
            }
            return success;
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            // Forbidden removes the schema right and reports the refusal in the matrix status.
            CanManageSchema = false;
            MatrixStatus = L("SchemaForbidden");
        }
        catch (HttpRequestException)
        {
            MatrixStatus = L("SchemaFailed");
        }

        return false;
    }

    /// <summary>
    /// Drag reordering is allowed only while the matrix is ready and idle: no load, export
    /// selection, sign-in prompt, editor, history view, inline edit or inline save in progress.
    /// </summary>
    public bool CanReorderMatrix => IsMatrixInteractionReady &&
                                    !IsMatrixLoading && !IsExportSelectionMode &&
                                    !IsAuthenticationRequired && !IsEditorOpen && !IsHistoryOpen &&
                                    _inlineEditingCell is null && !_isInlineEditSaving;

    private bool SaveBankingOrder(BankingOrderPreferences order)
    {
        // With no preferences path there is nowhere to persist, so every reorder is refused.
        if (_bankingOrderPath is null)
        {
            return false;
        }
        try
        {
            BankingOrderPreferenceStore.Save(_bankingOrderPath, order);
            // The in-memory order is replaced only after the file write succeeds, keeping memory
            // and file in step.
            _bankingOrder = order;
            return true;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; the status explains why the reorder did
            // not apply.
            MatrixStatus = L("BankingOrderSaveFailed");
            return false;
        }
    }

    public void ReorderBankColumns(BankColumnViewModel source, BankColumnViewModel target)
    {
        if (!CanReorderMatrix || source.Id == target.Id)
        {
            return;
        }
        var ids = Banks.Select(bank => bank.Id).ToList();
        var sourceIndex = ids.IndexOf(source.Id);
        var targetIndex = ids.IndexOf(target.Id);
        if (sourceIndex < 0 || targetIndex < 0)
        {
            return;
        }
        // The source is removed and then inserted at the target's original index. With [A,B,C,D],
        // dragging A onto C gives [B,C,A,D], so A lands after C when moving right. Dragging D onto
        // B gives [A,D,B,C], so D lands before B when moving left.
        ids.RemoveAt(sourceIndex);
        ids.Insert(targetIndex, source.Id);
        // The record copy replaces only the bank order and keeps the saved company order.
        if (!SaveBankingOrder(_bankingOrder with { Banks = ids }))
        {
            return;
        }
        ApplyPersonalBankOrder();
    }

    public void ReorderCompanyBlocks(AccessBlockViewModel source, AccessBlockViewModel target)
    {
        if (!CanReorderMatrix || source.CompanyId == target.CompanyId)
        {
            return;
        }
        var ids = Blocks.Select(block => block.CompanyId).ToList();
        var sourceIndex = ids.IndexOf(source.CompanyId);
        var targetIndex = ids.IndexOf(target.CompanyId);
        if (sourceIndex < 0 || targetIndex < 0)
        {
            return;
        }
        ids.RemoveAt(sourceIndex);
        ids.Insert(targetIndex, source.CompanyId);
        if (!SaveBankingOrder(_bankingOrder with { Companies = ids }))
        {
            return;
        }
        // The sort switches to the Source option before the view is reapplied. Single throws
        // unless exactly one option has that value.
        SelectedMatrixSort = MatrixSortOptions.Single(item =>
            item.Value == MatrixCompanySort.Source);
        ApplyMatrixView();
    }

    private void ApplyPersonalBankOrder()
    {
        // For each position in the target order, the matching bank is moved to that index. The
        // matching target in every block and the matching cell in every row move with it, keeping
        // columns aligned. Single throws unless each block and row holds exactly one entry per
        // bank id in that order. Filling positions from 0 upward leaves earlier positions
        // untouched.
        var ordered = BankingOrderPreferences.Apply(Banks.Select(bank => bank.Id), _bankingOrder.Banks);
        for (var index = 0; index < ordered.Count; index++)
        {
            Banks.Move(Banks.IndexOf(Banks.Single(bank => bank.Id == ordered[index])), index);
            foreach (var block in Blocks)
            {
                block.Targets.Move(block.Targets.IndexOf(block.Targets.Single(target => target.BankId == ordered[index])), index);
                foreach (var row in block.Rows)
                {
                    row.Cells.Move(row.Cells.IndexOf(row.Cells.Single(cell => cell.BankId == ordered[index])), index);
                }
            }
        }
    }

    public async Task HideSettingsSchemaEntityAsync(SchemaManagementOption option)
        => await MutateSettingsSchemaEntityAsync(option, restore: false);

    public async Task ShowSettingsSchemaEntityAsync(SchemaManagementOption option)
        => await MutateSettingsSchemaEntityAsync(option, restore: true);

    private async Task LoadSettingsSchemaOptionsAsync()
    {
        try
        {
            // The lists are cleared only after a successful fetch, so a failure other than
            // Forbidden keeps the old lists and only sets the status.
            var schema = await _apiClient.GetSchemaAsync(_shutdown.Token);
            ClearSettingsSchemaOptions();
            foreach (var bank in schema.Banks.OrderBy(item => item.DisplayOrder))
            {
                // Options are sorted by DisplayOrder and named in the current language. Archived
                // entries go to the hidden lists.
                var option = SchemaManagementOption.FromBank(bank, _localization.Language);
                (bank.IsArchived ? HiddenSettingsBanks : VisibleSettingsBanks).Add(option);
            }
            foreach (var company in schema.Companies.OrderBy(item => item.DisplayOrder))
            {
                var option = SchemaManagementOption.FromCompany(company, _localization.Language);
                (company.IsArchived ? HiddenSettingsCompanies : VisibleSettingsCompanies).Add(option);
            }
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            // Forbidden removes the schema right and empties the lists instead of reporting an
            // error.
            CanManageSchema = false;
            ClearSettingsSchemaOptions();
        }
        catch (HttpRequestException)
        {
            SettingsStatus = L("SchemaLoadFailed");
        }
    }

    private void ClearSettingsSchemaOptions()
    {
        VisibleSettingsBanks.Clear();
        VisibleSettingsCompanies.Clear();
        HiddenSettingsBanks.Clear();
        HiddenSettingsCompanies.Clear();
        SelectedVisibleSettingsBank = null;
        SelectedVisibleSettingsCompany = null;
        SelectedHiddenSettingsBank = null;
        SelectedHiddenSettingsCompany = null;
    }

    /// <summary>
    /// Rounds the maximum down to a multiple of ten and adds ten. For example, 35 gives 40, 40
    /// gives 50, and an empty sequence gives 10.
    /// </summary>
    private static int NextDisplayOrder(IEnumerable<int> orders)
        => (orders.DefaultIfEmpty(0).Max() / 10 + 1) * 10;

    public async Task<bool> SaveNamedSchemaRowAsync(SchemaNamedRowViewModel row)
    {
        // A row is saved only when it has changes and both names are non-blank. It sends its own
        // Id and Version with trimmed names; an unknown EntityType returns false.
        if (!CanManageSchema || !row.HasChanges ||
            string.IsNullOrWhiteSpace(row.DisplayNameRu) ||
            string.IsNullOrWhiteSpace(row.DisplayNameEn))
        {
            return false;
        }
        return row.EntityType switch
        {
            "Company" => await RunSchemaMutationAsync(() => _apiClient.UpsertCompanyAsync(
                new UpsertCompanyRequest(Guid.NewGuid(), row.Id, row.Version,
                    row.DisplayNameEn.Trim(), row.DisplayOrder,
                    row.DisplayNameRu.Trim(), row.DisplayNameEn.Trim()),
                _shutdown.Token)),
            "Bank" => await RunSchemaMutationAsync(() => _apiClient.UpsertBankAsync(
                new UpsertBankRequest(Guid.NewGuid(), row.Id, row.Version,
                    row.DisplayNameEn.Trim(), row.DisplayOrder,
                    row.DisplayNameRu.Trim(), row.DisplayNameEn.Trim()),
                _shutdown.Token)),
            _ => false
        };
    }

    public async Task SetNamedSchemaArchivedAsync(SchemaNamedRowViewModel row, bool archived)
    {
        // The row becomes the current selection of its kind before the archive or restore call. An
        // unknown type returns without change.
        if (row.EntityType == "Company")
        {
            SelectedSchemaCompany = row;
        }
        else if (row.EntityType == "Bank")
        {
            SelectedSchemaBank = row;
        }
        else
        {
            return;
        }
        if (archived)
        {
            await ArchiveSelectedSchemaAsync(row.EntityType);
        }
        else
        {
            await RestoreSelectedSchemaAsync(row.EntityType);
        }
    }

    public async Task ReorderNamedSchemaRowsAsync(SchemaNamedRowViewModel source, SchemaNamedRowViewModel target)
    {
        // Reordering works only between two non-archived rows of the same entity type.
        if (!CanManageSchema || source.EntityType != target.EntityType ||
            source.IsArchived || target.IsArchived)
        {
            return;
        }
        var rows = (source.EntityType == "Company" ? SchemaCompanies : SchemaBanks)
            .Where(item => !item.IsArchived).ToList();
        // Each upsert below sends the row's current name properties, so pending edits would be
        // saved as a side effect; the reorder is refused until they are saved.
        if (rows.Any(item => item.HasChanges))
        {
            SchemaStatus = L("SchemaSaveEditsFirst");
            return;
        }
        var sourceIndex = rows.IndexOf(source);
        var targetIndex = rows.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }
        rows.RemoveAt(sourceIndex);
        rows.Insert(targetIndex, source);
        SchemaStatus = L("SchemaSaving");
        try
        {
            // Visible rows are renumbered 10, 20, 30, and so on, and only rows whose order changed
            // are sent. For example, moving A onto B in [A,B,C] at 10, 20, 30 gives [B,A,C]: B
            // becomes 10 and A becomes 20, while C stays 30 and is skipped. Requests go one at a
            // time, so a failure part-way leaves the earlier ones applied.
            foreach (var item in rows.Select((row, index) => (Row: row, Order: (index + 1) * 10))
                .Where(pair => pair.Row.DisplayOrder != pair.Order))
            {
                if (source.EntityType == "Company")
                {
                    await _apiClient.UpsertCompanyAsync(new UpsertCompanyRequest(
                        Guid.NewGuid(), item.Row.Id, item.Row.Version,
                        item.Row.DisplayNameEn, item.Order,
                        item.Row.DisplayNameRu, item.Row.DisplayNameEn), _shutdown.Token);
                }
                else
                {
                    await _apiClient.UpsertBankAsync(new UpsertBankRequest(
                        Guid.NewGuid(), item.Row.Id, item.Row.Version,
                        item.Row.DisplayNameEn, item.Order,
                        item.Row.DisplayNameRu, item.Row.DisplayNameEn), _shutdown.Token);
                }
            }
            // The matrix is reloaded as well so that it picks up the new order.
            await ReloadSchemaAsync();
            await LoadMatrixAsync();
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // A conflict means a version is stale, so the schema is reloaded to fetch current
            // versions.
            SchemaStatus = L("SchemaStale");
            await ReloadSchemaAsync();
        }
        catch (HttpRequestException)
        {
            // Any other HTTP failure also reloads the schema so the list shows what the server
            // holds after the partial renumbering.
            SchemaStatus = L("SchemaFailed");
            await ReloadSchemaAsync();
        }
    }
}
