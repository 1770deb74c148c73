/*
 * Immutable records describing a VPN connection check, a timestamped result that holds a list of
 * per-step outcomes.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnConnectionCheckStep(
    string Code,
    bool Success,
    bool Required,
    long DurationMs,
    string Detail);

public sealed record VpnConnectionCheckResult(
    DateTimeOffset CheckedAtUtc,
    bool Success,
    string Status,
    string Engine,
    Guid? ActiveProfileId,
    IReadOnlyList<VpnConnectionCheckStep> Steps,
    string? FailureCode);
