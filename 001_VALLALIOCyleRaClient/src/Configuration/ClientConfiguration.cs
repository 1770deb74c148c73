using System.IO;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Configuration;

public sealed class ClientConfiguration
{
    public required EntraConfiguration Entra { get; init; }

    public required BackendConfiguration Backend { get; init; }

    public required QwsConfiguration Qws { get; init; }

    public required VpnConfiguration Vpn { get; init; }

    public bool DiagnosticMode { get; init; }

    public static ClientConfiguration Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "Configuration", "client.config.json");

        var configuration = JsonSerializer.Deserialize<ClientConfiguration>(
            File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = true,
            })
            ?? throw new InvalidOperationException("The CyleRa client configuration is empty.");

        if (string.IsNullOrWhiteSpace(configuration.Entra.TenantId) ||
            string.IsNullOrWhiteSpace(configuration.Entra.ClientId) ||
            string.IsNullOrWhiteSpace(configuration.Entra.ApiScope) ||
            string.IsNullOrWhiteSpace(configuration.Vpn.VpnDnsName) ||
            configuration.Vpn.VpnPort <= 0 ||
            string.IsNullOrWhiteSpace(configuration.Vpn.Sha256) ||
            configuration.Vpn.VpnProtocol is not 0 and not 2)
        {
            throw new InvalidOperationException("The CyleRa client configuration is incomplete.");
        }

        return configuration;
    }
}

public sealed class EntraConfiguration
{
    public required string TenantId { get; init; }

    public required string ClientId { get; init; }

    public string AuthorityHost { get; init; } = "login.microsoftonline.com";

    public required string ApiScope { get; init; }

    public string[] Scopes => [ApiScope];

    public string NativeClientPrincipal =>
        $"nativeclient::{TenantId}::{ClientId}::organizations";

    public string? AdministratorObjectId { get; init; }
}

public sealed class QwsConfiguration
{
    public bool Enabled { get; init; }

    public string? Url { get; init; }
}

public sealed class BackendConfiguration
{
    public string ApiBaseUrl { get; init; } = "https://cylera.example:446/CyleRa/api/v1/";
}

public sealed class VpnConfiguration
{
    public required bool Enabled { get; init; }
    public required string VpnDnsName { get; init; }
    public required int VpnPort { get; init; }
    public required int VpnProtocol { get; init; }
    public required string Sha256 { get; init; }
}
