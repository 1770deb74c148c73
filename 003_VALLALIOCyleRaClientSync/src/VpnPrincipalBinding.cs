using System.Security.Cryptography;
using System.Text;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Binds the Device key to the signed-in Entra principal, so another user on the same Windows profile gets a new key.</summary>
public static class VpnPrincipalBinding
{
    public static string CreateFingerprint(string objectId)
    {
        if (string.IsNullOrWhiteSpace(objectId)) throw new ArgumentException("A signed-in principal is required.", nameof(objectId));
        string normalized = Guid.TryParse(objectId.Trim(), out Guid id) ? id.ToString("D") : objectId.Trim().ToLowerInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("VALLALIO.CyleRa.Vpn.Principal.v1:" + normalized)));
    }

    public static bool RequiresIdentityRotation(string? storedFingerprint, string currentFingerprint) =>
        storedFingerprint is null
        || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedFingerprint), Encoding.UTF8.GetBytes(currentFingerprint));
}
