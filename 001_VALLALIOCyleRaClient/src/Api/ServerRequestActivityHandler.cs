using System.Net.Http;

namespace VALLALIO.CyleRa.Client.Api;

/// <summary>Reports each request to the server as it starts (true) and ends (false), for the busy indicator.</summary>
public sealed class ServerRequestActivityHandler(Action<bool> onActivityChanged, HttpMessageHandler innerHandler)
    : DelegatingHandler(innerHandler)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        onActivityChanged(true);
        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        finally
        {
            onActivityChanged(false);
        }
    }
}
