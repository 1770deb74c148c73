using System.Net;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Only a 403 withdraws module access; other failures keep the known state.</summary>
public static class DrawioFailureRecoveryPolicy
{
    public static bool IsConfirmedAccessRevocation(HttpStatusCode? statusCode) =>
        statusCode == HttpStatusCode.Forbidden;
}
