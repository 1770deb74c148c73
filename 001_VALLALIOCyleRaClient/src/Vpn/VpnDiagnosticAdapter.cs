/*
 * Describes one network adapter by name, type, status, addresses, gateways and DNS servers.
 */
namespace VALLALIO.CyleRa.Client.Vpn;

public sealed record VpnDiagnosticAdapter(
    string Name,
    string Type,
    string Status,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);
