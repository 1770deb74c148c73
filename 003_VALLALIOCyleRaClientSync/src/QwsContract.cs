namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The native QWS single sign-on contract shared by both clients: the known entries, the permission
/// module and role each one expects, and the lifetime a bootstrap code may claim.
/// </summary>
public static class QwsContract
{
    public const string ContractVersion = "qws-native-sso/1";

    /// <summary>The longest lifetime the server may give a bootstrap code.</summary>
    public static readonly TimeSpan BootstrapLifetime = TimeSpan.FromMinutes(2);

    /// <summary>Clock difference between client and server that is tolerated, but logged.</summary>
    public static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromSeconds(30);

    public static bool TryResolveEntry(string? entry, out string permissionModule, out string role)
    {
        (permissionModule, role) = entry switch
        {
            "treasury" => ("qws-treasury", "treasury"),
            "legal" => ("qws-legal", "legal"),
            _ => (string.Empty, string.Empty)
        };
        return permissionModule.Length != 0;
    }

    /// <summary>The code has not expired and claims no longer life than allowed, skew tolerated.</summary>
    public static bool IsBootstrapExpiryAcceptable(DateTimeOffset expiresAtUtc, DateTimeOffset observedAtUtc) =>
        expiresAtUtc > observedAtUtc - ClockSkewTolerance &&
        expiresAtUtc <= observedAtUtc + BootstrapLifetime + ClockSkewTolerance;

    /// <summary>The same check with no skew: false means the clocks differ but the code is still accepted.</summary>
    public static bool IsBootstrapExpiryWithinStrictWindow(DateTimeOffset expiresAtUtc, DateTimeOffset observedAtUtc) =>
        expiresAtUtc > observedAtUtc &&
        expiresAtUtc <= observedAtUtc + BootstrapLifetime;
}
