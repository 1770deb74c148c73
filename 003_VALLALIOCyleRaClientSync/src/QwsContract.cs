using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The native QWS single sign-on contract shared by both clients: the known entries, the permission
/// module and role each one expects, and the lifetime a bootstrap code may claim.
/// </summary>
public static class QwsContract
{
    public const string ContractVersion = "qws-native-sso/1";

    /// <summary>Random bytes of the QWS client nonce; also the shortest bootstrap code accepted.</summary>
    public const int BootstrapNonceBytes = 32;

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

    /// <summary>
    /// The server's answer fits the request: contract, entry, role, a session, an acceptable expiry
    /// and a plausible code. A tolerated clock skew is logged.
    /// </summary>
    public static bool IsAcceptableBootstrap(CreateQwsBootstrapResponse response, string entry)
    {
        var observedAtUtc = DateTimeOffset.UtcNow;
        TryResolveEntry(entry, out _, out var expectedRole);
        var expiryAcceptable = IsBootstrapExpiryAcceptable(response.ExpiresAtUtc, observedAtUtc);
        if (expiryAcceptable && !IsBootstrapExpiryWithinStrictWindow(response.ExpiresAtUtc, observedAtUtc))
            QwsLaunchDiagnostics.Write("bootstrap-clock-skew-tolerated");
        return !(response.ContractVersion != ContractVersion ||
            response.Entry != entry ||
            response.Role != expectedRole ||
            response.NativeSessionId == Guid.Empty ||
            !expiryAcceptable ||
            string.IsNullOrWhiteSpace(response.BootstrapCode) ||
            response.BootstrapCode.Length is < BootstrapNonceBytes or > 4096);
    }
}
