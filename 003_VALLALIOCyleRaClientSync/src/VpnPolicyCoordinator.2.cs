/*
 * Turns a control-plane sync response into a VpnPolicySnapshot only after checking it. The lease
 * payload is decoded, bounded and, when a development key is supplied, signature-checked. Its
 * Device, validity window and manifest are then compared with the identity and the synced list.
 * Each profile is fetched and matched to its manifest entry, and OpenVPN credentials are set
 * aside. Contents are validated and credentials handed to the Service only once the snapshot
 * exists; any mismatch throws InvalidPolicy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed partial class VpnPolicyCoordinator
{
    /// <summary>
    /// Trusts a synced policy only when its lease is signed, bound to this Device and still valid, its manifest
    /// matches the synced profiles, and every fetched profile matches the signed source hash.
    /// </summary>
    private async Task<VpnPolicySnapshot> CreateVerifiedSnapshotAsync(
        VpnControlPlaneSyncResponse sync,
        VpnDeviceIdentity identity,
        bool validateProfileContents,
        CancellationToken cancellationToken)
    {
        VpnSignedPolicyLease lease = sync.PolicyLease ?? throw InvalidPolicy();
        VpnPolicyLeasePayload payload = VerifyLease(lease);
        // Rejects a lease for another Device, an expired lease, one whose IssuedAt is not before
        // ValidUntil, and a count mismatch. For example, 3 manifest entries against 4 synced
        // profiles fails here.
        if (!string.Equals(payload.DeviceIdentifier, identity.DeviceIdentifier, StringComparison.Ordinal)
            || payload.ValidUntil <= DateTimeOffset.UtcNow || payload.IssuedAt >= payload.ValidUntil
            || payload.Profiles is null || sync.Profiles is null
            || payload.Profiles.Count > MaximumProfiles || sync.Profiles.Count != payload.Profiles.Count)
        {
            throw InvalidPolicy();
        }
        Dictionary<Guid, VpnPolicyProfileManifest> manifest = ToUniqueProfiles(payload.Profiles);
        Dictionary<Guid, VpnPolicyProfileManifest> synced = ToUniqueProfiles(sync.Profiles);
        // Every manifest entry needs a synced entry with the same ProfileId that ManifestEquals
        // accepts.
        if (manifest.Values.Any(item => !synced.TryGetValue(item.ProfileId, out var other) || !ManifestEquals(item, other))) throw InvalidPolicy();

        var startLease = new VpnStartPolicyLease(lease.PayloadBase64Url, lease.KeyId, lease.Algorithm, lease.Signature);
        var profiles = new List<VpnPublishedProfile>();
        var openVpnCredentials = new List<(Guid ProfileId, string Username, string Pin)>();
        foreach (VpnPolicyProfileManifest expected in manifest.Values)
        {
            // Profiles are fetched one at a time. A thrown failure leaves the loop before any
            // credential reaches the Service.
            VpnControlPlaneProfile profile = await controlPlane.GetProfileAsync(expected.ProfileId, identity, cancellationToken);
            string engine;
            try { engine = VpnEngines.Normalize(profile.Engine); }
            catch (ArgumentException) { throw InvalidPolicy(); }
            // The fetched profile must repeat the manifest's id, revision, normalized engine and
            // exact name. Its absolute source URL, no longer than MaximumSourceUrlCharacters, must
            // match the lease's SourceUrlSha256 through FixedTimeHashEquals.
            if (profile.ProfileId != expected.ProfileId || profile.Revision != expected.Revision || engine != expected.Engine
                || !string.Equals(profile.Name, expected.Name, StringComparison.Ordinal)
                || string.IsNullOrEmpty(profile.SourceUrl) || profile.SourceUrl.Length > MaximumSourceUrlCharacters
                || !Uri.TryCreate(profile.SourceUrl, UriKind.Absolute, out _)
                || !FixedTimeHashEquals(profile.SourceUrl, expected.SourceUrlSha256))
            {
                throw InvalidPolicy();
            }
            if (VpnEngines.IsOpenVpn(engine))
            {
                // OpenVPN profiles need both a username and a PIN, and these are held in a local
                // list rather than in VpnPublishedProfile.
                if (string.IsNullOrEmpty(profile.OpenVpnUsername) || string.IsNullOrEmpty(profile.OpenVpnPin)) throw InvalidPolicy();
                ValidateOpenVpnCredentials(profile.OpenVpnUsername, profile.OpenVpnPin);
                openVpnCredentials.Add((profile.ProfileId, profile.OpenVpnUsername, profile.OpenVpnPin));
            }
            profiles.Add(new VpnPublishedProfile(profile.ProfileId, profile.Name, profile.Revision, profile.SourceUrl, engine));
        }

        VpnPolicySnapshot snapshot = new(identity.DeviceIdentifier, payload.PolicyVersion, payload.ValidUntil, startLease, profiles);
        // Content validation runs only when the caller asks for it and a validator is configured.
        if (validateProfileContents && profileContents is not null)
        {
            foreach (VpnPublishedProfile profile in profiles) await profileContents.ValidateAsync(profile, cancellationToken);
        }
        if (service is not null)
        {
            // OpenVPN secrets go to the Service only; the snapshot and its cache never hold them.
            foreach (var (profileId, username, pin) in openVpnCredentials)
            {
                await service.PrepareOpenVpnAsync(snapshot.CreateStartAuthorization(profileId), username, pin, cancellationToken);
            }
            // Runs after all prepare calls, even when no profile uses OpenVPN, and passes the
            // Device identifier and the lease.
            await service.ReconcileOpenVpnCredentialsAsync(new VpnOpenVpnCredentialPolicy(identity.DeviceIdentifier, startLease), cancellationToken);
        }
        return snapshot;
    }

    /// <summary>
    /// Rejects a wrong algorithm, an empty key id or an oversized encoded payload before decoding.
    /// With a limit of 3000 bytes, (3000 + 2) / 3 * 4 allows 4000 characters.
    /// </summary>
    private static VpnPolicyLeasePayload VerifyLease(VpnSignedPolicyLease lease)
    {
        // Bound the encoded payload before decoding it (base64 grows 4/3).
        if (!string.Equals(lease.Algorithm, VpnControlPlaneEnrollmentClient.SignatureAlgorithm, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(lease.KeyId) || lease.PayloadBase64Url is null
            || lease.PayloadBase64Url.Length > (MaximumLeasePayloadBytes + 2) / 3 * 4)
        {
            throw InvalidPolicy();
        }
        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Base64UrlDecode(lease.PayloadBase64Url);
            signature = Base64UrlDecode(lease.Signature);
        }
        catch (FormatException) { throw InvalidPolicy(); }
        // The encoded bound rounds up to whole groups, so the decoded length is checked again
        // against the exact limit.
        if (payloadBytes.Length > MaximumLeasePayloadBytes) throw InvalidPolicy();

        // The Service re-verifies the lease against its installed trust anchor before it starts a tunnel;
        // the client checks the key the control plane publishes for development deployments.
        if (lease.DevelopmentPublicKeySpki is { } spki)
        {
            using ECDsa key = ECDsa.Create();
            try { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _); }
            catch (Exception exception) when (exception is FormatException or CryptographicException) { throw InvalidPolicy(); }
            // The signature covers the ASCII text of the encoded payload, not the decoded bytes.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(lease.PayloadBase64Url), signature, HashAlgorithmName.SHA256)) throw InvalidPolicy();
        }
        // A JSON null payload deserializes to null and is rejected the same way as malformed JSON.
        try { return JsonSerializer.Deserialize<VpnPolicyLeasePayload>(payloadBytes, JsonOptions) ?? throw InvalidPolicy(); }
        catch (JsonException) { throw InvalidPolicy(); }
    }
}
