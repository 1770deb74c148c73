/*
 * Fetches the device's sync state and single profile manifests from the control plane, then
 * deserializes the JSON replies under a size cap. Both calls build the request through the
 * enrollment client's signing helper with the device identity and send it. They turn failure
 * statuses into a client exception, then pass the response to the shared bounded reader. Only the
 * sync call lets a 403 body through, so a blocked device comes back as a sync response rather than
 * an error.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Issues signed Trusted Device policy requests over the signed control plane.</summary>
public sealed class VpnControlPlanePolicyClient(HttpClient httpClient) : IVpnControlPlanePolicyClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for both response
    /// types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 128 KiB cap on a JSON reply, checked against the declared Content-Length and again while
    /// streaming.
    /// </summary>
    internal const int MaximumResponseBytes = 128 * 1024;

    public async Task<VpnControlPlaneSyncResponse> SyncAsync(VpnDeviceIdentity identity, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = VpnControlPlaneEnrollmentClient.CreateSignedRequest(HttpMethod.Get, "api/client/v1/sync", null, identity);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        // A consumer-blocked device is a definitive authorization result, not an offline state.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Forbidden)
        {
            throw await VpnControlPlaneClientException.CreateAsync(response, cancellationToken);
        }
        return await ReadBoundedAsync<VpnControlPlaneSyncResponse>(response, cancellationToken);
    }

    public async Task<VpnControlPlaneProfile> GetProfileAsync(Guid profileId, VpnDeviceIdentity identity, CancellationToken cancellationToken)
    {
        // Rejected before signing or sending, so no request goes out for an empty ID.
        if (profileId == Guid.Empty) throw new ArgumentException("VPN profile ID is required.", nameof(profileId));
        using HttpRequestMessage request = VpnControlPlaneEnrollmentClient.CreateSignedRequest(HttpMethod.Get, $"api/client/v1/profiles/{profileId:D}", null, identity);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        // Unlike sync, every non-success status here, 403 included, becomes an exception.
        if (!response.IsSuccessStatusCode) throw await VpnControlPlaneClientException.CreateAsync(response, cancellationToken);
        return await ReadBoundedAsync<VpnControlPlaneProfile>(response, cancellationToken);
    }

    internal static async Task<T> ReadBoundedAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A declared length over the cap fails early; a missing header passes and is caught by the
        // loop below.
        if (response.Content.Headers.ContentLength is > MaximumResponseBytes) throw CreateInvalidResponseException<T>();
        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[8 * 1024];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // Checked before writing, so at most 131072 bytes are buffered; e.g. 126 KiB already
            // read plus an 8 KiB chunk exceeds the cap and fails.
            if (output.Length + read > MaximumResponseBytes) throw CreateInvalidResponseException<T>();
            output.Write(buffer, 0, read);
        }
        // A JSON null literal deserializes to null and, like malformed JSON, ends as the same 502
        // Bad Gateway exception.
        try { return JsonSerializer.Deserialize<T>(output.ToArray(), JsonOptions) ?? throw CreateInvalidResponseException<T>(); }
        catch (JsonException) { throw CreateInvalidResponseException<T>(); }
    }

    internal static VpnControlPlaneClientException CreateInvalidResponseException<T>() =>
        new(HttpStatusCode.BadGateway, "VPN Control Plane returned an invalid bounded response.");
}
