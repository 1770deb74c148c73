/*
 * Treats only an HTTP 403 Forbidden status as confirmed access revocation; a null status never
 * counts.
 */
using System.Net;

namespace VALLALIO.CyleRa.Client.Sync;

public static class VpnAccessFailurePolicy
{
    public static bool IsConfirmedAccessRevocation(HttpStatusCode? statusCode) =>
        statusCode == HttpStatusCode.Forbidden;
}
