/*
 * Loads the client settings from appsettings.json in the application base directory and rejects
 * the whole configuration if any section is malformed. Load deserializes the JSON with
 * case-insensitive property names, then calls Validate. Validate checks the identity, API and
 * clipboard values itself and hands the update, workspace and VPN sections to their own Validate
 * methods. Every failure is an InvalidOperationException naming the setting, so callers only get a
 * configuration that passed every check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Configuration;

public sealed class ClientConfiguration
{
    /// <summary>
    /// Each section defaults to a new instance, so a file that omits a section still deserializes
    /// and is judged on that section's default values.
    /// </summary>
    public EntraConfiguration Entra { get; init; } = new();

    public ApiConfiguration Api { get; init; } = new();

    public SecurityConfiguration Security { get; init; } = new();

    public UpdateConfiguration Update { get; init; } = new();

    public QwsConfiguration Qws { get; init; } = new();
    public VpnConfiguration Vpn { get; init; } = new();

    /// <summary>
    /// Throws if the file is missing, if the JSON is the literal null (Deserialize then returns
    /// null) or if validation fails; malformed JSON surfaces as the serializer's JsonException.
    /// </summary>
    public static ClientConfiguration Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"Client configuration file was not found: {path}");
        }

        using var stream = File.OpenRead(path);
        var configuration = JsonSerializer.Deserialize<ClientConfiguration>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (configuration is null)
        {
            throw new InvalidOperationException("Client configuration is empty.");
        }

        configuration.Validate();
        return configuration;
    }

    private void Validate()
    {
        // Guid.TryParse accepts any standard GUID format, so braced or hyphenless forms pass here
        // unchanged.
        ValidateGuid(Entra.TenantId, "Entra:TenantId");
        ValidateGuid(Entra.DesktopClientId, "Entra:DesktopClientId");
        ValidateGuid(Entra.ApiClientId, "Entra:ApiClientId");
        ValidateGuid(Entra.AdministratorObjectId, "Entra:AdministratorObjectId");
        var expectedScope = $"api://{Entra.ApiClientId}/access_as_user";
        if (!string.Equals(Entra.ApiScope, expectedScope, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Entra:ApiScope must be exactly '{expectedScope}'.");
        }
        // Only the absolute form and the https scheme are enforced; path, port and query are not
        // restricted.
        if (!Uri.TryCreate(Api.BaseUrl, UriKind.Absolute, out var apiBase) ||
            !string.Equals(apiBase.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Api:BaseUrl must be an absolute HTTPS URL.");
        }
        // Both bounds are inclusive, so 5 and 120 pass.
        if (Security.ClipboardClearSeconds is < 5 or > 120)
        {
            throw new InvalidOperationException("Security:ClipboardClearSeconds must be between 5 and 120.");
        }

        Update.Validate();
        Qws.Validate();
        Vpn.Validate();
    }

    private static void ValidateGuid(string value, string settingName)
    {
        if (!Guid.TryParse(value, out _))
        {
            throw new InvalidOperationException($"{settingName} must be a GUID.");
        }
    }
}


public sealed class VpnConfiguration
{
    public bool Enabled { get; init; }
    public string ControlPlaneBaseUrl { get; init; } = string.Empty;

    internal void Validate()
    {
        if (!Enabled)
        {
            if (ControlPlaneBaseUrl.Length != 0)
                throw new InvalidOperationException("Disabled VPN configuration must not contain a Control Plane URL.");
            return;
        }
        if (!Uri.TryCreate(ControlPlaneBaseUrl, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.UserInfo.Length != 0)
        {
            throw new InvalidOperationException("Vpn:ControlPlaneBaseUrl must be one exact HTTPS origin without credentials, path, query or fragment.");
        }
    }
}

public sealed class QwsConfiguration
{
    public bool Enabled { get; init; }
    public string PublicOrigin { get; init; } = "https://workspace.example";

    /// <summary>
    /// Runs even when Enabled is false, and the default origin satisfies it. IP literals and
    /// Unknown host types are rejected, and only the root path is allowed; port and credentials are
    /// not checked.
    /// </summary>
    internal void Validate()
    {
        if (!Uri.TryCreate(PublicOrigin, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            uri.HostNameType is UriHostNameType.Unknown or UriHostNameType.IPv4 or UriHostNameType.IPv6 ||
            uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new InvalidOperationException("Qws:PublicOrigin must be one exact HTTPS DNS origin without a path, query or fragment.");
        }
    }
}

public sealed class EntraConfiguration
{
    public string TenantId { get; init; } = string.Empty;

    public string DesktopClientId { get; init; } = string.Empty;

    public string ApiClientId { get; init; } = string.Empty;

    public string ApiScope { get; init; } = string.Empty;

    public string AdministratorObjectId { get; init; } = string.Empty;
}

public sealed class ApiConfiguration
{
    public string BaseUrl { get; init; } = string.Empty;
}

public sealed class SecurityConfiguration
{
    public int ClipboardClearSeconds { get; init; } = 30;
}

public sealed class UpdateConfiguration
{
    public bool Enabled { get; init; }
    public bool RequirePublisherSignature { get; init; } = true;

    public string ManifestUrl { get; init; } = string.Empty;

    public string ManifestSignatureUrl { get; init; } = string.Empty;

    public string AllowedHost { get; init; } = string.Empty;

    public string AllowedPathPrefix { get; init; } = "/cylera/releases/";

    public int AllowedPort { get; init; } = 443;

    public string SignerPublicKeySha256 { get; init; } = string.Empty;

    public int CurrentBuild { get; init; } = 18;

    /// <summary>
    /// When disabled, only the four trust strings must be empty. Prefix, port, build number and
    /// RequirePublisherSignature are left unchecked.
    /// </summary>
    internal void Validate()
    {
        if (!Enabled)
        {
            if (ManifestUrl.Length != 0 || ManifestSignatureUrl.Length != 0 ||
                AllowedHost.Length != 0 || SignerPublicKeySha256.Length != 0)
            {
                throw new InvalidOperationException("Disabled Update configuration must not contain partial trust settings.");
            }
            return;
        }
        // The host may contain only ASCII letters, digits, hyphens and dots, so a pasted scheme,
        // port or path fails. The prefix must start and end with '/', which a lone '/' satisfies.
        if (CurrentBuild < 1 || string.IsNullOrWhiteSpace(AllowedHost) ||
            AllowedHost.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.'))
            || AllowedPort is < 1 or > 65535 ||
            string.IsNullOrWhiteSpace(AllowedPathPrefix) ||
            !AllowedPathPrefix.StartsWith('/') || !AllowedPathPrefix.EndsWith('/'))
        {
            throw new InvalidOperationException("Update channel settings are invalid.");
        }
        ValidateUpdateUri(ManifestUrl, nameof(ManifestUrl));
        if (RequirePublisherSignature)
        {
            // The key digest must be exactly 64 lowercase hexadecimal characters; an uppercase
            // letter, colon or space fails.
            if (SignerPublicKeySha256.Length != 64 ||
                SignerPublicKeySha256.Any(character =>
                    !char.IsAsciiHexDigit(character) || char.IsAsciiLetterUpper(character)))
            {
                throw new InvalidOperationException("Update publisher trust settings are invalid.");
            }
            ValidateUpdateUri(ManifestSignatureUrl, nameof(ManifestSignatureUrl));
        }
        else if (ManifestSignatureUrl.Length != 0 || SignerPublicKeySha256.Length != 0)
        {
            // Reached when signing is off but a signature URL or key digest is still set.
            throw new InvalidOperationException("Unsigned update channel must not contain partial publisher trust settings.");
        }
    }

    /// <summary>
    /// Rewraps the InvalidDataException from ManualUpdatePolicy.ValidateHttpsUri as an
    /// InvalidOperationException and keeps it as the inner exception, so Load's callers see one
    /// exception type for all configuration errors.
    /// </summary>
    private void ValidateUpdateUri(string value, string name)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"Update:{name} is invalid.");
        }
        try
        {
            ManualUpdatePolicy.ValidateHttpsUri(uri, AllowedHost, AllowedPathPrefix, AllowedPort);
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidOperationException($"Update:{name} is outside the HTTPS allowlist.", exception);
        }
    }
}
