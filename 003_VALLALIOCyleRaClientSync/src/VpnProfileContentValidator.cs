/*
 * Judges a downloaded VPN profile configuration by its SHA-256 hex digest and defines the status
 * and failure codes for the result. Validate throws ArgumentException on a malformed request.
 * Otherwise it accepts any digest except the one held in EmptyContentSha256Hex.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public static class VpnProfileContentFailureCode
{
    public const string Unavailable = "profile_content_unavailable";
    public const string Redirected = "profile_content_redirected";
    public const string ProtectedContentInvalid = "profile_content_invalid";
    /// <summary>
    /// Shares the profile_content_invalid code, so an oversized file and invalid content report the
    /// same reason.
    /// </summary>
    public const string FileSizeExceeded = ProtectedContentInvalid;

    /// <summary>Maps a transport reason (authDenied, timeout, serverError, unreachable, redirected) to the code the UI explains.</summary>
    public static string FailureReason(string httpReason) => httpReason == "redirected" ? Redirected : Unavailable;
}

public static class VpnProfileContentStatuses
{
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
}

public sealed record VpnProfileContentValidationRequest(
    Guid ProfileId,
    long Revision,
    string Engine,
    string SourceUrl,
    string ContentSha256Hex);

public sealed record VpnProfileContentValidationResult(string Status, string? ErrorCode = null);

public static class VpnProfileContentValidator
{
    private const string EmptyContentSha256Hex = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

    /// <summary>Rejects a malformed request with ArgumentException and a downloaded configuration that is empty.</summary>
    public static VpnProfileContentValidationResult Validate(VpnProfileContentValidationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Called only for the ArgumentException it throws on an unrecognised engine; the
        // normalized value is discarded.
        VpnEngines.Normalize(request.Engine);
        // The digest must be exactly 64 lowercase hex characters, so an uppercase digest fails. A
        // revision of 0 or an ftp source URL is also rejected.
        if (request.ProfileId == Guid.Empty || request.Revision < 1
            || !Uri.TryCreate(request.SourceUrl, UriKind.Absolute, out var source) || source.Scheme is not ("https" or "http")
            || request.ContentSha256Hex.Length != 64 || !request.ContentSha256Hex.All(char.IsAsciiHexDigitLower))
        {
            throw new ArgumentException("Invalid VPN profile content validation request.", nameof(request));
        }
        return request.ContentSha256Hex == EmptyContentSha256Hex
            ? new(VpnProfileContentStatuses.Rejected, VpnProfileContentFailureCode.ProtectedContentInvalid)
            : new(VpnProfileContentStatuses.Accepted);
    }
}
