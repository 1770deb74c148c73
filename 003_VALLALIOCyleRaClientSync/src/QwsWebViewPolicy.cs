using System.Text;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// What a QWS module surface may load: only pages of the configured public origin, entered by
/// posting the one-time bootstrap form.
/// </summary>
public static class QwsWebViewPolicy
{
    public const string BootstrapCodeField = "bootstrap_code";
    public const string ClientNonceField = "client_nonce";

    /// <summary>An absolute URI with the public origin's scheme, host and port.</summary>
    public static bool IsAllowedTopLevelUri(Uri publicOrigin, string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var candidate) &&
        string.Equals(candidate.Scheme, publicOrigin.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(candidate.IdnHost, publicOrigin.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        candidate.Port == publicOrigin.Port &&
        string.IsNullOrEmpty(candidate.UserInfo);

    /// <summary>
    /// The application/x-www-form-urlencoded body of the bootstrap POST. The caller zeroes the
    /// array once it has been sent.
    /// </summary>
    public static byte[] CreateBootstrapForm(string bootstrapCode, string clientNonce) =>
        Encoding.ASCII.GetBytes(
            $"{BootstrapCodeField}={Uri.EscapeDataString(bootstrapCode)}&{ClientNonceField}={Uri.EscapeDataString(clientNonce)}");
}
