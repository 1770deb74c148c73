/*
 * Holds the sharing state of one diagram: its current shares, the principals that may receive a
 * share or ownership, and the user's selections, all as bindable properties. LoadAsync fetches
 * shares and eligible principals together. Each of the four mutations goes through MutateAsync,
 * which sends the current AccessRevision and then rebuilds every list in Apply from the share list
 * the server returns. IsBusy is set around each call and feeds the Can* flags, so commands report
 * as unavailable while a request runs. Apply builds the candidate lists from _eligible, so they
 * stay empty until a LoadAsync has completed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed class DrawioSharingViewModel : ObservableObject
{
    private readonly CyleRaApiClient apiClient;
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// Eligible principals from the last LoadAsync; Apply filters this list into the two candidate
    /// collections, and mutations alone never refresh it.
    /// </summary>
    private IReadOnlyList<DrawioEligiblePrincipalDto> _eligible = [];
    private DrawioShareRowViewModel? _selectedShare;
    private DrawioEligiblePrincipalDto? _selectedGrantPrincipal;
    private DrawioEligiblePrincipalDto? _selectedOwnershipPrincipal;
    private DrawioRoleOption _selectedGrantRole = new(DrawioDiagramRole.Viewer);
    /// <summary>
    /// Both role selections start at Viewer; selecting a non-owner share later overwrites the
    /// update role to match that row.
    /// </summary>
    private DrawioRoleOption _selectedUpdateRole = new(DrawioDiagramRole.Viewer);
    private bool _isBusy;
    private bool _managedByAdministrator;
    /// <summary>
    /// Revision of the access list as last returned by the server; every mutation request carries
    /// it, and Apply replaces it with the response's value.
    /// </summary>
    private long _accessRevision;
    private string _status = string.Empty;

    public DrawioSharingViewModel(
        CyleRaApiClient apiClient, Guid diagramId, string diagramName,
        CancellationToken cancellationToken)
    {
        this.apiClient = apiClient;
        this.cancellationToken = cancellationToken;
        DiagramId = diagramId;
        DiagramName = diagramName;
        Shares = new ObservableCollection<DrawioShareRowViewModel>();
        GrantCandidates = new ObservableCollection<DrawioEligiblePrincipalDto>();
        OwnershipCandidates = new ObservableCollection<DrawioEligiblePrincipalDto>();
        GrantRoles = [new DrawioRoleOption(DrawioDiagramRole.Viewer), new DrawioRoleOption(DrawioDiagramRole.Editor)];
    }

    public Guid DiagramId { get; }
    public string DiagramName { get; }
    public ObservableCollection<DrawioShareRowViewModel> Shares { get; }
    public ObservableCollection<DrawioEligiblePrincipalDto> GrantCandidates { get; }
    public ObservableCollection<DrawioEligiblePrincipalDto> OwnershipCandidates { get; }
    public IReadOnlyList<DrawioRoleOption> GrantRoles { get; }

    public DrawioShareRowViewModel? SelectedShare
    {
        get => _selectedShare;
        set
        {
            // Reacts only to a real change, so reselecting the same row does not reset
            // SelectedUpdateRole.
            if (!SetField(ref _selectedShare, value)) return;
            // Owner rows keep the previous update role because they can be neither updated nor
            // revoked; any other row must hold Viewer or Editor, since Single throws for a role
            // missing from GrantRoles.
            if (value is not null && value.Role != DrawioDiagramRole.Owner)
                SelectedUpdateRole = GrantRoles.Single(option => option.Role == value.Role);
            OnPropertyChanged(nameof(CanUpdate));
            OnPropertyChanged(nameof(CanRevoke));
        }
    }

    public DrawioEligiblePrincipalDto? SelectedGrantPrincipal
    {
        get => _selectedGrantPrincipal;
        set { if (SetField(ref _selectedGrantPrincipal, value)) OnPropertyChanged(nameof(CanGrant)); }
    }

    public DrawioEligiblePrincipalDto? SelectedOwnershipPrincipal
    {
        get => _selectedOwnershipPrincipal;
        set { if (SetField(ref _selectedOwnershipPrincipal, value)) OnPropertyChanged(nameof(CanTransfer)); }
    }

    public DrawioRoleOption SelectedGrantRole { get => _selectedGrantRole; set => SetField(ref _selectedGrantRole, value); }
    public DrawioRoleOption SelectedUpdateRole
    {
        get => _selectedUpdateRole;
        set { if (SetField(ref _selectedUpdateRole, value)) OnPropertyChanged(nameof(CanUpdate)); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanGrant));
            OnPropertyChanged(nameof(CanUpdate));
            OnPropertyChanged(nameof(CanRevoke));
            OnPropertyChanged(nameof(CanTransfer));
        }
    }

    public bool ManagedByAdministrator { get => _managedByAdministrator; private set => SetField(ref _managedByAdministrator, value); }
    public long AccessRevision { get => _accessRevision; private set => SetField(ref _accessRevision, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public bool CanGrant => !IsBusy && SelectedGrantPrincipal is not null;
    /// <summary>
    /// True only when the chosen role differs from the row's role. Picking an Editor row sets
    /// SelectedUpdateRole to Editor, so CanUpdate stays false until the user switches to Viewer.
    /// </summary>
    public bool CanUpdate => !IsBusy && SelectedShare is { Role: not DrawioDiagramRole.Owner } share && share.Role != SelectedUpdateRole.Role;
    public bool CanRevoke => !IsBusy && SelectedShare is { Role: not DrawioDiagramRole.Owner };
    public bool CanTransfer => !IsBusy && SelectedOwnershipPrincipal is not null;

    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = L("DrawioSharingLoading");
        try
        {
            // Both requests start before either is awaited, so they run concurrently; if either
            // fails, WhenAll rethrows and nothing is applied.
            var sharingTask = apiClient.GetDrawioSharesAsync(DiagramId, cancellationToken);
            var eligibleTask = apiClient.GetDrawioEligiblePrincipalsAsync(DiagramId, cancellationToken);
            await Task.WhenAll(sharingTask, eligibleTask);
            // _eligible has to be set before Apply, which derives the candidate lists from it.
            _eligible = eligibleTask.Result.Items;
            ManagedByAdministrator = eligibleTask.Result.ManagedByAdministrator;
            Apply(sharingTask.Result);
            Status = L("DrawioSharingLoaded", Shares.Count, AccessRevision);
        }
        finally { IsBusy = false; }
    }

    public Task GrantAsync() => MutateAsync(async () =>
    {
        // Throws instead of sending when nothing is selected; CanGrant reports the same condition.
        var principal = SelectedGrantPrincipal ?? throw new InvalidOperationException("A grant principal must be selected.");
        // Each call creates a new Guid, so repeating the command builds a distinct request, which
        // also carries the AccessRevision the client last saw.
        var request = new GrantDrawioShareRequest(
            Guid.NewGuid(), AccessRevision, principal.PrincipalId, SelectedGrantRole.Role);
        return await SendReplaySafeAsync(() => apiClient.GrantDrawioShareAsync(DiagramId, request, cancellationToken));
    }, "DrawioShareGranted");

    public Task UpdateAsync() => MutateAsync(async () =>
    {
        var share = SelectedShare ?? throw new InvalidOperationException("A share must be selected.");
        var request = new UpdateDrawioShareRequest(Guid.NewGuid(), AccessRevision, SelectedUpdateRole.Role);
        return await SendReplaySafeAsync(() => apiClient.UpdateDrawioShareAsync(DiagramId, share.PrincipalId, request, cancellationToken));
    }, "DrawioShareUpdated");

    public Task RevokeAsync() => MutateAsync(async () =>
    {
        var share = SelectedShare ?? throw new InvalidOperationException("A share must be selected.");
        var request = new RevokeDrawioShareRequest(Guid.NewGuid(), AccessRevision);
        return await SendReplaySafeAsync(() => apiClient.RevokeDrawioShareAsync(DiagramId, share.PrincipalId, request, cancellationToken));
    }, "DrawioShareRevoked");

    public Task TransferAsync() => MutateAsync(async () =>
    {
        var principal = SelectedOwnershipPrincipal ?? throw new InvalidOperationException("A new owner must be selected.");
        var request = new TransferDrawioOwnershipRequest(Guid.NewGuid(), AccessRevision, principal.PrincipalId);
        return await SendReplaySafeAsync(() => apiClient.TransferDrawioOwnershipAsync(DiagramId, request, cancellationToken));
    }, "DrawioOwnershipTransferred");

    /// <summary>
    /// Reloads the full state, then replaces LoadAsync's status with a message that names the new
    /// revision.
    /// </summary>
    public async Task ReloadAfterConflictAsync()
    {
        await LoadAsync();
        Status = L("DrawioSharingConflictReloaded", AccessRevision);
    }

    public void NotifyLanguageChanged()
    {
        foreach (var row in Shares) row.NotifyLanguageChanged();
        foreach (var option in GrantRoles) option.NotifyLanguageChanged();
    }

    /// <summary>
    /// Common path for the four mutations: it runs the request, rebuilds state from the returned
    /// share list and picks a status. A response flagged IsReplay gets the replay message instead
    /// of statusKey. Exceptions reach the caller after IsBusy is cleared.
    /// </summary>
    private async Task MutateAsync(Func<Task<DrawioShareListResponse>> mutation, string statusKey)
    {
        IsBusy = true;
        try
        {
            var response = await mutation();
            Apply(response);
            Status = L(response.IsReplay ? "DrawioSharingReplay" : statusKey, AccessRevision);
        }
        finally { IsBusy = false; }
    }

    private static async Task<DrawioShareListResponse> SendReplaySafeAsync(
        Func<Task<DrawioShareListResponse>> send)
    {
        return await send();
    }

    private void Apply(DrawioShareListResponse response)
    {
        // The selected ids are captured before the collections are cleared, because the refill
        // creates new row objects and the old selections would no longer match any item.
        var selectedShareId = SelectedShare?.PrincipalId;
        var selectedGrantId = SelectedGrantPrincipal?.PrincipalId;
        var selectedOwnerId = SelectedOwnershipPrincipal?.PrincipalId;
        AccessRevision = response.AccessRevision;
        Shares.Clear();
        foreach (var item in response.Items) Shares.Add(new DrawioShareRowViewModel(item));
        var principals = response.Items.Select(item => item.PrincipalId).ToHashSet();
        // Single requires exactly one Owner item in the response and throws otherwise; Shares has
        // already been refilled by that point.
        var ownerId = response.Items.Single(item => item.Role == DrawioDiagramRole.Owner).PrincipalId;
        GrantCandidates.Clear();
        OwnershipCandidates.Clear();
        foreach (var principal in _eligible)
        {
            // A principal is a grant candidate only if it has no share yet. It is an ownership
            // candidate whenever it is not the current owner, so existing viewers and editors can
            // still receive ownership.
            if (!principals.Contains(principal.PrincipalId)) GrantCandidates.Add(principal);
            if (principal.PrincipalId != ownerId) OwnershipCandidates.Add(principal);
        }
        // Restores each selection by id and falls back to the first item. For example, if the
        // selected principal was just revoked, the first remaining share becomes selected; an
        // empty list yields null.
        SelectedShare = (selectedShareId is null ? Shares.FirstOrDefault()
            : Shares.FirstOrDefault(item => item.PrincipalId == selectedShareId)) ?? Shares.FirstOrDefault();
        SelectedGrantPrincipal = (selectedGrantId is null ? GrantCandidates.FirstOrDefault()
            : GrantCandidates.FirstOrDefault(item => item.PrincipalId == selectedGrantId)) ?? GrantCandidates.FirstOrDefault();
        SelectedOwnershipPrincipal = (selectedOwnerId is null ? OwnershipCandidates.FirstOrDefault()
            : OwnershipCandidates.FirstOrDefault(item => item.PrincipalId == selectedOwnerId)) ?? OwnershipCandidates.FirstOrDefault();
    }

    private static string L(string key, params object[] arguments) => App.LocalizationService.Localization.Get(key, arguments);
}
