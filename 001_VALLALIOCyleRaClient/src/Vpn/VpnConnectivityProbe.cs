/*
 * Holds one connectivity check's outcome, time, observed WAN IP, duration in milliseconds and
 * failure code.
 */
namespace VALLALIO.CyleRa.Client.Vpn;

public sealed record VpnConnectivityProbe(
    bool Success,
    DateTimeOffset CheckedAtUtc,
    string? ObservedWanIp,
    long DurationMs,
    string? FailureCode);
