/*
 * Describes the reporting device: host, OS, architecture, client version, user domain and its
 * network adapters.
 */
namespace VALLALIO.CyleRa.Client.Vpn;

public sealed record VpnDiagnosticDevice(
    string Hostname,
    string OsVersion,
    string Architecture,
    string ClientVersion,
    string UserDomain,
    IReadOnlyList<VpnDiagnosticAdapter> Adapters);
