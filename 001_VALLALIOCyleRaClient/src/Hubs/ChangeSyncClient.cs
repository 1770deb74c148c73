using Microsoft.AspNetCore.SignalR.Client;
using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Hubs;

/// <summary>
/// The banking change channel: a SignalR hub at the API base URL, signed in with the Entra token.
/// It tells the client that entries, permissions or the schema changed; the client then reads the
/// change feed itself.
/// </summary>
public sealed class ChangeSyncClient : IAsyncDisposable
{
    private const string HubPath = "hubs/changes";
    private readonly HubConnection _connection;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ChangeSyncClient(Uri apiBaseUri, EntraAuthenticationService authentication)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(apiBaseUri, HubPath), options =>
                options.AccessTokenProvider = () => authentication.GetAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
        _connection.On<ChangeNotificationDto>("EntryChanged", notification => RaiseAsync(EntryChanged, notification));
        _connection.On<long>("PermissionsChanged", revision => RaiseAsync(PermissionsChanged, revision));
        _connection.On<long>("SchemaChanged", cursor => RaiseAsync(SchemaChanged, cursor));
        _connection.Reconnecting += _ => RaiseAsync(StateChanged, ChangeSyncState.Reconnecting);
        _connection.Reconnected += async _ =>
        {
            await RaiseAsync(StateChanged, ChangeSyncState.Connected);
            if (Reconnected is { } reconnected) await reconnected();
        };
        _connection.Closed += _ => RaiseAsync(StateChanged, ChangeSyncState.Disconnected);
    }

    public event Func<ChangeNotificationDto, Task>? EntryChanged;
    public event Func<long, Task>? PermissionsChanged;
    public event Func<long, Task>? SchemaChanged;
    public event Func<ChangeSyncState, Task>? StateChanged;
    public event Func<Task>? Reconnected;

    /// <summary>Starts the connection when it is down; a connection that is up or reconnecting is left alone.</summary>
    public async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_connection.State != HubConnectionState.Disconnected) return;
            await _connection.StartAsync(cancellationToken);
            await RaiseAsync(StateChanged, ChangeSyncState.Connected);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Replaces the set of entries whose changes this connection hears about.</summary>
    public Task SubscribeEntriesAsync(Guid[] entryIds, CancellationToken cancellationToken) =>
        _connection.State == HubConnectionState.Connected
            ? _connection.InvokeAsync("SubscribeEntries", entryIds, cancellationToken)
            : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
        _gate.Dispose();
    }

    private static Task RaiseAsync<T>(Func<T, Task>? handler, T value) =>
        handler is null ? Task.CompletedTask : handler(value);
}
