/*
 * Holds pure decision functions that map VPN tunnel state, policy and busy flags to UI choices.
 * They decide which notification a state change earns, what the connect button shows and whether
 * it is clickable, and whether a profile can be picked or switched. Nothing here holds state, so
 * callers must track the previous tunnel state themselves.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnConnectionButtonState(VpnConnectionAction Action, bool IsEnabled, bool IsBusy);

public static class VpnTransitionNotificationPolicy
{
    public static VpnTransitionNotification Resolve(VpnTunnelState? previous, VpnTunnelState current)
    {
        // A null previous state means there was no earlier observation. Together with an unchanged
        // state, it never raises a notification.
        if (previous is null || previous == current)
        {
            return VpnTransitionNotification.None;
        }

        if (current == VpnTunnelState.Connected)
        {
            return VpnTransitionNotification.Connected;
        }

        // Only a disconnect that went through Disconnecting counts as user-requested.
        if (current == VpnTunnelState.Disconnected && previous == VpnTunnelState.Disconnecting)
        {
            return VpnTransitionNotification.Disconnected;
        }

        // Going straight from Connected to Disconnected or Failed counts as unexpected. Other
        // changes, such as Connecting to Failed, raise no notification.
        return previous == VpnTunnelState.Connected
            && current is VpnTunnelState.Disconnected or VpnTunnelState.Failed
            ? VpnTransitionNotification.UnexpectedlyDisconnected
            : VpnTransitionNotification.None;
    }
}

public static class VpnConnectionPresentation
{
    public static VpnConnectionButtonState Resolve(
        VpnPolicyState policyState,
        bool hasProfile,
        VpnTunnelState tunnelState,
        bool operationInProgress)
    {
        // While Connecting, the button already offers Disconnect, but the transition check below
        // keeps it disabled.
        VpnConnectionAction action = tunnelState is VpnTunnelState.Connected or VpnTunnelState.Connecting
            ? VpnConnectionAction.Disconnect
            : VpnConnectionAction.Connect;
        bool transitionInProgress = tunnelState is VpnTunnelState.Connecting or VpnTunnelState.Disconnecting;
        // Disconnect is enabled only when fully connected. Connect defers to the policy rules, and
        // any running operation or transition disables both.
        bool enabled = !operationInProgress
            && !transitionInProgress
            && (action == VpnConnectionAction.Disconnect
                ? tunnelState == VpnTunnelState.Connected
                : VpnPresentationRules.CanConnect(policyState, hasProfile, tunnelState));

        return new VpnConnectionButtonState(action, enabled, operationInProgress || transitionInProgress);
    }
}

public static class VpnProfileSelectionPresentation
{
    public static bool CanSelectProfile(bool hasProfile, VpnTunnelState tunnelState, bool operationInProgress) =>
        hasProfile
        && !operationInProgress
        && tunnelState is not VpnTunnelState.Connecting and not VpnTunnelState.Disconnecting;

    /// <summary>
    /// A switch happens only on a live connection whose active profile differs from a real
    /// selection. For example, a null active id with any non-empty selection returns true.
    /// </summary>
    public static bool ShouldSwitchProfile(
        VpnTunnelState tunnelState,
        Guid? activeProfileId,
        Guid selectedProfileId,
        bool operationInProgress) =>
        selectedProfileId != Guid.Empty
        && !operationInProgress
        && tunnelState == VpnTunnelState.Connected
        && activeProfileId != selectedProfileId;
}
