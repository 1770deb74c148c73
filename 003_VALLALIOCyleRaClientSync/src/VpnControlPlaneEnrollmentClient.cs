/*
 * Builds signed HTTP requests for the VPN control plane and sends the enrollment POST.
 * CreateSignedRequest serializes the body once and hashes those bytes into a canonical string with
 * the method, path, timestamp and a random nonce. It signs that string with the Device key and
 * attaches the values as X-CyleRa headers. EnrollAsync sends such a request and reads the answer
 * through the shared bounded reader.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Enrols the Device with a broker-issued grant and signs every control-plane request with the Device key.</summary>
public sealed class VpnControlPlaneEnrollmentClient(HttpClient httpClient) : IVpnControlPlaneEnrollmentClient
{
    public const string SignatureAlgorithm = "ecdsa-p256-sha256";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<VpnControlPlaneEnrollmentResponse> EnrollAsync(string grant, VpnDeviceIdentity identity, VpnDeviceInfo device, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = CreateSignedRequest(HttpMethod.Post, "api/client/v1/enrollments", new { grant, device }, identity);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status becomes an exception built from the response, so no error body is
        // parsed as an enrollment result.
        if (!response.IsSuccessStatusCode) throw await VpnControlPlaneClientException.CreateAsync(response, cancellationToken);
        return await VpnControlPlanePolicyClient.ReadBoundedAsync<VpnControlPlaneEnrollmentResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Signs "METHOD\n/path\ntimestamp\nnonce\nbase64url(SHA-256(body))" so the control plane can bind the request,
    /// its body and its freshness to the enrolled Device key.
    /// </summary>
    public static HttpRequestMessage CreateSignedRequest(HttpMethod method, string relativePath, object? body, VpnDeviceIdentity identity)
    {
        // The same array is both hashed and sent, so the signed digest matches the body on the
        // wire. A null body signs the hash of zero bytes and sends no content.
        byte[] content = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(16));
        // The path is given exactly one leading slash, so "api/x" and "/api/x" produce the same
        // signature.
        string canonical = $"{method.Method}\n/{relativePath.TrimStart('/')}\n{timestamp}\n{nonce}\n{Base64Url(SHA256.HashData(content))}";
        HttpRequestMessage request = new(method, relativePath);
        if (body is not null) request.Content = new ByteArrayContent(content) { Headers = { ContentType = new("application/json") { CharSet = "utf-8" } } };
        request.Headers.Add("X-CyleRa-Device", identity.DeviceIdentifier);
        request.Headers.Add("X-CyleRa-Key-Id", identity.KeyId.ToString("D"));
        request.Headers.Add("X-CyleRa-Timestamp", timestamp);
        request.Headers.Add("X-CyleRa-Nonce", nonce);
        request.Headers.Add("X-CyleRa-Signature", $"{SignatureAlgorithm};{Base64Url(identity.Sign(Encoding.UTF8.GetBytes(canonical)))}");
        return request;
    }

    /// <summary>
    /// Unpadded base64url: output such as "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    internal static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
