/*
 * Verifies a downloaded file's Authenticode signature and extracts its signing certificate.
 * GetVerifiedSigner passes a marshalled file-info structure to WinVerifyTrust to check the
 * signature and revocation, and reads the signer certificate from the file only if that check
 * succeeds. Verify then hands that certificate and the expected SPKI SHA-256 value to
 * ManualUpdateService.VerifyCertificate, and disposes the certificate afterwards.
 * CheckedManualUpdate pairs a manifest with the decision reached for it.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Update;

public sealed record CheckedManualUpdate(ManualUpdateManifest Manifest, ManualUpdateDecision Decision);

internal static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [Flags]
    private enum WinTrustDataProviderFlags : uint { CacheOnlyUrlRetrieval = 0x1000, SaferFlag = 0x100, RevocationCheckChainExcludeRoot = 0x80 }
    private enum WinTrustDataStateAction : uint { Verify = 1, Close = 2 }
    private enum WinTrustDataUiChoice : uint { None = 2 }
    private enum WinTrustDataRevocationChecks : uint { WholeChain = 1 }
    private enum WinTrustDataUnionChoice : uint { File = 1 }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoStructure
    {
        public uint StructureSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructureSize; public nint PolicyCallbackData; public nint SipClientData;
        public WinTrustDataUiChoice UiChoice; public WinTrustDataRevocationChecks RevocationChecks; public WinTrustDataUnionChoice UnionChoice;
        public nint FileInfo; public WinTrustDataStateAction StateAction; public nint StateData; public nint UrlReference;
        public WinTrustDataProviderFlags ProviderFlags; public uint UiContext; public nint SignatureSettings;
        /// <summary>
        /// Sets the size WinTrust checks, suppresses all UI, checks revocation along the chain
        /// except the root, and selects file verification; StateAction starts as Verify so the
        /// first call performs the check.
        /// </summary>
        public WinTrustData(nint fileInfo) { StructureSize = (uint)Marshal.SizeOf<WinTrustData>(); UiChoice = WinTrustDataUiChoice.None; RevocationChecks = WinTrustDataRevocationChecks.WholeChain; UnionChoice = WinTrustDataUnionChoice.File; FileInfo = fileInfo; StateAction = WinTrustDataStateAction.Verify; ProviderFlags = WinTrustDataProviderFlags.RevocationCheckChainExcludeRoot; }
    }
    /// <summary>
    /// Owns two unmanaged blocks, the UTF-16 path and the FileInfoStructure that points to it; both
    /// must stay alive until every WinVerifyTrust call that uses Pointer has returned, which is why
    /// Dispose runs only at the end of GetVerifiedSigner.
    /// </summary>
    private sealed class WinTrustFileInfo : IDisposable
    {
        public WinTrustFileInfo(string path)
        {
            var value = new FileInfoStructure { StructureSize = (uint)Marshal.SizeOf<FileInfoStructure>(), FilePath = Marshal.StringToCoTaskMemUni(path) };
            Pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<FileInfoStructure>());
            Marshal.StructureToPtr(value, Pointer, false);
        }
        public nint Pointer { get; }
        /// <summary>
        /// Reads the path pointer back from the unmanaged copy so that both blocks are freed, the
        /// string first.
        /// </summary>
        public void Dispose() { Marshal.FreeCoTaskMem(Marshal.PtrToStructure<FileInfoStructure>(Pointer).FilePath); Marshal.FreeCoTaskMem(Pointer); }
    }
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WinTrustData data);

    public static void Verify(string filePath, string expectedSpkiSha256)
    {
        // The using disposes the signer even when VerifyCertificate throws.
        using var signer = GetVerifiedSigner(filePath);
        ManualUpdateService.VerifyCertificate(signer, expectedSpkiSha256);
    }

    /// <summary>Сначала проверяет Authenticode цепочку к доверенному корню, затем возвращает подписчика</summary>
    internal static X509Certificate2 GetVerifiedSigner(string filePath)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Authenticode verification requires Windows.");
        using var fileInfo = new WinTrustFileInfo(filePath);
        var trustData = new WinTrustData(fileInfo.Pointer);
        var actionId = GenericVerifyV2;
        var result = WinVerifyTrust(nint.Zero, ref actionId, ref trustData);
        // The second call with Close releases the state WinTrust kept from the verify call; it
        // runs before the result is checked, so the state is released on failure too.
        trustData.StateAction = WinTrustDataStateAction.Close;
        WinVerifyTrust(nint.Zero, ref actionId, ref trustData);
        // Any nonzero status, for example from an unsigned or revoked file, becomes a
        // Win32Exception that carries that code.
        if (result != 0) throw new Win32Exception(result, "Authenticode verification failed.");
        // WinTrust доверяет системному хранилищу. Строим корректный immutable-объект и для него проверяем публичный ключ SPKI
#pragma warning disable SYSLIB0057
        using var file = X509Certificate.CreateFromSignedFile(filePath);
        // Exporting and reloading turns the legacy X509Certificate into a standalone
        // X509Certificate2 that the caller owns and must dispose; the temporary file certificate
        // is disposed here.
        return X509CertificateLoader.LoadCertificate(file.Export(X509ContentType.Cert));
#pragma warning restore SYSLIB0057
    }
}
