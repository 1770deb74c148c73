/*
 * Enumerations shared by the VPN code: connection actions, policy and tunnel states, and
 * transition notifications.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public enum VpnConnectionAction
{
    Connect,
    Disconnect
}

public enum VpnPolicyState
{
    Inactive,
    RequiresReauthentication,
    EnrollmentRequired,
    EnrollmentFindUser,
    EnrollmentApproved,
    WaitingForApproval,
    GettingConfiguration,
    Ready,
    ProfileNotAuthorized,
    Deferred,
    Blocked,
    Disabled,
    BadPolicy,
    Failed
}

public enum VpnTunnelState
{
    NotInstalled,
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Busy,
    /// <summary>
    /// The tunnel coordinator shows Failed for service errors and for a stop that leaves the
    /// service running.
    /// </summary>
    Failed
}

public enum VpnTransitionNotification
{
    None,
    Connected,
    Disconnected,
    UnexpectedlyDisconnected
}
