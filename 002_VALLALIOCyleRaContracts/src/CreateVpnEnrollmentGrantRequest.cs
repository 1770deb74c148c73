/*
 * Request record for a VPN enrollment grant, carrying operation, installation and device details
 * plus a public key as algorithm name and Base64 SPKI text.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record CreateVpnEnrollmentGrantRequest(
    Guid OperationId,
    string InstallationId,
    string DeviceIdentifier,
    string Hostname,
    string OsName,
    string OsVersion,
    string ClientVersion,
    string PublicKeyAlgorithm,
    string PublicKeySpkiBase64);
