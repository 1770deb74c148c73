/*
 * Immutable records reporting VPN service runtime status, with traffic and resource counters and
 * an optional recovery-event history.
 */
namespace VALLALIO.CyleRa.Client.Sync;

using System.Text.Json;

/// <summary>
/// The first eight values are required; the rest default to the singBox engine or null.
/// </summary>
public sealed record VpnServiceStatus(
    string Version,
    bool Running,
    long ElapsedSeconds,
    long UploadedBytes,
    long DownloadedBytes,
    double CpuPercent,
    long MemoryBytes,
    string RecentLogs,
    string Engine = "singBox",
    Guid? ActiveProfileId = null,
    string? LastError = null,
    string? RecoveryState = null,
    VpnRecoveryEvent[]? RecoveryEvents = null,
    JsonElement? Diagnostics = null,
    string[]? Warnings = null);

public sealed record VpnRecoveryEvent(
    Guid Id,
    DateTimeOffset AtUtc,
    string Reason,
    string Status);
