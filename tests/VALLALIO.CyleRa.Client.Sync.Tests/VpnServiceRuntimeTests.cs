using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

public sealed class VpnServiceRuntimeTests
{
    private static readonly Guid ProfileA = Guid.Parse("0b6f3c1e-1111-4a4a-9c9c-000000000001");
    private static readonly Guid ProfileB = Guid.Parse("0b6f3c1e-2222-4a4a-9c9c-000000000002");

    private static VpnServiceStatus Status(bool running, Guid? profile = null, string? lastError = null, string? recovery = null) =>
        new("1.0", running, 5, 10, 20, 1.5, 1024, string.Empty, ActiveProfileId: profile, LastError: lastError, RecoveryState: recovery);

    private static VpnPolicySnapshot Policy() => new(
        "cylera-vpn-test", 3, DateTimeOffset.UtcNow.AddHours(1), new VpnStartPolicyLease("payload", "key", "ES256", "sig"),
        [new VpnPublishedProfile(ProfileA, "A", 1, "https://profiles.test/a"), new VpnPublishedProfile(ProfileB, "B", 1, "https://profiles.test/b")]);

    /// <summary>Answers each pipe connection of the client under test with one JSON line computed from its request.</summary>
    private sealed class PipeService : IAsyncDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;
        public string Name { get; } = "cylera-test-" + Guid.NewGuid().ToString("N");
        public List<JsonElement> Requests { get; } = [];

        public PipeService(Func<JsonElement, object> answer) => _loop = Task.Run(() => RunAsync(answer));

        private NamedPipeServerStream Listen() => new(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task RunAsync(Func<JsonElement, object> answer)
        {
            var next = Listen();
            while (!_stop.IsCancellationRequested)
            {
                await using var server = next;
                try { await server.WaitForConnectionAsync(_stop.Token); }
                catch (OperationCanceledException) { return; }
                // The next instance listens before this one closes, so a client that connects in between is not dropped.
                next = Listen();
                using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                var request = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.Clone();
                lock (Requests) Requests.Add(request);
                await server.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer(request), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                await server.WriteAsync("\n"u8.ToArray());
                await server.FlushAsync();
            }

            await next.DisposeAsync();
        }

        public string[] Commands() { lock (Requests) return Requests.Select(r => r.GetProperty("command").GetString()!).ToArray(); }

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            await _loop;
        }
    }

    [Fact]
    public async Task PipeClientSendsOneJsonRequestPerCallAndReadsTheStatusOrErrorCode()
    {
        await using var service = new PipeService(request => request.GetProperty("command").GetString() == "start"
            ? new { ok = true, status = Status(true, ProfileA) }
            : new { ok = false, errorCode = "tunnel_resolving" });
        var client = new VpnNamedPipeServiceClient(service.Name);

        var status = await client.StartAsync(Policy().CreateStartAuthorization(ProfileA), CancellationToken.None);
        var refused = await Assert.ThrowsAsync<VpnServiceClientException>(() => client.StopAsync(CancellationToken.None));

        Assert.True(status.Running);
        Assert.Equal(ProfileA, status.ActiveProfileId);
        Assert.Equal(VpnServiceErrorCodes.TunnelResolving, refused.ErrorCode);
        Assert.Equal("https://profiles.test/a", service.Requests[0].GetProperty("authorization").GetProperty("sourceUrl").GetString());
        Assert.Equal(["start", "stop"], service.Commands());
    }

    [Fact]
    public async Task PipeClientWithoutServiceReportsServiceNotRunning()
    {
        var client = new VpnNamedPipeServiceClient("cylera-absent-" + Guid.NewGuid().ToString("N"));

        var error = await Assert.ThrowsAsync<VpnServiceClientException>(() => client.GetStatusAsync(CancellationToken.None));
        var tunnel = await new VpnTunnelCoordinator(client).RefreshAsync(CancellationToken.None);

        Assert.Equal("service_not_running", error.ErrorCode);
        Assert.Equal(VpnTunnelState.NotInstalled, tunnel.State);
    }

    [Fact]
    public async Task TunnelConnectAndDisconnectPublishTransitions()
    {
        bool running = false;
        await using var service = new PipeService(request =>
        {
            running = request.GetProperty("command").GetString() == "start" || (running && request.GetProperty("command").GetString() == "status");
            return new { ok = true, status = Status(running, running ? ProfileA : null) };
        });
        var tunnel = new VpnTunnelCoordinator(new VpnNamedPipeServiceClient(service.Name));
        var states = new List<VpnTunnelState>();
        tunnel.StateChanged += (_, snapshot) => states.Add(snapshot.State);

        var connected = await tunnel.ConnectAsync(Policy().CreateStartAuthorization(ProfileA), CancellationToken.None);
        var disconnected = await tunnel.DisconnectAsync(CancellationToken.None);

        Assert.Equal(VpnTunnelState.Connected, connected.State);
        Assert.Equal(VpnTunnelState.Disconnected, disconnected.State);
        Assert.Equal([VpnTunnelState.Connecting, VpnTunnelState.Connected, VpnTunnelState.Disconnecting, VpnTunnelState.Disconnected], states);
    }

    [Fact]
    public void TunnelStatusMapsRecoveryAndServiceErrors()
    {
        Assert.Equal(VpnTunnelState.Connecting, VpnTunnelCoordinator.FromStatus(Status(false, recovery: "waitingForNetwork"), null).State);
        var failed = VpnTunnelCoordinator.FromStatus(Status(false, lastError: "recovery_failed_internet_released"), null);
        Assert.Equal((VpnTunnelState.Failed, "recovery_failed_internet_released"), (failed.State, failed.ErrorCode));
        Assert.Equal(VpnTunnelState.Failed, VpnTunnelCoordinator.FromStatus(Status(false), "connection_not_ready").State);
        Assert.Equal(VpnTunnelState.Disconnected, VpnTunnelCoordinator.FromStatus(Status(false), null).State);
    }

    [Fact]
    public async Task FailedProfileSwitchRestartsThePreviousProfileAndThrows()
    {
        Guid? active = ProfileA;
        await using var service = new PipeService(request =>
        {
            switch (request.GetProperty("command").GetString())
            {
                case "stop":
                    active = null;
                    return new { ok = true, status = Status(false) };
                case "start":
                    var profile = request.GetProperty("authorization").GetProperty("profileId").GetGuid();
                    if (profile == ProfileB) return new { ok = false, errorCode = "tun_interface" };
                    active = profile;
                    return new { ok = true, status = Status(true, profile) };
                default:
                    return new { ok = true, status = Status(active is not null, active) };
            }
        });
        var tunnel = new VpnTunnelCoordinator(new VpnNamedPipeServiceClient(service.Name)) { Policy = Policy() };
        await tunnel.RefreshAsync(CancellationToken.None);

        var error = await Assert.ThrowsAsync<VpnServiceClientException>(() => tunnel.SwitchProfileAsync(ProfileB, CancellationToken.None));

        Assert.Equal("profile_switch_failed", error.ErrorCode);
        Assert.Equal(VpnTunnelState.Connected, tunnel.Current.State);
        Assert.Equal(ProfileA, tunnel.Current.ServiceStatus?.ActiveProfileId);
        Assert.Equal(["status", "stop", "start", "start"], service.Commands());
    }

    [Fact]
    public async Task StartupRecoveryStopsARunningTunnelOnlyWithoutInternet()
    {
        await using var service = new PipeService(request => new { ok = true, status = Status(request.GetProperty("command").GetString() != "stop", ProfileA) });
        var client = new VpnNamedPipeServiceClient(service.Name);

        bool keptWithInternet = await new VpnStartupRecovery(client, _ => Task.FromResult(true)).ReleaseUnhealthyTunnelAsync(CancellationToken.None);
        bool releasedWithout = await new VpnStartupRecovery(client, _ => Task.FromResult(false)).ReleaseUnhealthyTunnelAsync(CancellationToken.None);

        Assert.False(keptWithInternet);
        Assert.True(releasedWithout);
        Assert.Equal(["status", "status", "stop"], service.Commands());
    }

    [Fact]
    public void DiagnosticPrivacyRedactsTextAndJsonAndBoundsLength()
    {
        string text = DiagnosticPrivacy.Text("user anna.k@bank.example at C:\\Users\\anna\\AppData token=abc123\nnext", 200);
        var json = DiagnosticPrivacy.Json(JsonDocument.Parse("""{"a":[{"path":"C:\\Users\\bob\\x.log"}],"n":3}""").RootElement)!.Value;

        Assert.Equal("user [email] at C:\\Users\\[user]\\AppData token=[redacted] next", text);
        Assert.Equal("C:\\Users\\[user]\\x.log", json.GetProperty("a")[0].GetProperty("path").GetString());
        Assert.Equal(3, json.GetProperty("n").GetInt32());
        Assert.Equal(10, DiagnosticPrivacy.Text(new string('x', 50), 10).Length);
    }

    [Fact]
    public void PrincipalBindingRotatesOnlyForAnotherPrincipal()
    {
        string fingerprint = VpnPrincipalBinding.CreateFingerprint("6F1C2D3E-0000-4000-8000-00000000000A");

        Assert.Equal(fingerprint, VpnPrincipalBinding.CreateFingerprint(" 6f1c2d3e-0000-4000-8000-00000000000a "));
        Assert.False(VpnPrincipalBinding.RequiresIdentityRotation(fingerprint, fingerprint));
        Assert.True(VpnPrincipalBinding.RequiresIdentityRotation(null, fingerprint));
        Assert.True(VpnPrincipalBinding.RequiresIdentityRotation(fingerprint, VpnPrincipalBinding.CreateFingerprint(Guid.NewGuid().ToString())));
    }

    [Fact]
    public void PreferenceStoreKeepsTheLastProfileAndReadsDamageAsNoChoice()
    {
        string path = Path.Combine(Path.GetTempPath(), "cylera-test-" + Guid.NewGuid().ToString("N"), "vpn-preferences.json");
        try
        {
            Assert.Null(ClientVpnPreferenceStore.Load(path).LastSelectedProfileId);
            ClientVpnPreferenceStore.Save(path, new ClientVpnPreferences(ProfileB));
            Assert.Equal(ProfileB, ClientVpnPreferenceStore.Load(path).LastSelectedProfileId);
            File.WriteAllText(path, "{not json");
            Assert.Null(ClientVpnPreferenceStore.Load(path).LastSelectedProfileId);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
