/*
 * Sits in the HttpClient handler chain: each send first awaits a token from
 * EntraAuthenticationService and reaches the inner handler only once it has one.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace VALLALIO.CyleRa.Client.Authentication;

/// <summary>Adds the signed-in user's Entra access token to every request as its Bearer header.</summary>
public sealed class EntraBearerTokenHandler(EntraAuthenticationService authenticationService, HttpMessageHandler innerHandler)
    : DelegatingHandler(innerHandler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A null token throws before any network call, so no request leaves without a token.
        var accessToken = await authenticationService.GetAccessTokenAsync(cancellationToken)
            ?? throw new AuthenticationRequiredException();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await base.SendAsync(request, cancellationToken);
    }
}
