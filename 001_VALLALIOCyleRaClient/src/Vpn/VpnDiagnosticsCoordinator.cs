/*
 * Builds VPN diagnostic reports and sends or saves them. Each capture asks the local VPN service
 * for its status and connection check, probes the Control Plane with a request signed by the
 * Device key, and lists the machine's network adapters. Reports come from one capture or, for a
 * disconnected tunnel, from a before, attempt and after sequence that connects and disconnects the
 * tunnel between captures. Reports can be uploaded with a signed POST, serialized to JSON, or
 * written as a zip archive. All three paths, and the reading of server answers, share one set of
 * JSON options.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

/// <summary>
/// Runs VPN connection checks and collects problem reports, and sends them to the VPN Control Plane signed by the Device key.
/// </summary>
public sealed class VpnDiagnosticsCoordinator(
    IVpnServiceClient service,
    IVpnDeviceIdentityStore identities,
    HttpClient controlPlane,
    string clientVersion)
{
    /// <summary>
    /// Written into every report by CreateReport.
    /// </summary>
    public const int SchemaVersion = 1;
    private const string ProbePath = "api/client/v1/diagnostics/probe";
    private const string ReportsPath = "api/client/v1/diagnostics/reports";
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading. Sharing one instance
    /// keeps uploads, saved files and parsed receipts in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<VpnDiagnosticsResult> CheckAsync(CancellationToken cancellationToken)
    {
        // A single capture: the report's success and failure code are the phase's own, and its
        // phase list is null.
        var phase = await CapturePhaseAsync("connected_check", cancellationToken);
        return new VpnDiagnosticsResult(CreateReport(phase, phase.Success, phase.FailureCode, null));
    }

    /// <summary>
    /// Captures the disconnected state, connects once with the given authorization, captures again, then disconnects
    /// and captures the released state. Without an authorization the attempt phase carries <paramref name="reason"/>.
    /// </summary>
    public async Task<VpnDiagnosticsResult> CheckDisconnectedAttemptAsync(
        VpnTunnelCoordinator tunnel,
        VpnStartAuthorization? authorization,
        string reason,
        CancellationToken cancellationToken)
    {
        var before = await CapturePhaseAsync("before_connection", cancellationToken);
        // The before phase is kept as successful with no failure code, so a failing check while
        // still disconnected does not fail the whole report.
        var phases = new List<VpnDiagnosticPhase> { before with { Success = true, FailureCode = null } };
        if (authorization is null)
        {
            // With no authorization there is no connect: the attempt reuses the before capture
            // under a new name and time and fails with the given reason. No after phase is added,
            // so the list holds two entries.
            phases.Add(before with
            {
                Name = "connection_attempt", CapturedAtUtc = DateTimeOffset.UtcNow, Success = false, FailureCode = reason
            });
        }
        else
        {
            VpnTunnelSnapshot disconnected;
            try
            {
                // The tunnel's state decides whether the attempt succeeds. If the tunnel is not
                // Connected, the failure code is the tunnel's error code, else the capture's own
                // code, else connection_not_ready.
                var connected = await tunnel.ConnectAsync(authorization, cancellationToken);
                var attempt = await CapturePhaseAsync("connection_attempt", cancellationToken);
                phases.Add(connected.State == VpnTunnelState.Connected
                    ? attempt
                    : attempt with { Success = false, FailureCode = connected.ErrorCode ?? attempt.FailureCode ?? "connection_not_ready" });
            }
            finally
            {
                // The finally block disconnects even when connecting or capturing throws.
                // CancellationToken.None lets a cancelled check still release the tunnel.
                disconnected = await tunnel.DisconnectAsync(CancellationToken.None);
            }
            var after = await CapturePhaseAsync("after_disconnect", cancellationToken);
            // The after phase succeeds only when the tunnel reports Disconnected and the Control
            // Plane probe succeeded; its local check is not counted. If the tunnel is not
            // released, the code is the tunnel's error or service_still_running.
            var released = disconnected.State == VpnTunnelState.Disconnected;
            phases.Add(after with
            {
                Success = released && after.ControlPlane.Success,
                FailureCode = released ? after.ControlPlane.FailureCode : disconnected.ErrorCode ?? "service_still_running"
            });
        }

        // The report succeeds only when no phase failed, and it takes the code of the first
        // failure. Example: the attempt fails with a code and the after phase also fails, so the
        // report carries the attempt's code.
        var failed = phases.FirstOrDefault(phase => !phase.Success);
        var last = phases[^1];
        // Both branches add connection_attempt second, so phases[1] supplies the report's local
        // check and adapters. ControlPlane and Service come from the last phase: after_disconnect,
        // or the attempt when there was no authorization.
        var report = CreateReport(phases[1], failed is null, failed?.FailureCode, phases)
            with { ControlPlane = last.ControlPlane, Service = last.Service };
        return new VpnDiagnosticsResult(report);
    }

    public Task<VpnDiagnosticsUploadResult> SendReportAsync(VpnDiagnosticReport report, CancellationToken cancellationToken)
        => SendPayloadAsync(SerializeReport(report), cancellationToken);

    /// <summary>A problem report: the current VPN state with the Windows diagnostics and the user's comment.</summary>
    public async Task<VpnDiagnosticReport> CaptureProblemAsync(JsonElement systemDiagnostics, string comment, CancellationToken cancellationToken)
    {
        var phase = await CapturePhaseAsync("problem_report", cancellationToken);
        return CreateReport(phase, phase.Success, phase.FailureCode, null) with
        {
            ReportType = "Problem",
            SystemDiagnostics = systemDiagnostics,
            Description = string.IsNullOrWhiteSpace(comment) ? null : comment
        };
    }

    /// <summary>
    /// The payload is parsed back into JSON so the signed request carries its root element. The
    /// Device identity is loaded or created on each call and disposed afterwards. A non-success
    /// status is thrown as a client exception built from the response.
    /// </summary>
    public async Task<VpnDiagnosticsUploadResult> SendPayloadAsync(string payload, CancellationToken cancellationToken)
    {
        using var identity = await identities.LoadOrCreateAsync(cancellationToken);
        using var document = JsonDocument.Parse(payload);
        using var request = VpnControlPlaneEnrollmentClient.CreateSignedRequest(HttpMethod.Post, ReportsPath, document.RootElement, identity);
        using var response = await controlPlane.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await VpnControlPlaneClientException.CreateAsync(response, cancellationToken);
        }
        try
        {
            // A null body deserializes to null and is turned into a JsonException. That exception,
            // like a malformed receipt, is reported as BadGateway.
            return await response.Content.ReadFromJsonAsync<VpnDiagnosticsUploadResult>(JsonOptions, cancellationToken)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new VpnControlPlaneClientException(HttpStatusCode.BadGateway, "VPN Control Plane returned an invalid diagnostics receipt.");
        }
    }

    public static string SerializeReport(VpnDiagnosticReport report) => JsonSerializer.Serialize(report, JsonOptions);

    /// <summary>The tunnel step as one line for the VPN page and log: its mark, what the Service found, its time and the engine.</summary>
    public static string ConnectionCheckLine(VpnConnectionCheckStep? check, VpnServiceStatus? status)
    {
        // The mark is ✓ for success, × for a failed required step and ! for a failed optional one.
        // Example: a failed optional step of 350 ms gives "! <detail> (350 ms)".
        var line = check is null
            ? "—"
            : $"{(check.Success ? "✓" : check.Required ? "×" : "!")} {check.Detail} ({check.DurationMs} ms)";
        // Engine and version are appended only when a status is given.
        return status is null ? line : $"{line} · {status.Engine} {status.Version}";
    }

    /// <summary>Writes the report as a .qtcdiag archive (a zip holding report.json).</summary>
    public static async Task SaveAsync(VpnDiagnosticReport report, string path, CancellationToken cancellationToken)
    {
        // The archive is built in a .tmp file and then moved over the path. The using block
        // disposes the entry, the archive and then the file before the move, so the zip is
        // complete when it is renamed.
        var temporaryPath = path + ".tmp";
        await using (var file = File.Create(temporaryPath))
        {
            using var archive = new ZipArchive(file, ZipArchiveMode.Create);
            await using var entry = archive.CreateEntry("report.json", CompressionLevel.Optimal).Open();
            await JsonSerializer.SerializeAsync(entry, report, JsonOptions, cancellationToken);
        }
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// Each report gets a new version-7 Guid, which is ordered by time. Device details are read at
    /// this moment, while the adapters come from the phase.
    /// </summary>
    private VpnDiagnosticReport CreateReport(
        VpnDiagnosticPhase phase,
        bool success,
        string? failureCode,
        IReadOnlyList<VpnDiagnosticPhase>? phases) =>
        new(Guid.CreateVersion7(), SchemaVersion, DateTimeOffset.UtcNow, success, failureCode, phase.LocalCheck,
            phase.ControlPlane, CaptureDevice(phase.Adapters), phase.Service, phases);

    /// <summary>
    /// A VpnServiceClientException does not end the capture. It is replaced by an "unknown" status
    /// and a failed "unavailable" check that both carry its error code. Other exceptions propagate.
    /// </summary>
    private async Task<VpnDiagnosticPhase> CapturePhaseAsync(string name, CancellationToken cancellationToken)
    {
        VpnServiceStatus status;
        VpnConnectionCheckResult localCheck;
        try
        {
            status = await service.GetDiagnosticsAsync(cancellationToken);
            localCheck = await service.CheckConnectionAsync(cancellationToken);
        }
        catch (VpnServiceClientException exception)
        {
            status = new VpnServiceStatus("unknown", false, 0, 0, 0, 0, 0, string.Empty, LastError: exception.ErrorCode);
            localCheck = new VpnConnectionCheckResult(DateTimeOffset.UtcNow, false, "unavailable", status.Engine, null, [], exception.ErrorCode);
        }
        // The probe runs even when the service could not be reached.
        var probe = await ProbeControlPlaneAsync(cancellationToken);
        // A stopped service reports its recovery state, or "stopped" when it has none.
        var tunnelState = status.Running ? "running" : status.RecoveryState ?? "stopped";
        // The phase succeeds only if both the local check and the probe succeed. The local check's
        // failure code takes precedence.
        return new VpnDiagnosticPhase(name, DateTimeOffset.UtcNow, localCheck.Success && probe.Success, tunnelState,
            localCheck.FailureCode ?? probe.FailureCode, localCheck, probe, CaptureAdapters(), status);
    }

    private async Task<VpnConnectivityProbe> ProbeControlPlaneAsync(CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var watch = Stopwatch.StartNew();
        try
        {
            using var identity = await identities.LoadOrCreateAsync(cancellationToken);
            using var request = VpnControlPlaneEnrollmentClient.CreateSignedRequest(HttpMethod.Get, ProbePath, null, identity);
            using var response = await controlPlane.SendAsync(request, cancellationToken);
            // A non-success status is returned as a failed probe; for example, 503 gives
            // control_plane_http_503.
            if (!response.IsSuccessStatusCode)
            {
                return new VpnConnectivityProbe(false, startedAt, null, watch.ElapsedMilliseconds, $"control_plane_http_{(int)response.StatusCode}");
            }
            var answer = await response.Content.ReadFromJsonAsync<ProbeAnswer>(JsonOptions, cancellationToken);
            // A null answer still counts as success, with no observed IP.
            return new VpnConnectivityProbe(true, startedAt, answer?.ObservedIp, watch.ElapsedMilliseconds, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter sends caller cancellation on, so TaskCanceledException here means a
            // timeout. InvalidOperationException reaches the last arm,
            // device_identity_unavailable. Exception types outside the filter propagate.
            var failure = exception switch
            {
                HttpRequestException => "control_plane_unreachable",
                TaskCanceledException => "control_plane_timeout",
                JsonException => "control_plane_invalid_response",
                _ => "device_identity_unavailable"
            };
            return new VpnConnectivityProbe(false, startedAt, null, watch.ElapsedMilliseconds, failure);
        }
    }

    private VpnDiagnosticDevice CaptureDevice(IReadOnlyList<VpnDiagnosticAdapter> adapters) =>
        new(Environment.MachineName, RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(),
            clientVersion, Environment.UserDomainName, adapters);

    private static IReadOnlyList<VpnDiagnosticAdapter> CaptureAdapters()
    {
        try
        {
            // Loopback adapters are skipped and at most 32 are kept, with unicast, gateway and DNS
            // addresses as strings.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(static adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Take(32)
                .Select(static adapter =>
                {
                    var properties = adapter.GetIPProperties();
                    return new VpnDiagnosticAdapter(
                        adapter.Name,
                        adapter.NetworkInterfaceType.ToString(),
                        adapter.OperationalStatus.ToString(),
                        properties.UnicastAddresses.Select(static address => address.Address.ToString()).ToArray(),
                        properties.GatewayAddresses.Select(static address => address.Address.ToString()).ToArray(),
                        properties.DnsAddresses.Select(static address => address.ToString()).ToArray());
                })
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            // A failed adapter query yields an empty list, so the capture still completes.
            return [];
        }
    }

    /// <summary>
    /// Only the observed IP is read from the probe answer.
    /// </summary>
    private sealed record ProbeAnswer(string? ObservedIp);
}

/// <summary>Codes of the steps in the Service's connection check.</summary>
public static class VpnConnectionCheckId
{
    public const string Tunnel = "tunnel";
}
