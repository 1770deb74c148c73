/*
 * Loads or creates this device's VPN identity, which is a Windows CNG signing key plus a JSON
 * metadata file naming it. The single entry point checks the stored metadata and that its key
 * still exists, and reuses them unless the bound principal requires rotation. Otherwise it creates
 * a new key and metadata, replaces the file through a temporary copy, and only then deletes the
 * previous key. A failed creation removes the temporary file and the new key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

public sealed class VpnDeviceIdentityStore : IVpnDeviceIdentityStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly string _metadataPath;
    /// <summary>
    /// When null, no fingerprint is computed and any valid stored identity is reused.
    /// </summary>
    private readonly Func<string>? _principalObjectIdProvider;

    public VpnDeviceIdentityStore(string? dataDirectory = null)
    {
        // The default location is the user's local application data under VALLALIO.CyleRa\Vpn.
        var directory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa", "Vpn");
        _metadataPath = Path.Combine(directory, "device-identity.json");
    }

    public VpnDeviceIdentityStore(Func<string> principalObjectIdProvider, string? dataDirectory = null)
        : this(dataDirectory)
    {
        _principalObjectIdProvider = principalObjectIdProvider ?? throw new ArgumentNullException(nameof(principalObjectIdProvider));
    }

    public async Task<VpnDeviceIdentity> LoadOrCreateAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("CyleRa VPN device identity requires Windows CNG.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_metadataPath)
            ?? throw new InvalidOperationException("VPN identity path is invalid."));
        var principalFingerprint = _principalObjectIdProvider is null
            ? null
            : VpnPrincipalBinding.CreateFingerprint(_principalObjectIdProvider());
        string? previousKeyName = null;

        if (File.Exists(_metadataPath))
        {
            try
            {
                await using var input = File.OpenRead(_metadataPath);
                var metadata = await JsonSerializer.DeserializeAsync<Metadata>(input, JsonOptions, cancellationToken);
                // Invalid or dangling metadata, including a key no longer present in the provider,
                // is thrown here so the catch below reports it as unavailable instead of creating
                // a new identity.
                if (metadata is null
                    || string.IsNullOrWhiteSpace(metadata.DeviceIdentifier)
                    || metadata.DeviceIdentifier.Length > 128
                    || string.IsNullOrWhiteSpace(metadata.InstallationId)
                    || metadata.InstallationId.Length > 128
                    || metadata.KeyId == Guid.Empty
                    || string.IsNullOrWhiteSpace(metadata.KeyName)
                    || metadata.KeyName.Length > 200
                    || !CngKey.Exists(metadata.KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                {
                    throw new InvalidOperationException();
                }

                // Rotation falls through to creation, with the old key name kept for deletion.
                if (principalFingerprint is null
                    || !VpnPrincipalBinding.RequiresIdentityRotation(
                        metadata.PrincipalFingerprint,
                        principalFingerprint))
                {
                    var existingKey = CngKey.Open(metadata.KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
                    return new VpnDeviceIdentity(
                        metadata.DeviceIdentifier,
                        metadata.InstallationId,
                        metadata.KeyId,
                        new ECDsaCng(existingKey));
                }

                previousKeyName = metadata.KeyName;
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException
                or CryptographicException or InvalidOperationException or ArgumentException)
            {
                // The filter also catches the validation failure thrown above, so every load
                // problem surfaces as one generic error.
                throw new InvalidOperationException("CyleRa VPN device identity is unavailable.");
            }
        }

        // The key name is the prefix plus the time-ordered GUID's 32 hex digits without dashes.
        var keyId = Guid.CreateVersion7();
        var keyName = $"VALLALIOCyleRa.Vpn.Device.{keyId:N}";
        var temporaryPath = _metadataPath + ".tmp";
        CngKey? key = null;
        try
        {
            // The key is non-exportable and signing-only, so its private half cannot be exported
            // from the provider.
            key = CngKey.Create(
                CngAlgorithm.ECDsaP256,
                keyName,
                new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    KeyUsage = CngKeyUsages.Signing
                });
            // The device identifier is the prefix plus 8 random bytes written as 16 lowercase hex
            // characters, and the installation identifier is the prefix plus a random GUID's 32
            // hex digits.
            var metadata = new Metadata(
                "cylera-vpn-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                $"cylera-install-{Guid.NewGuid():N}",
                keyId,
                keyName,
                principalFingerprint);
            // Writing a side file and then moving it over the real path means the real path holds
            // either the old metadata or the complete new metadata.
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken);
            File.Move(temporaryPath, _metadataPath, overwrite: true);
            // Deleting the old key only after the file swap leaves the previous identity intact if
            // any earlier step fails.
            RetirePreviousKey(previousKeyName);
            return new VpnDeviceIdentity(
                metadata.DeviceIdentifier,
                metadata.InstallationId,
                keyId,
                new ECDsaCng(key));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged after the same cleanup, so callers can tell it
            // apart from a failure.
            CleanupFailedCreation(key, temporaryPath);
            throw;
        }
        catch
        {
            CleanupFailedCreation(key, temporaryPath);
            // Other failures become one generic error.
            throw new InvalidOperationException("CyleRa VPN device identity creation failed.");
        }
    }

    private static void RetirePreviousKey(string? keyName)
    {
        // This is null on first creation, when no earlier key was bound.
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return;
        }

        try
        {
            if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                return;
            }

            using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            key.Delete();
        }
        catch (CryptographicException)
        {
            // The new identity is already authoritative. Leave lock-protected old software material
            // to Windows cleanup instead of silently reusing a scope-mismatched key.
        }
    }

    private static void CleanupFailedCreation(CngKey? key, string temporaryPath)
    {
        try
        {
            // An IOException while deleting the temp file is ignored so that the key is still
            // removed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (IOException)
        {
        }
        if (key is null)
        {
            return;
        }
        try
        {
            // Delete removes the persisted key, and Dispose afterwards releases the handle either
            // way.
            key.Delete();
        }
        catch (CryptographicException)
        {
        }
        key.Dispose();
    }

    /// <summary>
    /// A file written without the fingerprint field reads back with it null.
    /// </summary>
    private sealed record Metadata(
        string DeviceIdentifier,
        string InstallationId,
        Guid KeyId,
        string KeyName,
        string? PrincipalFingerprint = null);
}
