/*
 * Part of the main window view model that builds per-user permission rows, saves single permission
 * toggles through the API, and drives sign-in, storage verification and background module loading.
 * Rows are rebuilt from the loaded principals, grants and per-user QWS permissions. A toggle is
 * applied to the row at once, sent as a create or update, merged back into PermissionGrants, and
 * rolled back if the call fails. After sign-in, ApplyAuthenticationSession resets per-account
 * state and VerifyProtectedStorageAsync checks server storage. Only after that check succeeds can
 * BeginAuthorizedModuleLoadingInBackground load each permitted module, and matrix loads are
 * serialized through a shared gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Recreates one row per principal, listing active principals before archived ones and then
    /// sorting by display name.
    /// </summary>
    private void RebuildUserPermissionRows()
    {
        UserPermissionRows.Clear();
        foreach (var principal in Principals.OrderBy(item => item.IsArchived).ThenBy(item => item.DisplayName))
        {
            // Picks the newest matching grant by highest Version, with the lowest Id breaking
            // ties. It only considers non-archived, module-wide grants (no ScopeId) for this
            // principal; if none match, it is null and a later save creates one.
            var grant = PermissionGrants.Where(grant => grant.PrincipalId == principal.Id && !grant.IsArchived && string.Equals(grant.Module, "banking-access", StringComparison.Ordinal) && string.Equals(grant.ScopeType, "Module", StringComparison.Ordinal) && !grant.ScopeId.HasValue).OrderByDescending(grant => grant.Version).ThenBy(grant => grant.Id).FirstOrDefault();
            var drawioGrant = PermissionGrants.Where(grant => grant.PrincipalId == principal.Id && !grant.IsArchived && string.Equals(grant.Module, "drawio", StringComparison.Ordinal) && string.Equals(grant.ScopeType, "Module", StringComparison.Ordinal) && !grant.ScopeId.HasValue).OrderByDescending(grant => grant.Version).ThenBy(grant => grant.Id).FirstOrDefault();
            var vpnGrant = PermissionGrants.Where(grant => grant.PrincipalId == principal.Id && !grant.IsArchived && string.Equals(grant.Module, "corporate-vpn", StringComparison.Ordinal) && string.Equals(grant.ScopeType, "Module", StringComparison.Ordinal) && !grant.ScopeId.HasValue).OrderByDescending(grant => grant.Version).ThenBy(grant => grant.Id).FirstOrDefault();
            // _qwsUserPermissions can be null, so the treasury and legal entries passed below are
            // then null as well.
            var qwsUserPermission = _qwsUserPermissions?.Items.FirstOrDefault(item => item.Principal.Id == principal.Id);
            // The administrator flag comes only from matching the principal's ObjectId,
            // case-insensitively, against the configured administrator object id, not from any
            // grant.
            UserPermissionRows.Add(new UserPermissionRowViewModel(
                principal,
                grant,
                drawioGrant,
                vpnGrant,
                qwsUserPermission?.Entries.FirstOrDefault(item => item.Id == "treasury"),
                qwsUserPermission?.Entries.FirstOrDefault(item => item.Id == "legal"),
                string.Equals(principal.ObjectId, _configuration.Entra.AdministratorObjectId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public async Task UpdateUserPermissionAsync(UserPermissionRowViewModel row, UserPermissionKind permission, bool value)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Returns silently while an earlier save for this row is still pending, for archived
        // principals, and for administrator changes the row does not allow.
        if (row.IsSaving || row.Principal.IsArchived || permission == UserPermissionKind.Administrator && !row.CanEditAdministrator) return;
        // The snapshot is taken before the choice is applied so the catch block can put the row
        // back exactly as it was.
        var snapshot = row.Capture();
        row.ApplyChoice(permission, value);
        row.IsSaving = true;
        PermissionsStatus = L("UserPermissionSaving", row.DisplayName);
        try
        {
            if (permission is UserPermissionKind.QwsTreasury or UserPermissionKind.QwsLegal)
            {
                var key = permission == UserPermissionKind.QwsTreasury ? "treasury" : "legal";
                var current = row.GetQwsState(key);
                // current?.Version is null when the user has no QWS entry yet for this key; the
                // returned entry replaces the row's state.
                var result = await _apiClient.SetQwsPermissionAsync(row.Principal.Id, key, new SetQwsPermissionRequest(Guid.NewGuid(), current?.Version, value), _shutdown.Token);
                row.ApplyQwsState(result.Entry);
                // Math.Max keeps the stored revision from going backwards if responses arrive out
                // of order.
                _permissionRevision = Math.Max(_permissionRevision, result.PermissionRevision);
                PermissionsStatus = L("UserPermissionSaved", row.DisplayName);
                // Editing the signed-in user's own rights also refreshes the current session's QWS
                // access.
                if (string.Equals(row.Principal.ObjectId, _currentObjectId, StringComparison.OrdinalIgnoreCase))
                {
                    await RefreshQwsAccessAsync();
                }

                return;
            }
            if (permission is UserPermissionKind.Drawio or UserPermissionKind.Vpn)
            {
                var moduleKey = permission == UserPermissionKind.Drawio ? "drawio" : "corporate-vpn";
                var current = permission == UserPermissionKind.Drawio ? row.DrawioGrant : row.VpnGrant;
                // The final argument is !value, in the same position where the banking branch
                // passes row.IsDisabled, so switching a module on sends false. Mask 15 and
                // extended 0 are always sent for these module grants.
                var moduleResult = current is null
                    ? await _apiClient.CreatePermissionGrantAsync(new CreatePermissionGrantRequest(Guid.NewGuid(), Guid.NewGuid(), row.Principal.Id, moduleKey, "Module", null, 15, 0, !value), _shutdown.Token)
                    : await _apiClient.UpdatePermissionGrantAsync(current.Id, new UpdatePermissionGrantRequest(Guid.NewGuid(), current.Version, moduleKey, "Module", null, 15, 0, !value), _shutdown.Token);
                // Finds the existing grant with the same Id, or -1. Single throws if
                // PermissionGrants holds two grants with that Id, and that exception is not caught
                // below.
                var moduleIndex = PermissionGrants.Select((grant, index) => (grant, index)).Where(item => item.grant.Id == moduleResult.Grant.Id).Select(item => item.index).DefaultIfEmpty(-1).Single();
                if (moduleIndex >= 0) PermissionGrants[moduleIndex] = moduleResult.Grant; else PermissionGrants.Add(moduleResult.Grant);
                if (permission == UserPermissionKind.Drawio) row.ApplyDrawioGrant(moduleResult.Grant); else row.ApplyVpnGrant(moduleResult.Grant);
                RebuildPermissionGrantRows();
                _permissionRevision = Math.Max(_permissionRevision, moduleResult.PermissionRevision);
                PermissionsStatus = L("UserPermissionSaved", row.DisplayName);
                if (string.Equals(row.Principal.ObjectId, _currentObjectId, StringComparison.OrdinalIgnoreCase))
                {
                    if (permission == UserPermissionKind.Drawio) await RefreshDrawioAccessAsync(true); else await RefreshVpnAccessAsync();
                }
                return;
            }
            // A disabled row sends 15 (all four CRUD bits). Otherwise read adds 2 and write adds 5
            // (Create plus Edit in FormatPermissionFlags), so read and write give 2|5 = 7.
            var mask = row.IsDisabled ? 15 : (row.CanRead ? 2 : 0) | (row.CanWrite ? 5 : 0);
            // A disabled row sends 255. Otherwise read adds 1, write adds 2 and administrator adds
            // 116 (bits 4, 16, 32 and 64). For example, read, write and administrator without copy
            // give 1|2|116 = 119.
            var extended = row.IsDisabled ? 255 : (row.CanRead ? 1 : 0) | (row.CanWrite ? 2 : 0) | (row.IsAdministrator ? 116 : 0) | (row.CanCopy ? ExtendedCopy : 0);
            // An update carries the Version of the grant the row currently holds; with no grant
            // yet, a new one is created.
            var result2 = row.Grant is null
                ? await _apiClient.CreatePermissionGrantAsync(new CreatePermissionGrantRequest(Guid.NewGuid(), Guid.NewGuid(), row.Principal.Id, "banking-access", "Module", null, mask, extended, row.IsDisabled), _shutdown.Token)
                : await _apiClient.UpdatePermissionGrantAsync(row.Grant.Id, new UpdatePermissionGrantRequest(Guid.NewGuid(), row.Grant.Version, "banking-access", "Module", null, mask, extended, row.IsDisabled), _shutdown.Token);
            var index2 = PermissionGrants.Select((grant, index) => (grant, index)).Where(item => item.grant.Id == result2.Grant.Id).Select(item => item.index).DefaultIfEmpty(-1).Single();
            if (index2 >= 0) PermissionGrants[index2] = result2.Grant;
            else PermissionGrants.Add(result2.Grant);
            row.ApplyGrant(result2.Grant);
            // The grant list view is rebuilt so it shows the merged grant alongside this row.
            RebuildPermissionGrantRows();
            _permissionRevision = Math.Max(_permissionRevision, result2.PermissionRevision);
            PermissionsStatus = L("UserPermissionSaved", row.DisplayName);
            // Changing one's own banking rights can change what the current session may do, so
            // capabilities are refreshed and the matrix is reloaded under the load gate.
            if (string.Equals(row.Principal.ObjectId, _currentObjectId, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshAdministrativeCapabilityAsync();
                await LoadMatrixAsync();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or AuthenticationRequiredException)
        {
            // Only network, cancellation and authentication failures roll back; other exceptions
            // propagate with the applied choice still shown, while finally still clears IsSaving.
            row.Restore(snapshot);
            PermissionsStatus = L("UserPermissionSaveFailed", row.DisplayName);
            if (exception is AuthenticationRequiredException) RequireInteractiveAuthentication();
        }
        finally { row.IsSaving = false; }
    }

    /// <summary>
    /// Any scope type not listed, including unexpected casing, falls back to the generic label.
    /// </summary>
    private string LocalizePermissionScope(string scopeType) => scopeType switch
    {
        "Module" => L("PermissionScopeModule"),
        "Company" => L("PermissionScopeCompany"),
        "Bank" => L("PermissionScopeBank"),
        "FieldDefinition" => L("PermissionScopeField"),
        "AccessEntry" => L("PermissionScopeEntry"),
        "CompanyGroup" => L("PermissionScopeCompanyGroup"),
        "BankGroup" => L("PermissionScopeBankGroup"),
        _ => L("PermissionScopeOther"),
    };

    /// <summary>
    /// Each set bit adds its localized label in a fixed order. For example, crud 6 and extended 0
    /// give the Read and Edit labels joined by a comma, while crud 0 and extended 0 give the single
    /// "none" label.
    /// </summary>
    private string FormatPermissionFlags(int crud, int extended)
    {
        var labels = new List<string>();
        AddFlag(1, "PermissionCreate", crud, labels);
        AddFlag(2, "PermissionRead", crud, labels);
        AddFlag(4, "PermissionEdit", crud, labels);
        AddFlag(8, "PermissionDelete", crud, labels);
        AddFlag(1, "PermissionHistory", extended, labels);
        AddFlag(2, "PermissionRestore", extended, labels);
        AddFlag(4, "PermissionExport", extended, labels);
        AddFlag(8, "PermissionPrint", extended, labels);
        AddFlag(ExtendedManageSchema, "PermissionManageSchema", extended, labels);
        AddFlag(ExtendedManagePermissions, "PermissionManagePermissions", extended, labels);
        AddFlag(ExtendedViewAudit, "PermissionViewAudit", extended, labels);
        return labels.Count == 0 ? L("PermissionNone") : string.Join(", ", labels);
    }

    private void AddFlag(int flag, string localizationKey, int value, ICollection<string> labels)
    {
        if ((value & flag) != 0) labels.Add(L(localizationKey));
    }

    /// <summary>
    /// Keeps only the first eight hex digits of the hyphenated GUID form, followed by an ellipsis.
    /// </summary>
    private static string ShortId(Guid id) => id.ToString("D")[..8] + "…";

    private void ApplyAuthenticationSession(AuthenticationSession session)
    {
        // This comparison must run before _currentObjectId is overwritten below; switching
        // accounts clears the previous account's draw.io inbox and scope selection.
        if (_currentObjectId != session.ObjectId)
        {
            _drawioInbox = [];
            DrawioScopeIndex = 0;
            NotifyDrawioInboxChanged();
        }
        // Banking order preferences are stored per tenant and per account under the local
        // application data folder.
        _bankingOrderPath = BankingOrderPreferenceStore.AccountPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALLALIO.CyleRa"), _configuration.Entra.TenantId, session.ObjectId);
        _bankingOrder = BankingOrderPreferenceStore.Load(_bankingOrderPath);
        _currentObjectId = session.ObjectId;
        OnPropertyChanged(nameof(NotificationAccountKey));
        CurrentUserName = session.DisplayName;
        // Administrator status and role are reset to plain user until capabilities are fetched
        // again after storage verification.
        _currentUserIsAdministrator = false;
        CurrentUserRole = L("RoleUser");
        CurrentUserInitials = GetInitials(session.DisplayName);
        AuthenticationStatus = L("AuthSignedIn", session.UserPrincipalName);
        IsAuthenticationRequired = false;
    }

    private async Task VerifyProtectedStorageAsync()
    {
        try
        {
            // These requests start at once and run alongside the storage check, then are handed
            // over as tasks rather than awaited here.
            var capabilities = _apiClient.GetCurrentCapabilitiesAsync(_shutdown.Token);
            var vpnAccess = _configuration.Vpn.Enabled ? _apiClient.GetVpnAccessAsync(_shutdown.Token) : null;
            var qwsAccess = _configuration.Qws.Enabled ? _apiClient.GetQwsAccessAsync(_shutdown.Token) : null;
            var drawioAccess = _apiClient.GetDrawioAccessAsync(_shutdown.Token);
            var backgroundRequests = new List<Task> { capabilities, drawioAccess };
            if (vpnAccess is not null) backgroundRequests.Add(vpnAccess);
            if (qwsAccess is not null) backgroundRequests.Add(qwsAccess);
            // Reading the Exception of a faulted batch marks it observed, so failures are not left
            // unobserved if the storage check fails and the tasks are never awaited.
            _ = Task.WhenAll(backgroundRequests).ContinueWith(static task => _ = task.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            using var response = await _authenticatedApiClient.GetAsync("api/v1/diagnostics/storage", _shutdown.Token);
            SetProtectedStorageVerified(response.IsSuccessStatusCode);
            if (response.IsSuccessStatusCode)
            {
                // Capabilities and access are applied only when storage responded successfully;
                // otherwise the started requests are left to finish unused.
                await RefreshAdministrativeCapabilityAsync(capabilities, vpnAccess, qwsAccess, drawioAccess);
            }
            AuthenticationStatus = response.IsSuccessStatusCode
                ? L("AuthStorageVerified", AuthenticationStatus)
                : L("AuthStorageHttp", AuthenticationStatus, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return;
        }
        catch (HttpRequestException)
        {
            SetProtectedStorageVerified(false);
            AuthenticationStatus = L("AuthStorageUnavailable", AuthenticationStatus);
        }
        catch (TaskCanceledException)
        {
            SetProtectedStorageVerified(false);
            AuthenticationStatus = L("AuthStorageTimeout", AuthenticationStatus);
        }
        catch (AuthenticationRequiredException)
        {
            RequireInteractiveAuthentication();
        }
    }

    public void BeginAuthorizedModuleLoadingInBackground()
    {
        // Loading starts at most once, because the stored task is never cleared here, and only
        // after sign-in and storage verification.
        if (IsAuthenticationRequired || !_isProtectedStorageVerified || _authorizedModuleLoadTask is not null)
        {
            return;
        }

        // The task is kept, not awaited, so callers return immediately.
        _authorizedModuleLoadTask = LoadAuthorizedModulesInBackgroundAsync();
    }

    private async Task LoadAuthorizedModulesInBackgroundAsync()
    {
        try
        {
            var moduleTasks = new List<Task>();
            // Each permitted module loads concurrently, and the wrapper keeps one module's HTTP or
            // state failure from cancelling the others.
            if (CanAccessBanking) moduleTasks.Add(TryLoadAuthorizedModuleAsync(EnsureBankingReadyAsync));
            if (CanAccessDrawio) moduleTasks.Add(TryLoadAuthorizedModuleAsync(LoadDrawioCatalogAsync));
            if (CanManagePermissions) moduleTasks.Add(TryLoadAuthorizedModuleAsync(RefreshPermissionsAsync));
            await Task.WhenAll(moduleTasks);
            // Change sync connects only after every module attempt has finished.
            await EnsureChangeSyncConnectedAsync(_shutdown.Token);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (AuthenticationRequiredException)
        {
            // An authentication error from any module loader passes through the wrapper, is
            // rethrown by WhenAll, and lands here.
            RequireInteractiveAuthentication();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
        }
    }

    private static async Task TryLoadAuthorizedModuleAsync(Func<Task> loadModule)
    {
        try
        {
            await loadModule();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
        }
    }

    public async Task EnsureBankingReadyAsync()
    {
        // This fast check skips the gate when the matrix is already usable or banking is not
        // permitted.
        if (!CanAccessBanking || IsMatrixInteractionReady)
        {
            return;
        }

        await _matrixLoadGate.WaitAsync(_shutdown.Token);
        try
        {
            // The check is repeated inside the gate so concurrent callers that waited do not load
            // the matrix a second time.
            if (!IsMatrixInteractionReady) await LoadMatrixCoreAsync();
        }
        finally
        {
            _matrixLoadGate.Release();
        }
    }

    private void RequireInteractiveAuthentication()
    {
        // With IsAuthenticationRequired set, BeginAuthorizedModuleLoadingInBackground returns
        // early until the user signs in again.
        SetProtectedStorageVerified(false);
        IsAuthenticationRequired = true;
        AuthenticationStatus = L("AuthPrompt");
    }

    /// <summary>
    /// Unlike EnsureBankingReadyAsync, this always reloads, but it shares the same gate, so the two
    /// never load at the same time.
    /// </summary>
    private async Task LoadMatrixAsync()
    {
        await _matrixLoadGate.WaitAsync(_shutdown.Token);
        try
        {
            await LoadMatrixCoreAsync();
        }
        finally
        {
            _matrixLoadGate.Release();
        }
    }
}
