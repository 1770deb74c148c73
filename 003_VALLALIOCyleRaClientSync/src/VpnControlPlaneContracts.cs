/*
 * Defines the records exchanged with a VPN control plane and the rules built on them. A sync
 * response carries device and user status, configuration readiness and version, a policy lease and
 * profile manifests. A policy snapshot holds published profiles with a start lease and turns a
 * chosen profile id into a start authorization. Engine strings reduce to two canonical values, and
 * presentation rules map policy and tunnel states to display and connect decisions.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnControlPlaneSyncResponse(
    string DeviceStatus,
    string UserStatus,
    string ConfigurationState,
    bool ConfigurationReady,
    long ConfigurationVersion,
    VpnSignedPolicyLease PolicyLease,
    IReadOnlyList<VpnPolicyProfileManifest> Profiles);

public sealed record VpnControlPlaneProfile(
    Guid ProfileId,
    string Name,
    long Revision,
    string SourceUrl,
    string Engine = VpnEngines.SingBox,
    string? OpenVpnUsername = null,
    string? OpenVpnPin = null)
{
    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized output; it is evaluated from Engine on
    /// each access.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOpenVpn => VpnEngines.IsOpenVpn(Engine);

    public override string ToString() =>
        $"{Name} ({ProfileId:D}, revision {Revision}, {Engine})";
}

public sealed record VpnPublishedProfile(
    Guid ProfileId,
    string Name,
    long Revision,
    string SourceUrl,
    string Engine = VpnEngines.SingBox)
{
    public override string ToString() => Name;
}

public static class VpnEngines
{
    public const string SingBox = "singBox";
    public const string OpenVpn = "openVpn";

    /// <summary>
    /// Comparison ignores case, so "OPENVPN" matches, while null or any other string gives false.
    /// </summary>
    public static bool IsOpenVpn(string? value) =>
        string.Equals(value, OpenVpn, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or empty becomes SingBox, and any casing of a known engine becomes its constant, so
    /// "SINGBOX" yields "singBox"; any other value throws.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return SingBox;
        if (string.Equals(value, SingBox, StringComparison.OrdinalIgnoreCase)) return SingBox;
        if (string.Equals(value, OpenVpn, StringComparison.OrdinalIgnoreCase)) return OpenVpn;
        throw new ArgumentException("Unsupported VPN engine.", nameof(value));
    }
}

public sealed record VpnPolicySnapshot(
    string DeviceIdentifier,
    long PolicyVersion,
    DateTimeOffset ValidUntil,
    VpnStartPolicyLease PolicyLease,
    IReadOnlyList<VpnPublishedProfile> Profiles,
    bool FromOfflineCache = false)
{
    public VpnStartAuthorization CreateStartAuthorization(Guid profileId)
    {
        // A missing id throws ArgumentException, and SingleOrDefault throws
        // InvalidOperationException if two profiles share the id.
        var profile = Profiles.SingleOrDefault(item => item.ProfileId == profileId)
            ?? throw new ArgumentException("VPN profile is not present in the signed policy snapshot.", nameof(profileId));
        return new VpnStartAuthorization(
            DeviceIdentifier, profile.ProfileId, profile.SourceUrl, PolicyLease);
    }
}

public sealed record VpnPolicyResult(
    VpnPolicyState State,
    VpnPolicySnapshot? Snapshot = null,
    string? ErrorCode = null);

public static class VpnPresentationRules
{
    public static bool PreservePolicyMessage(VpnPolicyState state) =>
        state is VpnPolicyState.EnrollmentFindUser
            or VpnPolicyState.EnrollmentApproved
            or VpnPolicyState.Deferred
            or VpnPolicyState.Blocked;

    public static bool ShowEnrollment(VpnPolicyState state) =>
        state == VpnPolicyState.EnrollmentRequired;

    /// <summary>
    /// True only when the policy is Ready, a profile exists and the tunnel is Disconnected or
    /// Failed; any other tunnel state blocks connecting.
    /// </summary>
    public static bool CanConnect(
        VpnPolicyState state,
        bool hasProfile,
        VpnTunnelState tunnelState) =>
        state == VpnPolicyState.Ready &&
        hasProfile &&
        tunnelState is VpnTunnelState.Disconnected or VpnTunnelState.Failed;
}
