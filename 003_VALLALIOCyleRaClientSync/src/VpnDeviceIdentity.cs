using System.Security.Cryptography;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The Device's non-roamable P-256 key with the identifiers the control plane bound to it.</summary>
public sealed class VpnDeviceIdentity(string deviceIdentifier, string installationId, Guid keyId, ECDsa key) : IDisposable
{
    public string DeviceIdentifier { get; } = deviceIdentifier;
    public string InstallationId { get; } = installationId;
    public Guid KeyId { get; } = keyId;
    public string PublicKeySpkiBase64 => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>Signs with ECDSA P-256 over SHA-256 (IEEE P1363 r||s).</summary>
    public byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256);

    public void Dispose() => key.Dispose();
}
