using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Mac.ViewModels;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed record MacFunctionResult(bool Success, string? Message);

/// <summary>
/// The admin jobs of the window: the server-held admin lock, and Save, which applies the last
/// previewed metadata CSV on the server signed in with a user name and password.
/// </summary>
public sealed class MacFunctionService(Uri apiBaseUrl, MainWindowViewModel viewModel)
{
    private const string LockPath = "api/v1/administration/admin-lock";
    private readonly HttpClient _client = new() { BaseAddress = apiBaseUrl };

    /// <summary>Who held the lock when the last LockAsync was refused.</summary>
    public string? LastLockConflictHolder { get; private set; }

    /// <summary>True once a sign-in was accepted by the server.</summary>
    public bool HasCredentials { get; private set; }

    public string? LastUsername { get; private set; }

    /// <summary>Whether this client's holder held the lock at the last answer from the server.</summary>
    public bool IsLockHeld { get; private set; }

    /// <summary>The lock is taken in the name the client last signed in with, else the machine's user name.</summary>
    public string Holder => LastUsername ?? Environment.UserName;

    public async Task<MacFunctionResult> LockAsync()
    {
        LastLockConflictHolder = null;
        var (success, state) = await SendLockAsync(LockPath);
        if (!success && state is not null)
        {
            LastLockConflictHolder = state.Holder;
        }

        return new MacFunctionResult(success, state?.Message);
    }

    public async Task<MacFunctionResult> UnlockAsync()
    {
        var (success, state) = await SendLockAsync(LockPath + "/release");
        return new MacFunctionResult(success, state?.Message);
    }

    /// <summary>Reads the lock from the server; true while this client's holder has it.</summary>
    public async Task<bool> RefreshLockAsync()
    {
        try
        {
            var state = await _client.GetFromJsonAsync<AdminLockResponse>(LockPath);
            IsLockHeld = state is { Held: true } && state.Holder == Holder;
        }
        catch (HttpRequestException)
        {
            // The last known state stays while the server cannot be reached.
        }

        return IsLockHeld;
    }

    public async Task<MacFunctionResult> ImportToFirstAppServerAsync(string username, string password)
    {
        if (viewModel.LastPreviewedImport is not { } import)
        {
            return new MacFunctionResult(false, "Preview a valid metadata CSV first (Import), then Save.");
        }

        var handler = new ServerMessageHandler();
        using var client = new HttpClient(handler) { BaseAddress = _client.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        try
        {
            var result = await new CyleRaApiClient(client).ApplyMetadataImportAsync(import.Csv, Guid.NewGuid(), import.Preview, CancellationToken.None);
            LastUsername = username;
            HasCredentials = true;
            await viewModel.RefreshAfterImportAsync();
            return new MacFunctionResult(true, $"Imported {result.RowCount} rows: {result.ChangedEntityCount} changes saved on the server (cursor {result.Cursor}).");
        }
        catch (HttpRequestException exception)
        {
            return new MacFunctionResult(false, handler.LastError ?? exception.Message);
        }
    }

    private async Task<(bool Success, AdminLockResponse? State)> SendLockAsync(string path)
    {
        try
        {
            using var response = await _client.PostAsJsonAsync(path, new AdminLockRequest(Holder));
            var state = await response.Content.ReadFromJsonAsync<AdminLockResponse>();
            if (state is not null)
            {
                IsLockHeld = state.Held && state.Holder == Holder;
            }

            return (response.IsSuccessStatusCode, state);
        }
        catch (Exception exception) when (exception is HttpRequestException or System.Text.Json.JsonException)
        {
            return (false, new AdminLockResponse(IsLockHeld, null, exception.Message));
        }
    }

    /// <summary>Keeps the text of the last refusal, which EnsureSuccessStatusCode would drop.</summary>
    private sealed class ServerMessageHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public string? LastError { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A problem document gives its detail; any other body is the message itself.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                try
                {
                    LastError = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("detail").GetString() ?? text;
                }
                catch (Exception exception) when (exception is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    LastError = text;
                }
            }

            return response;
        }
    }
}
