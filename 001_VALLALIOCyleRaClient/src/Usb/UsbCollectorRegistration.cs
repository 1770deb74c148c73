using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client;

public enum UsbCollectorReportResult
{
    Registered,
    Deferred,
    Rejected
}

public static class UsbCollectorRegistration
{
    public const int MaximumReportedDevices = 64;
}

public sealed record UsbCollectorIdentity(string CollectorId);

/// <summary>Asks the local USB collector agent (a host program on this machine) who it is.</summary>
public sealed class LocalUsbCollectorIdentityClient(HttpClient httpClient)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<UsbCollectorIdentity?> GetIdentityAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync("identity", cancellationToken);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 4096)
            {
                return null;
            }
            var identity = await response.Content.ReadFromJsonAsync<UsbCollectorIdentity>(JsonOptions, cancellationToken);
            return identity is { CollectorId.Length: > 0 and <= 128 } ? identity : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// <summary>Links the local USB collector to this CyleRa Device at the VPN Control Plane and reports how many USB devices are connected.</summary>
public sealed class UsbCollectorRegistrationCoordinator(
    LocalUsbCollectorIdentityClient collector,
    HttpClient controlPlane,
    IVpnDeviceIdentityStore identities)
{
    public async Task<UsbCollectorReportResult> ReportAsync(int devices, CancellationToken cancellationToken)
    {
        var collectorIdentity = await collector.GetIdentityAsync(cancellationToken);
        if (collectorIdentity is null)
        {
            return UsbCollectorReportResult.Deferred;
        }
        try
        {
            using var identity = await identities.LoadOrCreateAsync(cancellationToken);
            using var request = VpnControlPlaneEnrollmentClient.CreateSignedRequest(HttpMethod.Post, "api/client/v1/usb-collector",
                new
                {
                    collectorId = collectorIdentity.CollectorId,
                    connectedDevices = Math.Clamp(devices, 0, UsbCollectorRegistration.MaximumReportedDevices)
                },
                identity);
            using var response = await controlPlane.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return UsbCollectorReportResult.Registered;
            }
            return (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests
                ? UsbCollectorReportResult.Deferred
                : UsbCollectorReportResult.Rejected;
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return UsbCollectorReportResult.Deferred;
        }
    }
}
