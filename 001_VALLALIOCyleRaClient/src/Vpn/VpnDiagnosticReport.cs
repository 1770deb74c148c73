/*
 * Bundles one VPN diagnostic report: ID, schema version, outcome, local check, optional
 * control-plane probe, device details and service status, with both check and status types drawn
 * from the Sync namespace through the VpnContracts alias.
 */
using System.Text.Json;
using VpnContracts = VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

/// <summary>
/// Trailing parameters have defaults, so callers may omit phases, system diagnostics and
/// description, and ReportType is "VPN" unless given.
/// </summary>
public sealed record VpnDiagnosticReport(
    Guid ReportId,
    int SchemaVersion,
    DateTimeOffset CreatedAtUtc,
    bool Success,
    string? FailureCode,
    VpnContracts.VpnConnectionCheckResult LocalCheck,
    VpnConnectivityProbe? ControlPlane,
    VpnDiagnosticDevice Device,
    VpnContracts.VpnServiceStatus? Service,
    IReadOnlyList<VpnDiagnosticPhase>? Phases = null,
    string ReportType = "VPN",
    JsonElement? SystemDiagnostics = null,
    string? Description = null);
