/*
 * Keeps a VPN policy snapshot on disk, encrypted with Windows DPAPI for the current user plus an
 * extra entropy value, so it can be read back only under that user account. Loading treats a file
 * that is unreadable, empty, oversized, undecryptable or unparsable as absent: it deletes the file
 * and returns null. Saving writes to a temporary file that is then moved over the cache, and the
 * plaintext and ciphertext buffers are zeroed afterwards. Every public method throws
 * PlatformNotSupportedException when not on Windows.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn;

public sealed class WindowsVpnPolicyCache : IVpnPolicyCache
{
    /// <summary>
    /// 512 * 1024 = 524288 bytes; this limit applies to the encrypted file, to the decrypted JSON
    /// and to the serialized snapshot before saving.
    /// </summary>
    internal const int MaximumCacheBytes = 512 * 1024;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VALLALIO.CyleRa.Vpn.PolicyCache.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public WindowsVpnPolicyCache(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VALLALIO.CyleRa", "Vpn");
        _path = Path.Combine(directory, "policy-cache.v1.dpapi");
    }

    public async Task<VpnPolicySnapshot?> LoadAsync(CancellationToken cancellationToken)
    {
        EnsureWindows();
        if (!File.Exists(_path)) return null;
        try
        {
            var file = new FileInfo(_path);
            // The size is checked before reading, so an empty or oversized file is rejected
            // without loading it; the throw lands in the catch below, which clears the file.
            if (file.Length is < 1 or > MaximumCacheBytes)
                throw new CryptographicException();
            var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken);
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                if (plain.Length is < 1 or > MaximumCacheBytes)
                    throw new JsonException();
                return JsonSerializer.Deserialize<VpnPolicySnapshot>(plain, JsonOptions)
                    ?? throw new JsonException();
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Cancellation has already been rethrown above; the cleanup uses
            // CancellationToken.None so the bad file is still deleted if the caller's token is
            // cancelled.
            await ClearAsync(CancellationToken.None);
            return null;
        }
    }

    public async Task SaveAsync(VpnPolicySnapshot snapshot, CancellationToken cancellationToken)
    {
        EnsureWindows();
        ArgumentNullException.ThrowIfNull(snapshot);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("VPN policy cache path is invalid."));
        // The stored copy always has FromOfflineCache set to false, whatever the caller passed in.
        var cached = snapshot with { FromOfflineCache = false };
        var plain = JsonSerializer.SerializeToUtf8Bytes(cached, JsonOptions);
        if (plain.Length > MaximumCacheBytes)
            throw new InvalidOperationException("VPN policy cache is too large.");
        byte[]? protectedBytes = null;
        var temporary = _path + ".tmp";
        try
        {
            protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken);
            // Moving the finished temporary file over the cache replaces it in one step, so a
            // failed or cancelled write leaves the previous cache in place.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
            // Removes a leftover temporary file when the write or the move failed; IOException on
            // delete is ignored so it does not replace the exception already in flight.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        EnsureWindows();
        cancellationToken.ThrowIfCancellationRequested();
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("CyleRa VPN policy cache requires Windows DPAPI.");
    }
}
