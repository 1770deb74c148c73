/*
 * Validates downloaded update metadata and decides whether the installed client is behind it.
 * ParseManifest checks the size, a flat strict JSON object with exactly five properties, a
 * canonical version, the build range, the release-note characters, an HTTPS installer URL limited
 * to one host, port and path prefix, a file name tied to version and build, and a lowercase
 * SHA-256 digest. Decide then compares a parsed manifest with the installed version and build.
 * Decide reads manifest.Version with Version.Parse, so it expects a manifest that ParseManifest
 * has produced.
 */
using VALLALIO.CyleRa.Contracts;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The record performs no checks of its own, so its values are only known to be valid when
/// ParseManifest built it.
/// </summary>
public sealed record ManualUpdateManifest(
    string Version,
    int Build,
    string ReleaseNotes,
    Uri InstallerUri,
    string InstallerSha256);

public sealed record ManualUpdateDecision(
    ManualUpdateAvailability Availability,
    Version CurrentVersion,
    int CurrentBuild,
    Version RemoteVersion,
    int RemoteBuild);

/// <summary>
/// Thrown by Decide when the channel offers an older version, or the same version with a lower
/// build; it keeps both sides for reporting.
/// </summary>
public sealed class ManualUpdateChannelBehindException : InvalidOperationException
{
    public ManualUpdateChannelBehindException(
        Version currentVersion,
        int currentBuild,
        Version remoteVersion,
        int remoteBuild)
        : base(
            $"The installed version {currentVersion} build {currentBuild} is newer than " +
            $"the update channel version {remoteVersion} build {remoteBuild}.")
    {
        CurrentVersion = currentVersion;
        CurrentBuild = currentBuild;
        RemoteVersion = remoteVersion;
        RemoteBuild = remoteBuild;
    }

    public Version CurrentVersion { get; }
    public int CurrentBuild { get; }
    public Version RemoteVersion { get; }
    public int RemoteBuild { get; }
}

public static partial class ManualUpdatePolicy
{
    /// <summary>
    /// Byte limits are binary multiples: 64 KiB, 32 KiB and 256 MiB; the release-note limit counts
    /// UTF-16 characters.
    /// </summary>
    public const int MaximumManifestBytes = 64 * 1024;
    public const int MaximumSignatureBytes = 32 * 1024;
    public const long MaximumInstallerBytes = 256L * 1024 * 1024;
    public const int MaximumReleaseNotesCharacters = 8_000;

    public static ManualUpdateManifest ParseManifest(
        ReadOnlyMemory<byte> utf8Json,
        string allowedHost,
        string allowedPathPrefix,
        int allowedPort = 443,
        ManualUpdateArtifact artifact = ManualUpdateArtifact.WindowsSetup,
        string? macRuntimeIdentifier = null)
    {
        // Empty input or input over 65,536 bytes is rejected before any parsing work.
        if (utf8Json.IsEmpty || utf8Json.Length > MaximumManifestBytes)
            throw new InvalidDataException("Update metadata size is outside the allowed boundary.");
        try
        {
            // The expected object is flat, so a depth of 4 leaves no room for deep nesting;
            // comments and trailing commas raise JsonException, which is wrapped below.
            using var document = JsonDocument.Parse(
                utf8Json,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 4
                });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Update metadata must be a JSON object.");
            // Each name is removed as it is seen, so a repeated property fails its second Remove
            // and counts as unexpected; names are case-sensitive, and anything left over is a
            // missing property.
            var expectedProperties = new HashSet<string>(StringComparer.Ordinal)
            {
                "version", "build", "releaseNotes", "installerUrl", "installerSha256"
            };
            foreach (var property in root.EnumerateObject())
                if (!expectedProperties.Remove(property.Name))
                    throw new InvalidDataException("Update metadata contains an unexpected property.");
            if (expectedProperties.Count != 0)
                throw new InvalidDataException("Update metadata is missing a required property.");
            var version = RequireString(root, "version", 32);
            if (!Version.TryParse(version, out var parsedVersion)
                || parsedVersion.Major < 0 || parsedVersion.Minor < 0
                || parsedVersion.Build < 0 || parsedVersion.Revision >= 0
                || parsedVersion.ToString(3) != version)
            {
                throw new InvalidDataException("Update version must be canonical major.minor.patch.");
            }
            // TryGetInt32 rejects fractions such as 1.5 and values outside Int32; a build must
            // then be between 1 and 2,000,000,000.
            if (root.GetProperty("build").ValueKind != JsonValueKind.Number
                || !root.GetProperty("build").TryGetInt32(out var build)
                || build is < 1 or > 2_000_000_000)
            {
                throw new InvalidDataException("Update build is outside the allowed boundary.");
            }
            var releaseNotes = RequireString(root, "releaseNotes", MaximumReleaseNotesCharacters);
            // Carriage return, line feed and tab are the only control characters accepted.
            if (releaseNotes.Any(static character => char.IsControl(character)
                    && character is not '\r' and not '\n' and not '\t'))
                throw new InvalidDataException("Update release notes contain unsupported control characters.");
            if (!Uri.TryCreate(
                    RequireString(root, "installerUrl", 2048),
                    UriKind.Absolute,
                    out var installerUri))
                throw new InvalidDataException("Installer URL is invalid.");
            ValidateHttpsUri(installerUri, allowedHost, allowedPathPrefix, allowedPort);
            // The file name ties the download to the signed version and build. For example,
            // version 1.4.2 with build 87 gives VALLALIO.CyleRa-Setup-1.4.2.87.exe. The macOS
            // identifier is checked only for the dmg artifact.
            var expectedFileName = artifact switch
            {
                ManualUpdateArtifact.WindowsSetup => $"VALLALIO.CyleRa-Setup-{version}.{build}.exe",
                ManualUpdateArtifact.MacDmg => $"VALLALIO.CyleRa-macOS-{version}.{build}-{RequireMacRuntimeIdentifier(macRuntimeIdentifier)}.dmg",
                _ => throw new ArgumentOutOfRangeException(nameof(artifact))
            };
            // Only the last path segment is compared, ordinally, so a case difference in the file
            // name is rejected.
            if (!string.Equals(
                    Path.GetFileName(installerUri.AbsolutePath),
                    expectedFileName,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Installer filename does not match signed version and build.");
            }
            var checksum = RequireString(root, "installerSha256", 64);
            // RequireString already caps the length at 64; the regex requires exactly 64 lowercase
            // hex digits, and \z rather than $ also rejects a trailing newline.
            if (!Sha256Pattern().IsMatch(checksum))
                throw new InvalidDataException("Installer SHA-256 must be 64 lowercase hexadecimal characters.");
            return new ManualUpdateManifest(version, build, releaseNotes, installerUri, checksum);
        }
        catch (JsonException exception)
        {
            // JSON syntax errors surface as InvalidDataException, like the other metadata
            // rejections here.
            throw new InvalidDataException("Update metadata is not valid strict JSON.", exception);
        }
    }

    public static ManualUpdateDecision Decide(
        Version currentVersion,
        int currentBuild,
        ManualUpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(currentVersion);
        ArgumentNullException.ThrowIfNull(manifest);
        // The installed version must have exactly three parts and a build of at least 1; a bad
        // build is also reported under the currentVersion parameter name.
        if (currentVersion.Revision >= 0 || currentVersion.Build < 0 || currentBuild < 1)
            throw new ArgumentOutOfRangeException(nameof(currentVersion));
        var remoteVersion = Version.Parse(manifest.Version);
        var comparison = remoteVersion.CompareTo(currentVersion);
        // Version is compared first and build only as a tie-break: with 1.4.2 build 90 installed,
        // 1.4.2 build 87 throws, while 1.4.3 build 1 is still an update.
        if (comparison < 0 || (comparison == 0 && manifest.Build < currentBuild))
        {
            throw new ManualUpdateChannelBehindException(
                currentVersion,
                currentBuild,
                remoteVersion,
                manifest.Build);
        }
        // Only an equal version with an equal build is UpToDate.
        var availability = comparison == 0 && manifest.Build == currentBuild
            ? ManualUpdateAvailability.UpToDate
            : ManualUpdateAvailability.UpdateAvailable;
        return new ManualUpdateDecision(
            availability,
            currentVersion,
            currentBuild,
            remoteVersion,
            manifest.Build);
    }

    public static void ValidateHttpsUri(
        Uri uri,
        string allowedHost,
        string allowedPathPrefix,
        int allowedPort = 443)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // The host is compared in its IdnHost (punycode) form without regard to case; Port gives
        // 443 for https when none is written; "//" blocks empty segments; ".." is searched after
        // unescaping, so %2e%2e is caught too.
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.IdnHost, allowedHost, StringComparison.OrdinalIgnoreCase)
            || uri.Port != allowedPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !uri.AbsolutePath.StartsWith(allowedPathPrefix, StringComparison.Ordinal)
            || uri.AbsolutePath.Contains("//", StringComparison.Ordinal)
            || Uri.UnescapeDataString(uri.AbsolutePath).Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Update URL is outside the HTTPS allowlist.");
        }
    }

    private static string RequireString(
        JsonElement root,
        string propertyName,
        int maximumLength)
    {
        // ParseManifest has already confirmed that every property is present, so this lookup finds
        // the name.
        var value = root.GetProperty(propertyName);
        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Update metadata contains an invalid value type.");
        var result = value.GetString();
        // Null, empty and whitespace-only strings are rejected; length counts UTF-16 characters.
        if (string.IsNullOrWhiteSpace(result) || result.Length > maximumLength)
            throw new InvalidDataException("Update metadata contains an invalid string boundary.");
        return result;
    }

    /// <summary>
    /// Only the two listed identifiers pass, and null fails; this runs only for the dmg artifact.
    /// </summary>
    private static string RequireMacRuntimeIdentifier(string? value) => value switch
    {
        "osx-arm64" => value,
        "osx-x64" => value,
        _ => throw new InvalidDataException("macOS update architecture is invalid.")
    };

    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
}
