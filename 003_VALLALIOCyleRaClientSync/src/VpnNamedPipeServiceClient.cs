/*
 * Talks to a local service over a named pipe, with one command per connection. Each public method
 * wraps a command name and optional arguments in a Request. SendAsync connects with a two-second
 * timeout, writes the JSON and a newline, and reads one newline-terminated answer of at most 1
 * MiB. It maps connection, transport, parse and refusal failures to VpnServiceClientException
 * codes. Status-returning methods require Status in the answer, CheckConnectionAsync requires
 * Check, and ClearPolicySnapshotAsync ignores the payload.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Client side of the local VPN Service pipe: one JSON request line and one JSON answer line per connection.</summary>
public sealed class VpnNamedPipeServiceClient(string pipeName = VpnNamedPipeServiceClient.DefaultPipeName) : IVpnServiceClient
{
    public const string DefaultPipeName = "VALLALIO.CyleRa.Vpn";
    /// <summary>
    /// Limit of 1,048,576 bytes on the answer line. ReadLineAsync fails with invalid_response once
    /// the collected bytes would exceed it.
    /// </summary>
    internal const int MaximumAnswerBytes = 1024 * 1024;
    private const int ConnectTimeoutMilliseconds = 2000;

    /// <summary>
    /// Null optional fields are left out, so a status request serializes as just its command. The
    /// Web defaults give camelCase names such as "command".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public Task<VpnServiceStatus> GetStatusAsync(CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("status"), cancellationToken);

    public Task<VpnServiceStatus> GetDiagnosticsAsync(CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("diagnostics"), cancellationToken);

    public Task<VpnServiceStatus> StartAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("start", authorization), cancellationToken);

    public Task<VpnServiceStatus> RenewAuthorizationAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("renewAuthorization", authorization), cancellationToken);

    /// <summary>
    /// An answer with Ok true but no Check still counts as invalid_response.
    /// </summary>
    public async Task<VpnConnectionCheckResult> CheckConnectionAsync(CancellationToken cancellationToken) =>
        (await SendAsync(new Request("checkConnection"), cancellationToken)).Check
            ?? throw new VpnServiceClientException("invalid_response");

    public Task<VpnServiceStatus> PrepareOpenVpnAsync(
        VpnStartAuthorization authorization,
        string username,
        string pin,
        CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("prepareOpenVpn", authorization, username, pin), cancellationToken);

    public Task<VpnServiceStatus> ReconcileOpenVpnCredentialsAsync(VpnOpenVpnCredentialPolicy policy, CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("reconcileOpenVpnCredentials", CredentialPolicy: policy), cancellationToken);

    public Task<VpnServiceStatus> StopAsync(CancellationToken cancellationToken) =>
        SendForStatusAsync(new Request("stop"), cancellationToken);

    /// <summary>
    /// Only a refusal matters here, because SendAsync throws on it and the returned payload is
    /// discarded.
    /// </summary>
    public Task ClearPolicySnapshotAsync(CancellationToken cancellationToken) =>
        SendAsync(new Request("clearPolicySnapshot"), cancellationToken);

    private async Task<VpnServiceStatus> SendForStatusAsync(Request request, CancellationToken cancellationToken) =>
        (await SendAsync(request, cancellationToken)).Status ?? throw new VpnServiceClientException("invalid_response");

    private async Task<Answer> SendAsync(Request request, CancellationToken cancellationToken)
    {
        // await using disposes the pipe when the method returns or throws, so each request opens
        // and closes its own connection.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // A timeout or I/O failure while connecting is reported as service_not_running, and
            // denied access as service_access_denied. This keeps an absent service distinguishable
            // from an unreachable one.
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            throw new VpnServiceClientException("service_not_running");
        }
        catch (UnauthorizedAccessException)
        {
            throw new VpnServiceClientException("service_access_denied");
        }

        byte[] answer;
        try
        {
            byte[] line = JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);
            await pipe.WriteAsync(line, cancellationToken);
            await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken);
            await pipe.FlushAsync(cancellationToken);
            // Only the first line is kept; any bytes after the newline in the same buffer are
            // dropped.
            answer = await ReadLineAsync(pipe, cancellationToken);
        }
        catch (IOException)
        {
            throw new VpnServiceClientException("service_disconnected");
        }

        Answer? parsed;
        try { parsed = JsonSerializer.Deserialize<Answer>(answer, JsonOptions); }
        catch (JsonException) { throw new VpnServiceClientException("invalid_response"); }
        if (parsed is null) throw new VpnServiceClientException("invalid_response");
        // A refusal carries the service's own error code, or service_failure when the service sent
        // none.
        if (!parsed.Ok) throw new VpnServiceClientException(string.IsNullOrWhiteSpace(parsed.ErrorCode) ? "service_failure" : parsed.ErrorCode);
        return parsed;
    }

    private static async Task<byte[]> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var output = new MemoryStream();
        var buffer = new byte[8 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, cancellationToken);
            // If the stream ends before a newline, whatever has been read so far is returned,
            // possibly nothing. An empty answer then fails to parse and becomes invalid_response.
            if (read == 0) break;
            int end = Array.IndexOf(buffer, (byte)'\n', 0, read);
            int take = end < 0 ? read : end;
            // Checked before writing: with 1,048,570 bytes stored and a 10-byte chunk, 1,048,580
            // exceeds the limit and the read fails.
            if (output.Length + take > MaximumAnswerBytes) throw new VpnServiceClientException("invalid_response");
            output.Write(buffer, 0, take);
            if (end >= 0) break;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Optional members default to null and are omitted on the wire, so each command carries only
    /// the fields it uses.
    /// </summary>
    private sealed record Request(
        string Command,
        VpnStartAuthorization? Authorization = null,
        string? Username = null,
        string? Pin = null,
        VpnOpenVpnCredentialPolicy? CredentialPolicy = null);

    private sealed record Answer(
        bool Ok,
        string? ErrorCode = null,
        VpnServiceStatus? Status = null,
        VpnConnectionCheckResult? Check = null);
}
