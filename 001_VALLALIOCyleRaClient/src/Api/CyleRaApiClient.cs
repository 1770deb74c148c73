using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

using VALLALIO.CyleRa.Client.Authentication;
using VALLALIO.CyleRa.Client.Configuration;
using VALLALIO.CyleRa.Client.Protocol;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Api;

public sealed class CyleRaApiClient(
    HttpClient httpClient,
    IAuthenticationBroker authenticationBroker,
    string hardwareHash,
    CorporateVpnCoordinator corporateVpn,
    bool corporateVpnEnabled)
{
    public async Task<VpnAccessResponse> GetVpnAccessAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "client-update"), cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<VpnAccessResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa VPN response is empty.");
    }

    public async Task<QwsAccessResponse> GetQwsAccessAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "modules/qws/access"), cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<QwsAccessResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa payments response is empty.");
    }

    public async Task<DrawioAccessResponse> GetDrawioAccessAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "modules/drawio/access"), cancellationToken).ConfigureAwait(false);
        var access = await response.Content.ReadFromJsonAsync<DrawioAccessResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The draw.io access response is empty.");

        return access;
    }

    public async Task<CertificateAuthorityResponse> GetVpnCertificateAuthorityAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "client-update/certificate-authority"),
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CertificateAuthorityResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa certificate authority response is empty.");
    }

    public async Task<ClientDownloadResponse> GetCurrentUserClientDownloadAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "client-update/current-user-installer"),
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<ClientDownloadResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa client download response is empty.");
    }

    public async Task<CurrentCapabilitiesResponse> GetCurrentCapabilitiesAsync(CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "administration/me/capabilities"),
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CurrentCapabilitiesResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa capabilities response is empty.");
    }

    public async Task<PagedQwsUserPermissionsResponse> GetQwsUserPermissionsAsync(QwsUserPermissionReadScope scope, Guid? principalId, int page, CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () => new HttpRequestMessage(
                HttpMethod.Get,
                $"administration/qws-permissions?scope={scope}&principalId={principalId}&page={page}&pageSize=50&isArchived=false"),
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<PagedQwsUserPermissionsResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa payments permissions response is empty.");
    }

    public async Task<QwsPermissionMutationResponse> SetQwsPermissionAsync(
        Guid principalId,
        string key,
        SetQwsPermissionRequest request,
        CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () =>
            {
                var message = new HttpRequestMessage(HttpMethod.Put, $"administration/qws-permissions/{principalId}/{key}")
                {
                    Content = JsonContent.Create(request, options: ClientJsonOptions.Default),
                };
                message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey.ToString("D"));
                return message;
            },
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<QwsPermissionMutationResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa payments permission response is empty.");
    }

    public async Task<PagedClientEventAuditResponse> GetClientEventAuditAsync(
        int page,
        string? search,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        var response = await SendAsync(
            () =>
            {
                var parameters = new List<string>
                {
                    $"page={page}",
                    "pageSize=50",
                    fromDate is not null ? $"fromDate={fromDate:yyyy-MM-dd}" : null,
                    toDate is not null ? $"toDate={toDate:yyyy-MM-dd}" : null,
                    string.IsNullOrWhiteSpace(search) ? null : $"search={Uri.EscapeDataString(search.Trim())}",
                }.Where(static part => part is not null).Cast<string>();
                return new HttpRequestMessage(HttpMethod.Get, $"administration/client-events?{string.Join("&", parameters)}");
            },
            cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<PagedClientEventAuditResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The CyleRa audit response is empty.");
    }

    public async Task<Uri> CreateDrawioEditorUriAsync(Guid diagramId, string language, CancellationToken cancellationToken)
    {
        var request = new CreateDrawioEditorSessionRequest(Guid.NewGuid(), language);
        var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, $"modules/drawio/diagrams/{diagramId}:edit-session")
            {
                Content = JsonContent.Create(request, options: ClientJsonOptions.Default)
            },
            cancellationToken).ConfigureAwait(false);
        var session = await response.Content.ReadFromJsonAsync<DrawioEditorSessionResponse>(ClientJsonOptions.Default, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The draw.io editor response is empty.");
        return session.RedirectUri ?? throw new InvalidOperationException("The draw.io editor response did not include a redirect URI.");
    }

    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        var session = await EnsureSessionAsync(interactive: false, cancellationToken).ConfigureAwait(false);
        var response = await SendOnceAsync(requestFactory, session.AccessToken, cancellationToken).ConfigureAwait(false);

        if (response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
        {
            return response;
        }

        response.Dispose();
        var refreshed = await EnsureSessionAsync(interactive: true, cancellationToken).ConfigureAwait(false);
        return await SendOnceAsync(requestFactory, refreshed.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        Func<HttpRequestMessage> requestFactory,
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = requestFactory();
        request.Headers.TryAddWithoutValidation(ProtocolHeaders.Application, ProtocolHeaders.CurrentApplicationVersion);
        request.Headers.TryAddWithoutValidation(ProtocolHeaders.Protocol, ProtocolHeaders.CurrentProtocolVersion);
        request.Headers.TryAddWithoutValidation(ProtocolHeaders.Platform, ProtocolHeaders.PlatformValue);
        request.Headers.TryAddWithoutValidation(ProtocolHeaders.HardwareHash, hardwareHash);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthenticationSession> EnsureSessionAsync(bool interactive, CancellationToken cancellationToken)
    {
        try
        {
            return await authenticationBroker.GetSessionAsync(interactive, cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationRequiredException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new AuthenticationRequiredException(exception);
        }
    }
}
