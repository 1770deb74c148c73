/*
 * Decides the device's VPN policy state. It serves a cached snapshot while it is unexpired and
 * bound to this device's identifier, and otherwise syncs with the control plane. A refresh first
 * asks the optional service to drop its policy snapshot, then syncs. An unauthorized reply, a
 * disabled or pending status, or a failed verification clears the local cache before a non-ready
 * result is returned. Only a verified snapshot is saved and returned as Ready. Static helpers
 * check profile manifests, OpenVPN credentials and SHA-256 hashes of source URLs given in
 * base64url form.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Owns the policy trust boundary and refuses any component that is not cryptographically bound to the Device.</summary>
public sealed partial class VpnPolicyCoordinator(
    IVpnDeviceIdentityStore identities,
    IVpnControlPlanePolicyClient controlPlane,
    IVpnPolicyCache cache,
    IVpnProfileContentValidator? profileContents = null,
    IVpnServiceClient? service = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal const int MaximumLeasePayloadBytes = 64 * 1024;
    /// <summary>
    /// Upper bound on profile count; a cached snapshot with more profiles is not used.
    /// </summary>
    internal const int MaximumProfiles = 32;
    /// <summary>
    /// Also serves as the PIN length cap in credential validation.
    /// </summary>
    internal const int MaximumSourceUrlCharacters = 4096;

    /// <summary>
    /// Clears only the local cache; the service's policy snapshot is not touched here.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken) => cache.ClearAsync(cancellationToken);

    public async Task<VpnPolicyResult> LoadOrRefreshAsync(CancellationToken cancellationToken)
    {
        // A non-roamable Device identity must also guard non-revoked cache reads.
        using VpnDeviceIdentity identity = await identities.LoadOrCreateAsync(cancellationToken);
        VpnPolicySnapshot? cached = await cache.LoadAsync(cancellationToken);
        // The with-expression returns a copy flagged as offline-cached; the stored snapshot itself
        // is not modified.
        if (IsUsableCachedSnapshot(cached, identity, DateTimeOffset.UtcNow)) return new(VpnPolicyState.Ready, cached! with { FromOfflineCache = true });
        // A null, expired, foreign or profile-count-invalid cache triggers a full refresh, which
        // loads the identity again.
        return await RefreshAsync(cancellationToken);
    }

    public async Task<VpnPolicyResult> RefreshAsync(CancellationToken cancellationToken, bool validateProfileContents = false)
    {
        using VpnDeviceIdentity identity = await identities.LoadOrCreateAsync(cancellationToken);
        // Authorization must precede cache clearing: the Service fences outstanding authenticated helper actions,
        // returns boundedly while broker owns any active connection, and the UI offers an explicit cancel.
        if (service is not null)
        {
            // A tunnel that is resolving, recovering or cancelling ends the refresh as Failed
            // before any sync and leaves the local cache as it was; other service errors propagate
            // to the caller.
            try { await service.ClearPolicySnapshotAsync(cancellationToken); }
            catch (VpnServiceClientException exception) when (exception.ErrorCode is VpnServiceErrorCodes.TunnelResolving or VpnServiceErrorCodes.TunnelRecovering or VpnServiceErrorCodes.TunnelCancelling)
            { return new(VpnPolicyState.Failed, ErrorCode: exception.ErrorCode); }
        }
        VpnControlPlaneSyncResponse sync;
        // Only 401 is handled here; other control-plane exceptions propagate and leave the cache
        // untouched.
        try { sync = await controlPlane.SyncAsync(identity, cancellationToken); }
        catch (VpnControlPlaneClientException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The control plane does not know this Device key yet: the device must be enrolled first.
            await cache.ClearAsync(cancellationToken);
            return new(VpnPolicyState.EnrollmentRequired);
        }
        // A 403 reply arrives here as a normal sync response, so its statuses decide the state.
        VpnPolicyState? nonReadyState = ResolveNonReadyState(sync);
        if (nonReadyState is { } state)
        {
            // Clearing stops a later offline load from reviving a policy the server is not
            // currently granting.
            await cache.ClearAsync(cancellationToken);
            return new(state);
        }
        try
        {
            VpnPolicySnapshot verified = await CreateVerifiedSnapshotAsync(sync, identity, validateProfileContents, cancellationToken);
            // Saved only after verification has succeeded, so the cache never holds an unverified
            // snapshot.
            await cache.SaveAsync(verified, cancellationToken);
            return new(VpnPolicyState.Ready, verified);
        }
        catch (VpnPolicyContractException)
        {
            // Every contract violation maps to the single BadPolicy error code.
            await cache.ClearAsync(cancellationToken);
            return new(VpnPolicyState.BadPolicy, ErrorCode: "VpnPolicyBad");
        }
        catch (VpnProfileContentException exception)
        {
            await cache.ClearAsync(cancellationToken);
            return new(VpnPolicyState.Failed, ErrorCode: exception.ErrorCode);
        }
        catch (VpnServiceClientException exception)
        {
            await cache.ClearAsync(cancellationToken);
            return new(VpnPolicyState.Failed, ErrorCode: exception.ErrorCode);
        }
    }

    /// <summary>
    /// Disabled on either device or user wins over WaitingForApproval; e.g. a WaitingForApproval
    /// device with a Disabled user gives Disabled. Null, meaning ready, needs the flag true and the
    /// state Ready, case-insensitively; anything else is GettingConfiguration.
    /// </summary>
    private static VpnPolicyState? ResolveNonReadyState(VpnControlPlaneSyncResponse sync) =>
        string.Equals(sync.DeviceStatus, "Disabled", StringComparison.OrdinalIgnoreCase) || string.Equals(sync.UserStatus, "Disabled", StringComparison.OrdinalIgnoreCase) ? VpnPolicyState.Disabled
        : string.Equals(sync.DeviceStatus, "WaitingForApproval", StringComparison.OrdinalIgnoreCase) ? VpnPolicyState.WaitingForApproval
        : sync.ConfigurationReady && string.Equals(sync.ConfigurationState, "Ready", StringComparison.OrdinalIgnoreCase) ? null : VpnPolicyState.GettingConfiguration;

    /// <summary>
    /// Expiry is strict: a snapshot whose ValidUntil equals now is rejected. The device identifier
    /// must match ordinally.
    /// </summary>
    private static bool IsUsableCachedSnapshot(VpnPolicySnapshot? snapshot, VpnDeviceIdentity identity, DateTimeOffset now) =>
        snapshot is not null && snapshot.ValidUntil > now
        && string.Equals(snapshot.DeviceIdentifier, identity.DeviceIdentifier, StringComparison.Ordinal)
        // A ready profile-less Policy cannot be reconnected and would permanently mask redistributed MyProfiles.
        && snapshot.Profiles.Count is > 0 and <= MaximumProfiles;

    /// <summary>
    /// Normalizes each engine name and rejects the whole list on a bad engine, empty ID, revision
    /// below 1, blank or over-200-character name, blank hash, or repeated ID.
    /// </summary>
    private static Dictionary<Guid, VpnPolicyProfileManifest> ToUniqueProfiles(IReadOnlyList<VpnPolicyProfileManifest> profiles)
    {
        var result = new Dictionary<Guid, VpnPolicyProfileManifest>();
        foreach (VpnPolicyProfileManifest profile in profiles)
        {
            string engine;
            try { engine = VpnEngines.Normalize(profile.Engine); }
            catch (ArgumentException) { throw InvalidPolicy(); }
            if (profile.ProfileId == Guid.Empty || profile.Revision < 1 || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 200 || string.IsNullOrWhiteSpace(profile.SourceUrlSha256) || !result.TryAdd(profile.ProfileId, profile))
            {
                throw InvalidPolicy();
            }
            // TryAdd above stored the raw entry; this replaces it with the normalized engine.
            result[profile.ProfileId] = profile with { Engine = engine };
        }
        return result;
    }

    /// <summary>
    /// Strings compare ordinally, so a case difference in name, hash or engine counts as a changed
    /// manifest.
    /// </summary>
    private static bool ManifestEquals(VpnPolicyProfileManifest left, VpnPolicyProfileManifest right) =>
        left.ProfileId == right.ProfileId && left.Revision == right.Revision
        && string.Equals(left.Name, right.Name, StringComparison.Ordinal)
        && string.Equals(left.SourceUrlSha256, right.SourceUrlSha256, StringComparison.Ordinal)
        && string.Equals(left.Engine, right.Engine, StringComparison.Ordinal);

    private static void ValidateOpenVpnCredentials(string username, string pin)
    {
        // Usernames are capped at 1024 characters and PINs at 4096; a NUL, CR or LF in either
        // rejects the policy.
        if (username.Length > 1024 || pin.Length > MaximumSourceUrlCharacters || username.Any(static character => character is '\0' or '\r' or '\n') || pin.Any(static character => character is '\0' or '\r' or '\n'))
        {
            throw InvalidPolicy();
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the expected hash is not valid base64url.
    /// </summary>
    private static bool FixedTimeHashEquals(string sourceUrl, string expectedBase64Url)
    {
        byte[] expected;
        try { expected = Base64UrlDecode(expectedBase64Url); }
        catch (FormatException) { return false; }
        byte[] actual = SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl));
        // FixedTimeEquals takes the same time wherever the bytes differ.
        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static byte[] Base64UrlDecode(string value)
    {
        // Only ASCII letters, digits, '-' and '_' pass, so a padded value with '=' is rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))) throw new FormatException();
        string standard = value.Replace('-', '+').Replace('_', '/');
        // Unpadded base64 leaves remainder 2 or 3; e.g. 43 characters for a 32-byte SHA-256 digest
        // give remainder 3 and one '='. Remainder 1 cannot encode whole bytes.
        string padding = (standard.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException()
        };
        return Convert.FromBase64String(standard + padding);
    }

    private static VpnPolicyContractException InvalidPolicy() => new();

    /// <summary>
    /// Private, so only this class raises it, and RefreshAsync turns it into BadPolicy.
    /// </summary>
    private sealed class VpnPolicyContractException : Exception;
}
