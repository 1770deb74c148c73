/*
 * Builds an exception that carries the HTTP status of a rejected control plane response. When the
 * JSON body contains a short, plain message, that message is used; otherwise a fixed default is
 * used.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed class VpnControlPlaneClientException : Exception
{
    public VpnControlPlaneClientException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }

    public static async Task<VpnControlPlaneClientException> CreateAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // This text is kept whenever the body is too large, is not JSON, or has no field that
        // passes the filter.
        string detail = "VPN Control Plane rejected the request.";
        try
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Bodies over 4096 characters are not parsed at all.
            if (content.Length <= 4096)
            {
                using JsonDocument json = JsonDocument.Parse(content);
                // The fields are tried in this order, and the first one that qualifies wins.
                foreach (string propertyName in new[] { "detail", "error", "title" })
                {
                    // The text must be 1 to 160 characters and contain only ASCII letters and
                    // digits, whitespace, hyphen, dot or underscore. Any other character rejects
                    // that field.
                    if (json.RootElement.TryGetProperty(propertyName, out JsonElement value)
                        && value.ValueKind == JsonValueKind.String
                        && value.GetString() is { Length: > 0 and <= 160 } candidate
                        && candidate.All(character => char.IsAsciiLetterOrDigit(character) || char.IsWhiteSpace(character) || character is '-' or '.' or '_'))
                    {
                        detail = candidate;
                        break;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return new VpnControlPlaneClientException(response.StatusCode, detail);
    }
}
