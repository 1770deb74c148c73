using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

public sealed class VpnTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly Guid SingBoxId = Guid.Parse("11111111-1111-4111-8111-111111111111");
    private static readonly Guid OpenVpnId = Guid.Parse("22222222-2222-4222-8222-222222222222");

    private static string B64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The control plane and profile source of one test, on a loopback listener.</summary>
    private sealed class ControlPlane : IDisposable
    {
        public readonly ECDsa Device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public string DeviceStatus = "Approved", LeaseDevice = "device-1", Content = "{\"outbounds\":[]}";
        public bool BadSignature, TamperSourceUrl, Redirect;
        public int SyncPadding, ContentFetches;
        public readonly LoopbackServer Server;

        public ControlPlane() => Server = new((request, body) => Handle(request, body));

        public IVpnDeviceIdentityStore Store(ECDsa? key = null) => new DeviceStore((key ?? Device).ExportParameters(true));

        private string SourceUrl(Guid id) => $"{Server.BaseAddress}{(id == SingBoxId ? "singbox" : "openvpn")}/p/t{id:N}";

        private (int, string) Handle(HttpListenerRequest request, byte[] body)
        {
            string path = request.Url!.AbsolutePath;
            if (!path.StartsWith("/api/client/v1/", StringComparison.Ordinal))
            {
                ContentFetches++;
                return Redirect ? (302, "") : (200, Content);
            }
            string canonical = $"{request.HttpMethod}\n{path}\n{request.Headers["X-CyleRa-Timestamp"]}\n{request.Headers["X-CyleRa-Nonce"]}\n{B64Url(SHA256.HashData(body))}";
            string[] signature = (request.Headers["X-CyleRa-Signature"] ?? ";").Split(';');
            if (signature[0] != "ecdsa-p256-sha256" || request.Headers["X-CyleRa-Device"] != "device-1"
                || !Device.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(signature[1].Replace('-', '+').Replace('_', '/').PadRight((signature[1].Length + 3) / 4 * 4, '=')), HashAlgorithmName.SHA256))
            {
                return (401, "{\"detail\":\"device signature rejected\"}");
            }
            if (path == "/api/client/v1/enrollments")
            {
                using var enrol = JsonDocument.Parse(body);
                return (200, JsonSerializer.Serialize(new { deviceIdentifier = "device-1", status = enrol.RootElement.GetProperty("grant").GetString() == new string('g', 40) ? "Pending" : "Disabled" }, Web));
            }
            if (path.StartsWith("/api/client/v1/profiles/", StringComparison.Ordinal))
            {
                Guid id = Guid.Parse(path[^36..]);
                return (200, JsonSerializer.Serialize(id == SingBoxId
                    ? new VpnControlPlaneProfile(id, "Office", 3, SourceUrl(id) + (TamperSourceUrl ? "x" : ""))
                    : new VpnControlPlaneProfile(id, "Legacy", 1, SourceUrl(id), VpnEngines.OpenVpn, "alice", "1234"), Web));
            }
            VpnPolicyProfileManifest[] manifest =
            [
                new(SingBoxId, "Office", 3, B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(SourceUrl(SingBoxId))))),
                new(OpenVpnId, "Legacy", 1, B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(SourceUrl(OpenVpnId)))), VpnEngines.OpenVpn)
            ];
            var payload = new VpnPolicyLeasePayload(LeaseDevice, "Ready", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1), 7, manifest);
            string encoded = B64Url(JsonSerializer.SerializeToUtf8Bytes(payload, Web));
            byte[] leaseSignature = Signer.SignData(Encoding.ASCII.GetBytes(BadSignature ? encoded + "x" : encoded), HashAlgorithmName.SHA256);
            return (200, JsonSerializer.Serialize(new
            {
                deviceStatus = DeviceStatus, userStatus = "Enabled", configurationState = "Ready", configurationReady = true, configurationVersion = 7,
                policyLease = new { payloadBase64Url = encoded, keyId = "dev-1", algorithm = "ecdsa-p256-sha256", signature = B64Url(leaseSignature), developmentPublicKeySpki = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()) },
                profiles = manifest,
                padding = new string(' ', SyncPadding)
            }, Web));
        }

        public void Dispose() => Server.Dispose();
    }

    private sealed class DeviceStore(ECParameters key) : IVpnDeviceIdentityStore
    {
        public Task<VpnDeviceIdentity> LoadOrCreateAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new VpnDeviceIdentity("device-1", "install-1", Guid.Empty, ECDsa.Create(key)));
    }

    private sealed class MemoryCache : IVpnPolicyCache
    {
        public VpnPolicySnapshot? Snapshot;
        public Task<VpnPolicySnapshot?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Snapshot);
        public Task SaveAsync(VpnPolicySnapshot snapshot, CancellationToken cancellationToken) { Snapshot = snapshot; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken cancellationToken) { Snapshot = null; return Task.CompletedTask; }
    }

    private sealed class RecordingService : IVpnServiceClient
    {
        public string? ClearError;
        public readonly List<string> Calls = [];
        private static Task<VpnServiceStatus> Status() => Task.FromResult(new VpnServiceStatus("1", false, 0, 0, 0, 0, 0, ""));
        public Task<VpnServiceStatus> GetStatusAsync(CancellationToken cancellationToken) => Status();
        public Task<VpnServiceStatus> StartAsync(VpnStartAuthorization authorization, CancellationToken cancellationToken) => Status();
        public Task<VpnServiceStatus> StopAsync(CancellationToken cancellationToken) => Status();
        public Task<VpnServiceStatus> PrepareOpenVpnAsync(VpnStartAuthorization authorization, string username, string pin, CancellationToken cancellationToken)
        { Calls.Add($"prepare {authorization.ProfileId} {username}/{pin}"); return Status(); }
        public Task<VpnServiceStatus> ReconcileOpenVpnCredentialsAsync(VpnOpenVpnCredentialPolicy policy, CancellationToken cancellationToken)
        { Calls.Add($"reconcile {policy.DeviceIdentifier}"); return Status(); }
        public Task ClearPolicySnapshotAsync(CancellationToken cancellationToken)
        { Calls.Add("clear"); return ClearError is null ? Task.CompletedTask : Task.FromException(new VpnServiceClientException(ClearError)); }
    }

    private static VpnPolicyCoordinator Coordinator(ControlPlane plane, HttpClient http, MemoryCache cache, IVpnServiceClient? service = null, IVpnDeviceIdentityStore? store = null) =>
        new(store ?? plane.Store(), new VpnControlPlanePolicyClient(http), cache, new VpnRemoteProfileContentValidator(plane.Server.CreateClient()), service);

    [Fact]
    public async Task PolicyRefreshVerifiesSignedPolicyHandsOpenVpnCredentialsToServiceAndServesOfflineCache()
    {
        var plane = new ControlPlane();
        using var http = plane.Server.CreateClient();
        var cache = new MemoryCache();
        var service = new RecordingService();
        var coordinator = Coordinator(plane, http, cache, service);

        var result = await coordinator.RefreshAsync(CancellationToken.None, validateProfileContents: true);

        Assert.Equal(VpnPolicyState.Ready, result.State);
        Assert.Equal([VpnEngines.SingBox, VpnEngines.OpenVpn], result.Snapshot!.Profiles.Select(item => item.Engine));
        Assert.Equal(7, result.Snapshot.PolicyVersion);
        Assert.Same(result.Snapshot, cache.Snapshot);
        Assert.Equal(2, plane.ContentFetches);
        Assert.Equal(["clear", $"prepare {OpenVpnId} alice/1234", "reconcile device-1"], service.Calls);
        var authorization = result.Snapshot.CreateStartAuthorization(SingBoxId);
        Assert.Equal("ecdsa-p256-sha256", authorization.PolicyLease.Algorithm);
        Assert.EndsWith($"/singbox/p/t{SingBoxId:N}", authorization.SourceUrl);

        plane.Dispose();
        var offline = await coordinator.LoadOrRefreshAsync(CancellationToken.None);
        Assert.Equal(VpnPolicyState.Ready, offline.State);
        Assert.True(offline.Snapshot!.FromOfflineCache);
    }

    [Fact]
    public async Task PolicyRefreshRejectsBadLeaseSignatureForeignDeviceAndUnsignedSourceUrl()
    {
        foreach (Action<ControlPlane> tamper in new Action<ControlPlane>[] { p => p.BadSignature = true, p => p.LeaseDevice = "device-2", p => p.TamperSourceUrl = true })
        {
            using var plane = new ControlPlane();
            tamper(plane);
            using var http = plane.Server.CreateClient();
            var cache = new MemoryCache { Snapshot = new("device-1", 1, DateTimeOffset.MaxValue, new("p", "k", "a", "s"), []) };

            var result = await Coordinator(plane, http, cache).RefreshAsync(CancellationToken.None);

            Assert.Equal(new VpnPolicyResult(VpnPolicyState.BadPolicy, null, "VpnPolicyBad"), result);
            Assert.Null(cache.Snapshot);
        }
    }

    [Fact]
    public async Task PolicyRefreshReportsApprovalWaitAndBusyServiceWithoutTrustingAPolicy()
    {
        using var plane = new ControlPlane { DeviceStatus = "WaitingForApproval" };
        using var http = plane.Server.CreateClient();
        var cache = new MemoryCache { Snapshot = new("device-1", 1, DateTimeOffset.MaxValue, new("p", "k", "a", "s"), []) };
        Assert.Equal(VpnPolicyState.WaitingForApproval, (await Coordinator(plane, http, cache).RefreshAsync(CancellationToken.None)).State);
        Assert.Null(cache.Snapshot);

        using var unenrolled = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(new VpnPolicyResult(VpnPolicyState.EnrollmentRequired), await Coordinator(plane, http, cache, store: plane.Store(unenrolled)).RefreshAsync(CancellationToken.None));

        var busy = new RecordingService { ClearError = VpnServiceErrorCodes.TunnelRecovering };
        var result = await Coordinator(plane, http, cache, busy).RefreshAsync(CancellationToken.None);
        Assert.Equal(new VpnPolicyResult(VpnPolicyState.Failed, null, "tunnel_recovering"), result);
    }

    [Fact]
    public async Task ControlPlaneAndProfileSourceFailuresAreBoundedAndNamed()
    {
        using var plane = new ControlPlane();
        using var http = plane.Server.CreateClient();

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var strangerIdentity = await plane.Store(stranger).LoadOrCreateAsync(CancellationToken.None);
        var rejected = await Assert.ThrowsAsync<VpnControlPlaneClientException>(() => new VpnControlPlanePolicyClient(http).SyncAsync(strangerIdentity, CancellationToken.None));
        Assert.Equal((HttpStatusCode.Unauthorized, "device signature rejected"), (rejected.StatusCode, rejected.Message));

        plane.SyncPadding = 130 * 1024;
        var oversize = await Assert.ThrowsAsync<VpnControlPlaneClientException>(() => Coordinator(plane, http, new()).RefreshAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadGateway, oversize.StatusCode);

        plane.SyncPadding = 0;
        plane.Content = new string('x', 1024 * 1024 + 1);
        Assert.Equal("profile_content_invalid", (await Coordinator(plane, http, new()).RefreshAsync(CancellationToken.None, true)).ErrorCode);
        plane.Redirect = true;
        Assert.Equal("profile_content_redirected", (await Coordinator(plane, http, new()).RefreshAsync(CancellationToken.None, true)).ErrorCode);
    }

    [Fact]
    public void ProfileContentValidatorRejectsMalformedRequestsAndEmptyContent()
    {
        string emptyHash = Convert.ToHexStringLower(SHA256.HashData([]));
        Assert.Throws<ArgumentException>(() => VpnProfileContentValidator.Validate(new(SingBoxId, 1, VpnEngines.SingBox, "ftp://host/p", emptyHash)));
        Assert.Equal(new VpnProfileContentValidationResult(VpnProfileContentStatuses.Rejected, "profile_content_invalid"),
            VpnProfileContentValidator.Validate(new(SingBoxId, 1, VpnEngines.SingBox, "https://host/p", emptyHash)));
        Assert.Equal(VpnProfileContentStatuses.Accepted,
            VpnProfileContentValidator.Validate(new(SingBoxId, 1, "OPENVPN", "https://host/p", new string('a', 64))).Status);
    }

    private sealed class Broker(DateTimeOffset expiresAt) : IVpnGrantBrokerClient
    {
        public CreateVpnEnrollmentGrantRequest? Request;
        public Task<CreateVpnEnrollmentGrantResponse> IssueAsync(CreateVpnEnrollmentGrantRequest request, CancellationToken cancellationToken)
        { Request = request; return Task.FromResult(new CreateVpnEnrollmentGrantResponse(new string('g', 40), expiresAt, Guid.NewGuid(), 1)); }
    }

    private sealed class DeviceInfo : IVpnDeviceInfoProvider
    {
        public VpnDeviceInfo Get() => new("host-1", "Windows", "10.0", "X64", "2.1.0", "alice", ["Ethernet"], ["10.0.0.5"]);
    }

    [Fact]
    public async Task EnrolmentSendsTheDeviceKeyToTheBrokerAndEnrolsWithASignedGrantRequest()
    {
        using var plane = new ControlPlane();
        using var http = plane.Server.CreateClient();
        var broker = new Broker(DateTimeOffset.UtcNow.AddMinutes(2));

        var response = await new VpnEnrollmentCoordinator(plane.Store(), new DeviceInfo(), broker, new VpnControlPlaneEnrollmentClient(http)).EnrollAsync(CancellationToken.None);

        Assert.Equal(new VpnControlPlaneEnrollmentResponse("device-1", "Pending"), response);
        Assert.Equal(Convert.ToBase64String(plane.Device.ExportSubjectPublicKeyInfo()), broker.Request!.PublicKeySpkiBase64);
        Assert.Equal(("host-1", "2.1.0", "ecdsa-p256-sha256"), (broker.Request.Hostname, broker.Request.ClientVersion, broker.Request.PublicKeyAlgorithm));

        var tooLong = new VpnEnrollmentCoordinator(plane.Store(), new DeviceInfo(), new Broker(DateTimeOffset.UtcNow.AddMinutes(10)), new VpnControlPlaneEnrollmentClient(http));
        Assert.Equal(HttpStatusCode.BadGateway, (await Assert.ThrowsAsync<VpnControlPlaneClientException>(() => tooLong.EnrollAsync(CancellationToken.None))).StatusCode);
    }

    [Fact]
    public void PresentationOffersConnectOnlyForAReadyPolicyAndNamesTransitions()
    {
        Assert.Equal(new VpnConnectionButtonState(VpnConnectionAction.Connect, true, false), VpnConnectionPresentation.Resolve(VpnPolicyState.Ready, true, VpnTunnelState.Disconnected, false));
        Assert.False(VpnConnectionPresentation.Resolve(VpnPolicyState.WaitingForApproval, true, VpnTunnelState.Disconnected, false).IsEnabled);
        Assert.False(VpnConnectionPresentation.Resolve(VpnPolicyState.Ready, false, VpnTunnelState.Failed, false).IsEnabled);
        Assert.Equal(new VpnConnectionButtonState(VpnConnectionAction.Disconnect, true, false), VpnConnectionPresentation.Resolve(VpnPolicyState.Ready, true, VpnTunnelState.Connected, false));
        Assert.Equal(new VpnConnectionButtonState(VpnConnectionAction.Disconnect, false, true), VpnConnectionPresentation.Resolve(VpnPolicyState.Ready, true, VpnTunnelState.Connecting, false));

        Assert.Equal(VpnTransitionNotification.Connected, VpnTransitionNotificationPolicy.Resolve(VpnTunnelState.Connecting, VpnTunnelState.Connected));
        Assert.Equal(VpnTransitionNotification.Disconnected, VpnTransitionNotificationPolicy.Resolve(VpnTunnelState.Disconnecting, VpnTunnelState.Disconnected));
        Assert.Equal(VpnTransitionNotification.UnexpectedlyDisconnected, VpnTransitionNotificationPolicy.Resolve(VpnTunnelState.Connected, VpnTunnelState.Failed));
        Assert.Equal(VpnTransitionNotification.None, VpnTransitionNotificationPolicy.Resolve(null, VpnTunnelState.Connected));

        Assert.True(VpnProfileSelectionPresentation.ShouldSwitchProfile(VpnTunnelState.Connected, SingBoxId, OpenVpnId, false));
        Assert.False(VpnProfileSelectionPresentation.ShouldSwitchProfile(VpnTunnelState.Connected, OpenVpnId, OpenVpnId, false));
        Assert.False(VpnProfileSelectionPresentation.CanSelectProfile(true, VpnTunnelState.Disconnecting, false));
        Assert.True(VpnPresentationRules.ShowEnrollment(VpnPolicyState.EnrollmentRequired));
        Assert.Throws<ArgumentException>(() => VpnEngines.Normalize("wireguard"));
    }

    [Fact]
    public void ActivityRatesRecoveryEventsAndLogsAreDerivedAndRedacted()
    {
        var tracker = new VpnActivityTracker();
        var start = DateTimeOffset.UnixEpoch;
        VpnServiceStatus Status(bool running, long up, long down) => new("1", running, 0, up, down, 0, 0, "");
        Assert.Equal(0, tracker.Observe(Status(true, 1000, 5000), start).DownloadBytesPerSecond);
        var update = tracker.Observe(Status(true, 3000, 9000), start.AddSeconds(2));
        Assert.Equal((1000d, 2000d, 1), (update.UploadBytesPerSecond, update.DownloadBytesPerSecond, update.Samples.Count));
        Assert.Empty(tracker.Observe(Status(true, 10, 10), start.AddSeconds(3)).Samples);
        Assert.Empty(tracker.Observe(Status(false, 0, 0), start.AddSeconds(4)).Samples);

        var log = new VpnRecoveryLog();
        var first = new VpnRecoveryEvent(Guid.NewGuid(), start, "tunnel_unavailable", "started");
        var withEvents = Status(true, 0, 0) with { RecoveryEvents = [first] };
        Assert.Single(log.Observe(withEvents));
        Assert.Empty(log.Observe(withEvents with { RecoveryEvents = [first] }));
        Assert.Equal(("VpnRecoveryReasonTunnel", "VpnRecoveryWaitingNetwork"), (VpnRecoveryLog.ReasonKey(first.Reason), VpnRecoveryLog.StatusKey("waitingForNetwork")));

        string core = "INFO start\nremote vpn.example 1194\nGET https://vpn.example/singbox/p/abc123?x=1\nAuthorization: Bearer eyJhbGci\nERROR dial password=hunter2";
        string sanitized = VpnLogPresentation.Sanitize(core);
        Assert.DoesNotContain("abc123", sanitized);
        Assert.DoesNotContain("eyJhbGci", sanitized);
        Assert.DoesNotContain("remote vpn.example", sanitized);
        Assert.Equal("ERROR dial password=[redacted]", VpnLogPresentation.FindLatestCoreError(core));

        var buffer = new VpnUiLogBuffer();
        buffer.Append(start, "token=secret\nconnected");
        Assert.Equal("[00:00:00] token=[redacted] connected", buffer.Text);
        buffer.Clear();
        Assert.Empty(buffer.Text);
    }
}
