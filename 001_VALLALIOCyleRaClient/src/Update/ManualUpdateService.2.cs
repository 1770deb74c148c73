using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Update;

/// <summary>
/// The manual update: reads the channel manifest, checks its publisher signature, downloads the
/// installer with its SHA-256 and Authenticode signature verified, and starts it once this process
/// has exited.
/// </summary>
public sealed class ManualUpdateService : IDisposable
{
    private readonly UpdateConfiguration _configuration;
    private readonly Version _currentVersion;
    private readonly int _currentBuild;
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public ManualUpdateService(UpdateConfiguration configuration, Version currentVersion, int currentBuild)
    {
        _configuration = configuration;
        _currentVersion = currentVersion;
        _currentBuild = currentBuild;
    }

    public bool IsEnabled => _configuration.Enabled;

    public async Task<CheckedManualUpdate> CheckAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
    {
        if (!IsEnabled) throw new InvalidOperationException("The update channel is disabled.");
        progress?.Report(10);
        var manifest = await ReadLimitedAsync(new Uri(_configuration.ManifestUrl), ManualUpdatePolicy.MaximumManifestBytes, null, cancellationToken);
        progress?.Report(50);
        if (_configuration.RequirePublisherSignature)
        {
            var signature = await ReadLimitedAsync(new Uri(_configuration.ManifestSignatureUrl), ManualUpdatePolicy.MaximumSignatureBytes, null, cancellationToken);
            VerifyManifestSignature(manifest, signature, _configuration.SignerPublicKeySha256);
        }
        progress?.Report(80);
        var parsed = ManualUpdatePolicy.ParseManifest(
            manifest,
            _configuration.AllowedHost,
            _configuration.AllowedPathPrefix,
            _configuration.AllowedPort);
        var decision = ManualUpdatePolicy.Decide(_currentVersion, _currentBuild, parsed);
        progress?.Report(100);
        return new CheckedManualUpdate(parsed, decision);
    }

    /// <summary>Downloads the installer into the user's temporary folder and returns its path once every check passed.</summary>
    public async Task<string> DownloadVerifiedInstallerAsync(
        CheckedManualUpdate update,
        CancellationToken cancellationToken,
        IProgress<int>? progress = null)
    {
        if (update.Decision.Availability != ManualUpdateAvailability.UpdateAvailable)
            throw new InvalidOperationException("No newer version is available.");
        var uri = update.Manifest.InstallerUri;
        ManualUpdatePolicy.ValidateHttpsUri(uri, _configuration.AllowedHost, _configuration.AllowedPathPrefix, _configuration.AllowedPort);
        var folder = Path.Combine(Path.GetTempPath(), "VALLALIO.CyleRa", "Updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(uri.AbsolutePath));
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await ReadLimitedAsync(uri, ManualUpdatePolicy.MaximumInstallerBytes, async (chunk, total, read) =>
                {
                    hash.AppendData(chunk.Span);
                    await file.WriteAsync(chunk, cancellationToken);
                    if (total > 0) progress?.Report((int)(95 * read / total));
                }, cancellationToken);
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(actual),
                    System.Text.Encoding.ASCII.GetBytes(update.Manifest.InstallerSha256)))
                throw new CryptographicException("The installer does not match the signed SHA-256.");
            if (_configuration.RequirePublisherSignature)
                AuthenticodeVerifier.Verify(path, _configuration.SignerPublicKeySha256);
            else
                AuthenticodeVerifier.GetVerifiedSigner(path).Dispose();
            progress?.Report(100);
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Starts a hidden waiter that runs the installer after this process has exited.</summary>
    public static bool LaunchInstallerAfterCurrentProcessExit(string installerPath)
    {
        if (!File.Exists(installerPath)) return false;
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            $"Start-Process -FilePath '{installerPath.Replace("'", "''")}'";
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script }
        };
        using var process = Process.Start(startInfo);
        return process is not null;
    }

    /// <summary>The signer's public key must hash (SHA-256 of its SubjectPublicKeyInfo) to the configured pin.</summary>
    public static void VerifyCertificate(X509Certificate2 signer, string expectedSpkiSha256)
    {
        var actual = Convert.ToHexString(SHA256.HashData(signer.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(actual),
                System.Text.Encoding.ASCII.GetBytes(expectedSpkiSha256)))
            throw new CryptographicException("The update is not signed by the configured publisher.");
    }

    public void Dispose() => _client.Dispose();

    /// <summary>The manifest signature is a detached CMS signature whose signer carries the pinned key.</summary>
    private static void VerifyManifestSignature(byte[] manifest, byte[] signature, string expectedSpkiSha256)
    {
        var cms = new SignedCms(new ContentInfo(manifest), detached: true);
        cms.Decode(signature);
        if (cms.SignerInfos.Count != 1 || cms.SignerInfos[0].Certificate is not { } signer)
            throw new CryptographicException("The update manifest must have exactly one signer.");
        cms.CheckSignature(verifySignatureOnly: true);
        VerifyCertificate(signer, expectedSpkiSha256);
    }

    private async Task<byte[]> ReadLimitedAsync(
        Uri uri,
        long maximumBytes,
        Func<ReadOnlyMemory<byte>, long, long, ValueTask>? onChunk,
        CancellationToken cancellationToken)
    {
        using var response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        if (total > maximumBytes) throw new InvalidDataException("The update download is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        long read = 0;
        int count;
        while ((count = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            read += count;
            if (read > maximumBytes) throw new InvalidDataException("The update download is too large.");
            if (onChunk is null) buffer.Write(chunk, 0, count);
            else await onChunk(chunk.AsMemory(0, count), total, read);
        }

        return buffer.ToArray();
    }
}
