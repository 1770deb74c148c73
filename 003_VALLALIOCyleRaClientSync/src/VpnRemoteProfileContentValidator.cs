/*
 * Downloads a published profile's configuration from its source URL with a 1 MiB cap. It hashes
 * the bytes with SHA-256 and passes the hash, with the profile's ID, revision, engine and URL, to
 * the content validator. An HTTP error status, an oversize body, an invalid argument or a
 * non-accepted result is thrown as a profile-content exception carrying a failure code. Success
 * returns nothing.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed class VpnRemoteProfileContentValidator(HttpClient httpClient) : IVpnProfileContentValidator
{
    internal const int MaximumConfigurationBytes = 1024 * 1024;

    public async Task ValidateAsync(VpnPublishedProfile profile, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, profile.SourceUrl);
        using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The status is first reduced to a reason word, which is then turned into a failure code.
        if (!response.IsSuccessStatusCode) throw new VpnProfileContentException(VpnProfileContentFailureCode.FailureReason(HttpFailureReason(response.StatusCode)));
        if (response.Content.Headers.ContentLength is > MaximumConfigurationBytes) throw new VpnProfileContentException(VpnProfileContentFailureCode.FileSizeExceeded);

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // Stop before buffering an unbounded body, including when the server omits Content-Length.
            if (output.Length + read > MaximumConfigurationBytes) throw new VpnProfileContentException(VpnProfileContentFailureCode.FileSizeExceeded);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        VpnProfileContentValidationRequest validation = new(
            profile.ProfileId, profile.Revision, profile.Engine, profile.SourceUrl, HashContent(output.ToArray()));
        VpnProfileContentValidationResult result;
        try { result = VpnProfileContentValidator.Validate(validation); }
        catch (ArgumentException) { throw new VpnProfileContentException(VpnProfileContentFailureCode.ProtectedContentInvalid); }
        // A rejection without its own error code falls back to ProtectedContentInvalid.
        if (result.Status != VpnProfileContentStatuses.Accepted) throw new VpnProfileContentException(result.ErrorCode ?? VpnProfileContentFailureCode.ProtectedContentInvalid);
    }

    /// <summary>
    /// Produces lowercase hex, 64 characters for the 32-byte digest.
    /// </summary>
    private static string HashContent(byte[] bytes) => SHA256.HashData(bytes).Select(static value => value.ToString("x2")).Aggregate(static (left, right) => left + right);

    /// <summary>
    /// 3xx maps to redirected and 5xx or above to serverError; e.g. 404 falls through to
    /// unreachable and 408 gives timeout.
    /// </summary>
    internal static string HttpFailureReason(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "authDenied",
        HttpStatusCode.RequestTimeout => "timeout",
        HttpStatusCode status when status is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest => "redirected",
        HttpStatusCode status when status >= HttpStatusCode.InternalServerError => "serverError",
        _ => "unreachable"
    };
}
