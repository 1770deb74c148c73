/*
 * Keeps one SignalR subscription for the open diagram alive across drops. The constructor wires
 * hub messages to events and maps reconnect and close onto State. The public methods run one at a
 * time under a semaphore, record the wanted subscription and call SubscribeCoreAsync, which starts
 * a stopped hub, subscribes and checks the reply. While _subscription is set, a reconnect
 * subscribes again and a close reports WaitingToReconnect; once DisconnectAsync or a matching
 * revocation clears it, both report Offline.
 */
using Microsoft.AspNetCore.SignalR.Client;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

/// <summary>
/// The draw.io realtime channel: a SignalR hub at the API base URL, signed in with the Entra token.
/// It carries presence, operation and access-revocation notices for the one diagram the editor holds open.
/// </summary>
public sealed class DrawioRealtimeClient : IAsyncDisposable
{
    private const string HubPath = "hubs/drawio";
    private readonly HubConnection _connection;
    /// <summary>
    /// Lets ConnectAndSubscribeAsync, UpdateLeaseAndResubscribeAsync and DisconnectAsync run one at
    /// a time; the hub's own callbacks run outside it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Subscription? _subscription;

    public DrawioRealtimeClient(Uri apiBaseUri, EntraAuthenticationService authentication)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(apiBaseUri, HubPath), options =>
                options.AccessTokenProvider = () => authentication.GetAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
        _connection.On<DrawioPresenceChangedNotification>("PresenceChanged",
            notification => RaiseAsync(PresenceChanged, notification));
        _connection.On<DrawioOperationsChangedNotification>("OperationsChanged",
            notification => RaiseAsync(OperationsChanged, notification));
        _connection.On<Guid>("AccessRevoked", OnAccessRevokedAsync);
        _connection.Reconnecting += _ => SetStateAsync(DrawioRealtimeConnectionState.Reconnecting);
        _connection.Reconnected += _ => OnReconnectedAsync();
        // A close while a subscription is wanted reports WaitingToReconnect, because the next
        // subscribe call starts the hub again; with none, the channel is Offline.
        _connection.Closed += _ => SetStateAsync(_subscription is null
            ? DrawioRealtimeConnectionState.Offline
            : DrawioRealtimeConnectionState.WaitingToReconnect);
    }

    public event Func<DrawioRealtimeConnectionState, Task>? StateChanged;
    public event Func<DrawioPresenceChangedNotification, Task>? PresenceChanged;
    public event Func<DrawioOperationsChangedNotification, Task>? OperationsChanged;
    public event Func<Guid, Task>? AccessRevoked;

    public DrawioRealtimeConnectionState State { get; private set; } = DrawioRealtimeConnectionState.Offline;

    public async Task ConnectAndSubscribeAsync(Guid diagramId, Guid sessionId, long leaseRevision)
    {
        await _gate.WaitAsync();
        try
        {
            // Only a switch to another diagram on a connected hub sends Unsubscribe; the same
            // diagram under a new session or lease is simply subscribed again.
            if (_subscription is { } previous && previous.DiagramId != diagramId
                && _connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("Unsubscribe", previous.DiagramId, previous.SessionId);
            }
            // The subscription is stored before subscribing, so after a failed start or Subscribe,
            // a reconnect or lease update retries the same target.
            _subscription = new Subscription(diagramId, sessionId, leaseRevision);
            await SubscribeCoreAsync(_subscription);
        }
        finally { _gate.Release(); }
    }

    /// <summary>After a heartbeat renewed the lease: resubscribe under the new lease, reconnecting first if the hub was lost.</summary>
    public async Task UpdateLeaseAndResubscribeAsync(long leaseRevision)
    {
        await _gate.WaitAsync();
        try
        {
            if (_subscription is not { } current)
                throw new InvalidOperationException("No draw.io realtime subscription is active.");
            // Keeps the diagram and session and replaces only the lease revision.
            _subscription = current with { LeaseRevision = leaseRevision };
            await SubscribeCoreAsync(_subscription);
        }
        finally { _gate.Release(); }
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var current = _subscription;
            _subscription = null;
            if (current is not null && _connection.State == HubConnectionState.Connected)
            {
                // Unsubscribe errors other than cancellation are ignored, so the hub is still
                // stopped and the state still reaches Offline.
                try { await _connection.InvokeAsync("Unsubscribe", current.DiagramId, current.SessionId); }
                catch (Exception exception) when (exception is not OperationCanceledException) { }
            }
            await _connection.StopAsync();
            await SetStateAsync(DrawioRealtimeConnectionState.Offline);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // DisconnectAsync takes the gate, so it must finish before the gate is disposed.
        await DisconnectAsync();
        await _connection.DisposeAsync();
        _gate.Dispose();
    }

    private async Task SubscribeCoreAsync(Subscription subscription)
    {
        // Only a fully Disconnected hub is started; a hub that is Connecting or Reconnecting makes
        // the check below throw instead of waiting.
        if (_connection.State == HubConnectionState.Disconnected)
        {
            await SetStateAsync(DrawioRealtimeConnectionState.Connecting);
            try { await _connection.StartAsync(); }
            catch
            {
                // A failed start sets WaitingToReconnect and the exception goes back to the
                // caller.
                await SetStateAsync(DrawioRealtimeConnectionState.WaitingToReconnect);
                throw;
            }
        }
        if (_connection.State != HubConnectionState.Connected)
            throw new InvalidOperationException("The draw.io realtime hub is not connected.");
        var response = await _connection.InvokeAsync<DrawioRealtimeSubscriptionResponse>("Subscribe",
            subscription.DiagramId, subscription.SessionId, subscription.LeaseRevision);
        // A reply naming another diagram or session is refused, and the state is left as it was.
        if (response.DiagramId != subscription.DiagramId || response.SessionId != subscription.SessionId)
            throw new InvalidOperationException("The draw.io realtime hub subscribed another session.");
        await SetStateAsync(DrawioRealtimeConnectionState.Connected);
    }

    private async Task OnReconnectedAsync()
    {
        // A new hub connection has no groups: subscribe again before reporting the channel as live.
        if (_subscription is not { } subscription)
        {
            await SetStateAsync(DrawioRealtimeConnectionState.Offline);
            return;
        }
        try { await SubscribeCoreAsync(subscription); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed subscribe after a reconnect is not thrown into the hub's event; the state
            // shows that the channel is not live.
            await SetStateAsync(DrawioRealtimeConnectionState.WaitingToReconnect);
        }
    }

    private async Task OnAccessRevokedAsync(Guid diagramId)
    {
        // The subscription is cleared only for the diagram named in the notice, so a later close
        // reports Offline and a reconnect does not subscribe to it again; handlers are told in
        // either case.
        if (_subscription?.DiagramId == diagramId) _subscription = null;
        await RaiseAsync(AccessRevoked, diagramId);
    }

    private async Task SetStateAsync(DrawioRealtimeConnectionState state)
    {
        // StateChanged fires only on a real change; two closes in a row raise one event.
        if (State == state) return;
        State = state;
        await RaiseAsync(StateChanged, state);
    }

    private static async Task RaiseAsync<T>(Func<T, Task>? handlers, T argument)
    {
        if (handlers is null) return;
        // Each handler is awaited in turn; invoking the multicast delegate directly would await
        // only the last handler's task.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
            await handler(argument);
    }

    private sealed record Subscription(Guid DiagramId, Guid SessionId, long LeaseRevision);
}
