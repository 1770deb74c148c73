namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>A refusal reported by the local VPN Service, carried as its snake_case error code.</summary>
public sealed class VpnServiceClientException(string errorCode) : Exception(errorCode)
{
    public string ErrorCode { get; } = errorCode;
}

public static class VpnServiceErrorCodes
{
    public const string TunnelResolving = "tunnel_resolving";
    public const string TunnelRecovering = "tunnel_recovering";
    public const string TunnelCancelling = "tunnel_cancelling";
}
