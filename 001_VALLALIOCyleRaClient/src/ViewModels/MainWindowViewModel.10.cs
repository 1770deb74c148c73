/*
 * Exposes draw.io diagram work to the main window by forwarding realtime-session, presence,
 * history and analysis calls to the API client under the view model's shutdown token. Catalog
 * changes (rename, duplicate, archive, restore, save) call the server and then reconcile the
 * cached summaries in _allDrawioDiagrams with the visible DrawioDiagrams rows through
 * UpsertDrawioRow. The file also keeps an inbox snapshot in _drawioInbox. Refresh, claim and
 * update of that snapshot each run while holding _drawioInboxGate and drop a result when the
 * account or access changed during the await. Each refresh or update then calls
 * NotifyDrawioInboxChanged, which re-raises scope counts, unread badges and the notification
 * collection.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Principal;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Startup;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Update;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// These pass-through calls add _shutdown.Token, so pending requests observe the view model's
    /// shutdown.
    /// </summary>
    public Task<DrawioDiagramDto> GetDrawioDiagramAsync(Guid diagramId) => _apiClient.GetDrawioDiagramAsync(diagramId, _shutdown.Token);
    public Task<DrawioCorporateCatalogResponse> GetDrawioCorporateCatalogAsync(Guid diagramId) => _apiClient.GetDrawioCorporateCatalogAsync(diagramId, _shutdown.Token);
    /// <summary>
    /// The caller supplies both ids. They go into the request body, while diagramId is passed
    /// separately.
    /// </summary>
    public Task<DrawioRealtimeSessionResponse> OpenDrawioRealtimeSessionAsync(Guid diagramId, Guid sessionId, Guid operationId)
        => _apiClient.OpenDrawioRealtimeSessionAsync(diagramId, new OpenDrawioRealtimeSessionRequest(operationId, sessionId), _shutdown.Token);
    /// <summary>
    /// Heartbeat and close send the lease revision the caller last saw, together with the caller's
    /// operation id.
    /// </summary>
    public Task<DrawioRealtimeSessionResponse> HeartbeatDrawioRealtimeSessionAsync(
        Guid diagramId, Guid sessionId, long expectedLeaseRevision, Guid operationId)
        => _apiClient.HeartbeatDrawioRealtimeSessionAsync(
            diagramId, sessionId, new HeartbeatDrawioRealtimeSessionRequest(operationId, expectedLeaseRevision), _shutdown.Token);
    public Task<DrawioRealtimeSessionResponse> CloseDrawioRealtimeSessionAsync(
        Guid diagramId, Guid sessionId, long expectedLeaseRevision, Guid operationId)
        => _apiClient.CloseDrawioRealtimeSessionAsync(
            diagramId, sessionId, new CloseDrawioRealtimeSessionRequest(operationId, expectedLeaseRevision), _shutdown.Token);
    public Task<DrawioPresenceResponse> GetDrawioRealtimePresenceAsync(Guid diagramId)
        => _apiClient.GetDrawioRealtimePresenceAsync(diagramId, _shutdown.Token);
    public Task<DrawioOperationResponse> SubmitDrawioOperationAsync(Guid diagramId, SubmitDrawioOperationRequest request)
        => _apiClient.SubmitDrawioOperationAsync(diagramId, request, _shutdown.Token);
    /// <summary>
    /// The constant 200 is passed after afterRevision on every call, and callers cannot change it.
    /// </summary>
    public Task<DrawioOperationCatchUpResponse> CatchUpDrawioOperationsAsync(
        Guid diagramId, Guid sessionId, long expectedLeaseRevision, long afterRevision)
        => _apiClient.CatchUpDrawioOperationsAsync(
            diagramId, sessionId, expectedLeaseRevision, afterRevision, 200, _shutdown.Token);
    /// <summary>
    /// The text comes from the localization lookup L, with the key and format arguments.
    /// </summary>
    public void SetDrawioOperationStatus(string key, params object[] arguments) => DrawioRealtimeStatus = L(key, arguments);
    public void SetDrawioRealtimeState(DrawioRealtimeConnectionState state)
    {
        // Any state not listed, Disconnected included, falls through the discard to the
        // disconnected text.
        DrawioRealtimeStatus = L(state switch
        {
            DrawioRealtimeConnectionState.Connecting => "DrawioRealtimeConnecting",
            DrawioRealtimeConnectionState.Connected => "DrawioRealtimeConnected",
            DrawioRealtimeConnectionState.Reconnecting => "DrawioRealtimeReconnecting",
            _ => "DrawioRealtimeDisconnected"
        });
        // Leaving Connected, including Reconnecting, clears the participant list so the previous
        // presence is not shown.
        if (state != DrawioRealtimeConnectionState.Connected)
        {
            ClearDrawioPresence();
        }
    }
    public void ApplyDrawioPresence(DrawioPresenceResponse response, Guid expectedDiagramId)
    {
        // The response is run through the policy with the expected diagram id before any row is
        // built from it.
        var participants = DrawioRealtimeClientPolicy.NormalizePresence(response, expectedDiagramId);
        // The list is rebuilt whole rather than merged, and DrawioParticipantSummary is raised
        // once afterwards.
        DrawioPresenceParticipants.Clear();
        foreach (var participant in participants)
        {
            // Any role other than Editor or Owner is shown with the viewer label.
            var roleKey = participant.Role switch
            {
                DrawioDiagramRole.Editor => "DrawioRoleEditor",
                DrawioDiagramRole.Owner => "DrawioRoleOwner",
                _ => "DrawioRoleViewer"
            };
            DrawioPresenceParticipants.Add(new DrawioParticipantRowViewModel(
                participant.ParticipantId, participant.DisplayName, L(roleKey), participant.LastSeenAtUtc));
        }
        OnPropertyChanged(nameof(DrawioParticipantSummary));
    }
    public void ClearDrawioPresence()
    {
        DrawioPresenceParticipants.Clear();
        OnPropertyChanged(nameof(DrawioParticipantSummary));
    }
    public async Task<bool> RevalidateDrawioEditAccessAsync()
    {
        // Passes preserveOnTransientFailure: false and then reports CanEditDrawioModule as it
        // stands after the refresh.
        await RefreshDrawioAccessAsync(preserveOnTransientFailure: false);
        return CanEditDrawioModule;
    }
    public DrawioSharingViewModel CreateDrawioSharingViewModel(Guid diagramId, string diagramName) =>
        new(_apiClient, diagramId, diagramName, _shutdown.Token);
    public async Task<IReadOnlyList<DrawioDiagramHistoryVersionDto>> GetDrawioHistoryAsync(Guid diagramId)
    {
        var result = new List<DrawioDiagramHistoryVersionDto>();
        // The offset advances by the number of versions actually returned. For 250 versions, the
        // requests use offsets 0, 100 and 200, and the loop stops when the third page reports no
        // more.
        var offset = 0;
        while (true)
        {
            var page = await _apiClient.GetDrawioHistoryAsync(diagramId, offset, 100, _shutdown.Token);
            result.AddRange(page.Versions);
            offset += page.Versions.Count;
            // The empty-page check ends the loop even if the server keeps reporting HasMore, so a
            // page with no rows cannot repeat forever.
            if (!page.HasMore || page.Versions.Count == 0) break;
        }
        return result;
    }
    public async Task<DrawioAnalysisResponse> AnalyzeDrawioDiagramAsync(
        Guid diagramId, long version, string analysisType, CancellationToken cancellationToken)
    {
        // Either shutdown or the caller's token cancels the request, and the linked source is
        // disposed after the await finishes.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token, cancellationToken);
        return await _apiClient.AnalyzeDrawioDiagramAsync(
            diagramId, new AnalyzeDrawioDiagramRequest(version, analysisType), linked.Token);
    }
    public async Task<DrawioDiagramDto> RenameSelectedDrawioDiagramAsync(string name)
    {
        // The selection check throws before IsDrawioCatalogLoading is set, so the flag cannot be
        // left on by this error.
        var selected = SelectedDrawioDiagram ?? throw new InvalidOperationException("A draw.io diagram must be selected.");
        IsDrawioCatalogLoading = true;
        try
        {
            // A fresh Guid and the selected row's CurrentVersion are sent with the new name.
            var diagram = await _apiClient.RenameDrawioDiagramAsync(selected.Id,
                new RenameDrawioDiagramRequest(Guid.NewGuid(), selected.CurrentVersion, name),
                _shutdown.Token);
            UpsertDrawioRow(diagram, select: true);
            DrawioCatalogStatus = L("DrawioRenamed", diagram.Name);
            return diagram;
        }
        finally { IsDrawioCatalogLoading = false; }
    }
    public async Task<DrawioDiagramDto> DuplicateSelectedDrawioDiagramAsync(string name)
    {
        var selected = SelectedDrawioDiagram ?? throw new InvalidOperationException("A draw.io diagram must be selected.");
        IsDrawioCatalogLoading = true;
        try
        {
            // The XML to copy is fetched from the server rather than taken from the local row. It
            // is then created as a new diagram of kind Duplicate.
            var current = await _apiClient.GetDrawioDiagramAsync(selected.Id, _shutdown.Token);
            var diagram = await _apiClient.CreateDrawioDiagramAsync(new CreateDrawioDiagramRequest(
                Guid.NewGuid(), name, current.Xml, DrawioCreationKind.Duplicate), _shutdown.Token);
            // While the shared section is shown, DrawioScopeIndex switches to 1, the second entry
            // of DrawioScopes, before the new row is upserted.
            if (ShowSharedDrawio) DrawioScopeIndex = 1;
            UpsertDrawioRow(diagram, select: true);
            DrawioCatalogStatus = L("DrawioDuplicated", diagram.Name);
            return diagram;
        }
        finally { IsDrawioCatalogLoading = false; }
    }
    public Task<DrawioDiagramDto> ArchiveSelectedDrawioDiagramAsync() =>
        ChangeSelectedDrawioArchiveStateAsync(archived: true);
    public Task<DrawioDiagramDto> RestoreSelectedDrawioDiagramAsync() =>
        ChangeSelectedDrawioArchiveStateAsync(archived: false);
    public async Task<DrawioDiagramDto> SaveDrawioDiagramAsync(Guid diagramId, long expectedVersion, string xml)
    {
        var diagram = await _apiClient.SaveDrawioDiagramAsync(
            diagramId, new SaveDrawioDiagramRequest(Guid.NewGuid(), expectedVersion, xml), _shutdown.Token);
        // The row is selected only if it is already selected, so a save never moves the selection.
        // UpsertDrawioRow still moves the row to the top.
        UpsertDrawioRow(diagram, select: SelectedDrawioDiagram?.Id == diagram.Id);
        DrawioCatalogStatus = L("DrawioSaved", diagram.CurrentVersion);
        return diagram;
    }
    public void SetDrawioCatalogStatus(string key, params object[] arguments) => DrawioCatalogStatus = L(key, arguments);
    /// <summary>
    /// Resets the cache, visible rows, selection, status, loading flag and presence together.
    /// </summary>
    public void ClearDrawioCatalog()
    {
        _allDrawioDiagrams.Clear();
        DrawioDiagrams.Clear();
        SelectedDrawioDiagram = null;
        DrawioCatalogStatus = string.Empty;
        IsDrawioCatalogLoading = false;
        ClearDrawioPresence();
    }

    private async Task<DrawioDiagramDto> ChangeSelectedDrawioArchiveStateAsync(bool archived)
    {
        var selected = SelectedDrawioDiagram ?? throw new InvalidOperationException("A draw.io diagram must be selected.");
        IsDrawioCatalogLoading = true;
        try
        {
            var request = new ChangeDrawioArchiveStateRequest(Guid.NewGuid(), selected.CurrentVersion);
            var diagram = archived
                ? await _apiClient.ArchiveDrawioDiagramAsync(selected.Id, request, _shutdown.Token)
                : await _apiClient.RestoreDrawioDiagramAsync(selected.Id, request, _shutdown.Token);
            // When archived items are hidden, an archived row is removed from both lists. The
            // selection then moves to the first remaining row, or null if none remain.
            if (archived && !ShowArchivedDrawio)
            {
                _allDrawioDiagrams.RemoveAll(item => item.Id == selected.Id);
                DrawioDiagrams.Remove(selected);
                SelectedDrawioDiagram = DrawioDiagrams.FirstOrDefault();
            }
            else
            {
                // Restoring, or archiving while archived rows are shown, updates the row in place
                // and selects it.
                UpsertDrawioRow(diagram, select: true);
            }
            DrawioCatalogStatus = L(archived ? "DrawioArchived" : "DrawioRestored", diagram.Name);
            return diagram;
        }
        finally { IsDrawioCatalogLoading = false; }
    }

    private void UpsertDrawioRow(DrawioDiagramDto diagram, bool select)
    {
        // An owned diagram takes CurrentUserName. Otherwise the cached OwnerDisplayName is kept,
        // which is null for a diagram not yet in the cache.
        var ownerName = diagram.AccessRole == DrawioDiagramRole.Owner
            ? CurrentUserName
            : _allDrawioDiagrams.FirstOrDefault(item => item.Id == diagram.Id)?.OwnerDisplayName;
        var summary = ToSummary(diagram) with { OwnerDisplayName = ownerName };
        // A new summary goes to the front of the cache, and an existing one is replaced at its
        // position.
        var index = _allDrawioDiagrams.FindIndex(item => item.Id == diagram.Id);
        if (index < 0) _allDrawioDiagrams.Insert(0, summary);
        else _allDrawioDiagrams[index] = summary;

        var row = DrawioDiagrams.FirstOrDefault(item => item.Id == diagram.Id);
        // The cache is updated first even when the role is not visible in the current section, so
        // switching sections later still shows the diagram.
        if (!DrawioClientPolicy.IsVisibleIn(diagram.AccessRole, DrawioSection))
        {
            if (row is not null)
                DrawioDiagrams.Remove(row);
            return;
        }
        if (row is null)
        {
            row = new DrawioDiagramRowViewModel(summary);
            DrawioDiagrams.Insert(0, row);
        }
        else
        {
            // An existing row is refreshed in place and moved to index 0. New rows are inserted at
            // index 0, so the latest change is always first.
            row.Apply(diagram);
            var currentIndex = DrawioDiagrams.IndexOf(row);
            if (currentIndex > 0)
                DrawioDiagrams.Move(currentIndex, 0);
        }
        // When not selecting but the updated row is already selected, its data changed in place,
        // so the four capability properties are raised by hand.
        if (select) SelectedDrawioDiagram = row;
        else if (SelectedDrawioDiagram == row)
        {
            OnPropertyChanged(nameof(CanArchiveSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanEditSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanRestoreSelectedDrawioDiagram));
            OnPropertyChanged(nameof(CanManageSelectedDrawioSharing));
        }
    }

    private void ApplyDrawioCatalogFilter(Guid? selectedId = null)
    {
        // Without an explicit id, the current selection's id is kept. If that diagram is filtered
        // out, the first visible row is selected, or null if the list is empty.
        selectedId ??= SelectedDrawioDiagram?.Id;
        DrawioDiagrams.Clear();
        var section = DrawioSection;
        // Rows are rebuilt from the cache, filtered by each summary's access role against the
        // section read once before the loop.
        foreach (var diagram in _allDrawioDiagrams
            .Where(item => DrawioClientPolicy.IsVisibleIn(item.AccessRole, section)))
            DrawioDiagrams.Add(new DrawioDiagramRowViewModel(diagram));
        var selected = selectedId is null
            ? DrawioDiagrams.FirstOrDefault()
            : DrawioDiagrams.FirstOrDefault(item => item.Id == selectedId.Value) ?? DrawioDiagrams.FirstOrDefault();
        SelectedDrawioDiagram = selected;
        // An empty result shows the section's empty text, and otherwise the loaded count.
        DrawioCatalogStatus = DrawioDiagrams.Count == 0
            ? L(DrawioEmptyKey)
            : L("DrawioCatalogLoaded", DrawioDiagrams.Count);
    }

    /// <summary>
    /// The last field is null here. UpsertDrawioRow then sets OwnerDisplayName through a with
    /// expression.
    /// </summary>
    private static DrawioDiagramSummaryDto ToSummary(DrawioDiagramDto source) => new(
        source.Id, source.Name, source.CreatedByObjectId, source.CreatedByDisplayName,
        source.UpdatedByObjectId, source.UpdatedByDisplayName, source.CreatedAtUtc,
        source.UpdatedAtUtc, source.CurrentVersion, source.Archived, source.AccessRole, null);
    /// <summary>
    /// Created once on first access. Only the shared-with-me scope counts unread items, and the
    /// other two always report 0.
    /// </summary>
    public IReadOnlyList<DrawioScopeOption> DrawioScopes => _drawioScopes ??= new[] { new DrawioScopeOption("DrawioAll", "All draw.io diagrams", _localization, () => 0), new DrawioScopeOption("DrawioMine", "My draw.io diagrams", _localization, () => 0), new DrawioScopeOption("DrawioSharedWithMe", "Draw.io diagrams shared with me", _localization, () => DrawioUnreadCount) };
    /// <summary>
    /// Counts distinct diagrams with unseen items, not items. Three unseen items across two
    /// diagrams give 2.
    /// </summary>
    public int DrawioUnreadCount => _drawioInbox.Where(item => !item.IsSeen).Select(item => item.DiagramId).Distinct().Count();
    public bool HasUnreadDrawio => DrawioUnreadCount > 0;
    /// <summary>
    /// The badge is capped: 99 shows "99" and 150 shows "99+".
    /// </summary>
    public string DrawioUnreadBadge => DrawioUnreadCount <= 99 ? DrawioUnreadCount.ToString() : "99+";

    public async Task<IReadOnlyList<DrawioInboxItemDto>> RefreshDrawioInboxAsync()
    {
        // The gate serializes this refresh with claims and updates, so only one of them replaces
        // _drawioInbox at a time.
        await _drawioInboxGate.WaitAsync(_shutdown.Token);
        try
        {
            // Without draw.io access, or while authentication is required, the snapshot is emptied
            // without a request.
            if (!CanAccessDrawio || IsAuthenticationRequired) _drawioInbox = Array.Empty<DrawioInboxItemDto>();
            else
            {
                // The account is captured before the await. If the account or access changed while
                // waiting, the response is discarded instead of stored.
                var account = _currentObjectId;
                var response = await _apiClient.GetDrawioInboxAsync(_shutdown.Token);
                _drawioInbox = account == _currentObjectId && CanAccessDrawio && !IsAuthenticationRequired
                    ? response.Items : Array.Empty<DrawioInboxItemDto>();
            }
            NotifyDrawioInboxChanged();
            // Returns a copy, so callers cannot alter the snapshot.
            return _drawioInbox.ToArray();
        }
        finally { _drawioInboxGate.Release(); }
    }

    public async Task<IReadOnlyList<DrawioInboxItemDto>> ClaimDrawioToastsAsync()
    {
        await _drawioInboxGate.WaitAsync(_shutdown.Token);
        try
        {
            var account = _currentObjectId;
            // Only items that are neither seen nor notified are claimed. The ids go out in chunks
            // of 1000, and only the ids the server returns count as claimed.
            var pending = _drawioInbox.Where(item => !item.IsSeen && !item.IsNotified).ToArray();
            var claimed = new HashSet<Guid>();
            foreach (var chunk in pending.Select(item => item.Id).Chunk(1000))
            {
                var response = await _apiClient.UpdateDrawioInboxAsync("claim", chunk, _shutdown.Token);
                claimed.UnionWith(response.Ids);
            }
            // If the account or access changed during the requests, nothing is returned and the
            // snapshot is left as is. Claims already sent are not undone.
            if (account != _currentObjectId || !CanAccessDrawio || IsAuthenticationRequired)
                return Array.Empty<DrawioInboxItemDto>();
            // Claimed items are marked notified so a later call does not claim them again.
            _drawioInbox = _drawioInbox.Select(item => claimed.Contains(item.Id) ? item with { IsNotified = true } : item).ToArray();
            return pending.Where(item => claimed.Contains(item.Id)).ToArray();
        }
        finally { _drawioInboxGate.Release(); }
    }

    public async Task MarkDrawioInboxSeenAsync(IEnumerable<Guid> ids)
    {
        await UpdateDrawioInboxAsync("seen", ids);
    }

    /// <summary>
    /// Takes the unseen grant ids for one diagram at the moment it opens, so only those are later
    /// marked seen.
    /// </summary>
    public Guid[] CaptureDrawioGrantIds(Guid diagramId) =>
        _drawioInbox.Where(item => item.DiagramId == diagramId && !item.IsSeen)
            .Select(item => item.Id).ToArray();
    public async Task MarkOpenedDrawioSeenAsync(Guid[] snapshot)
    {
        // HTTP failures and cancellations not caused by shutdown are swallowed. Cancellation
        // during shutdown propagates.
        try { await MarkDrawioInboxSeenAsync(snapshot); }
        catch (HttpRequestException) { }
        catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested) { }
    }

    private async Task UpdateDrawioInboxAsync(string action, IEnumerable<Guid> ids)
    {
        // Ids are de-duplicated. An empty set returns before the gate is taken and sends no
        // request.
        var selected = ids.Distinct().ToArray();
        if (selected.Length == 0) return;
        await _drawioInboxGate.WaitAsync(_shutdown.Token);
        try
        {
            var changed = new HashSet<Guid>();
            foreach (var chunk in selected.Chunk(1000))
            {
                var result = await _apiClient.UpdateDrawioInboxAsync(action, chunk, _shutdown.Token);
                changed.UnionWith(result.Ids);
            }
            // Only ids the server reports as changed are updated. "seen" sets IsSeen and
            // IsNotified, and any other action sets IsDismissed and IsNotified.
            _drawioInbox = _drawioInbox.Select(item => changed.Contains(item.Id)
                ? action == "seen" ? item with { IsSeen = true, IsNotified = true }
                    : item with { IsDismissed = true, IsNotified = true } : item).ToArray();
            NotifyDrawioInboxChanged();
        }
        finally { _drawioInboxGate.Release(); }
    }

    public async Task ClearAllNotificationsAsync()
    {
        try
        {
            // Dismisses every item not yet dismissed. ClearNotifications runs only if that
            // succeeds, and failures set the load-failed status.
            await UpdateDrawioInboxAsync("dismiss", _drawioInbox.Where(item => !item.IsDismissed).Select(item => item.Id));
            ClearNotifications();
        }
        catch (HttpRequestException)
        {
            NotificationsStatus = L("NotificationsLoadFailed");
        }
        catch (OperationCanceledException) when (!_shutdown.IsCancellationRequested)
        {
            NotificationsStatus = L("NotificationsLoadFailed");
        }
    }
    private void NotifyDrawioInboxChanged()
    {
        // Each scope is notified so the shared-with-me count refreshes, followed by the unread
        // properties and the notification collection.
        foreach (var scope in DrawioScopes) scope.NotifyChanged();
        OnPropertyChanged(nameof(DrawioUnreadCount));
        OnPropertyChanged(nameof(DrawioUnreadBadge));
        OnPropertyChanged(nameof(HasUnreadDrawio));
        RefreshNotificationCollection();
    }
}
