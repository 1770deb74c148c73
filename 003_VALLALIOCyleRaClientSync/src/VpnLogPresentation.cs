/*
 * Turns raw VPN engine output into text fit for display. Lines that look like configuration are
 * dropped: PEM armor, OpenVPN inline blocks or directives, and JSON with server or credential
 * keys. The remaining lines go through Redact, which strips ANSI escapes and masks profile tokens,
 * UUIDs, bearer values, credentials and URL query strings. Sanitize keeps a bounded multi-line
 * tail, FindLatestCoreError picks the last error line, and SanitizeUserMessage flattens everything
 * to one line. VpnUiLogBuffer also uses the two limits.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VALLALIO.CyleRa.Client.Sync;

public static partial class VpnLogPresentation
{
    /// <summary>
    /// Upper bound on sanitized output length: 32 * 1024 = 32768 characters.
    /// </summary>
    internal const int MaximumCharacters = 32 * 1024;
    internal const int MaximumLines = 250;

    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // CRLF, CR and LF are normalized to \n so every input splits the same way. Configuration
        // lines are filtered before TakeLast, so they never use up one of the 250 kept lines.
        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(static line => !LooksLikeConfiguration(line))
            .TakeLast(MaximumLines)
            .Select(Redact)
            .ToArray();
        var sanitized = string.Join(Environment.NewLine, lines);
        // When the joined text is still too long, the tail is kept, so the newest output survives
        // and the first kept line may be cut mid-line.
        return sanitized.Length <= MaximumCharacters
            ? sanitized
            : sanitized[^MaximumCharacters..];
    }

    /// <summary>
    /// Returns the last redacted, non-empty line containing FATAL or ERROR in any letter case, or
    /// null if none qualifies. Unlike Sanitize, this trims lines and checks for configuration after
    /// redaction.
    /// </summary>
    public static string? FindLatestCoreError(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line =>
                line.Contains("FATAL", StringComparison.OrdinalIgnoreCase)
                || line.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
            .Select(Redact)
            .Where(static line => !LooksLikeConfiguration(line))
            .Where(static line => !string.IsNullOrWhiteSpace(line))
            .LastOrDefault();
    }

    /// <summary>
    /// Joins the trimmed, non-configuration lines with single spaces into one redacted line.
    /// </summary>
    public static string SanitizeUserMessage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(
                " ",
                value
                    .Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Replace('\r', '\n')
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(static line => !LooksLikeConfiguration(line))
                    .Select(Redact))
            .Trim();
    }

    private static bool LooksLikeConfiguration(string line)
    {
        var value = line.TrimStart();
        if (value.Contains("-----BEGIN ", StringComparison.OrdinalIgnoreCase)
            || value.Contains("-----END ", StringComparison.OrdinalIgnoreCase)
            || OpenVpnInlineBlockRegex().IsMatch(value)
            || OpenVpnDirectiveRegex().IsMatch(value))
        {
            return true;
        }

        // A line starting with {, [ or a quote counts as configuration only if it also contains
        // one of these quoted keys, compared without case.
        return (value.StartsWith('{') || value.StartsWith('[') || value.StartsWith('"'))
            && new[] { "\"outbounds\"", "\"inbounds\"", "\"uuid\"", "\"server\"", "\"server_port\"", "\"private_key\"", "\"password\"" }
                .Any(key => line.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    private static string Redact(string line)
    {
        // ANSI escapes are removed first so colour codes cannot split a token and stop a later
        // pattern from matching. The OpenVPN username/password form replaces both quoted arguments
        // and runs before the general key=value pattern.
        line = StripAnsiEscapes(line);
        line = ProfileTokenRegex().Replace(line, "$1<redacted>");
        line = UuidRegex().Replace(line, "<redacted-uuid>");
        line = BearerRegex().Replace(line, "$1[redacted]");
        line = OpenVpnManagementSecretRegex().Replace(line, "$1 [redacted]");
        line = SecretRegex().Replace(line, "$1[redacted]");
        return UrlQueryRegex().Replace(line, "$1?[redacted]");
    }

    private static string StripAnsiEscapes(string value)
    {
        var output = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index += 1)
        {
            if (value[index] != '\u001b')
            {
                output.Append(value[index]);
                continue;
            }

            // A lone ESC, or an ESC at the end of the string, is dropped and nothing else is
            // skipped.
            if (index + 1 >= value.Length || value[index + 1] != '[')
            {
                continue;
            }

            index += 2;
            while (index < value.Length && (value[index] < '@' || value[index] > '~'))
            {
                index += 1;
            }
        }

        return output.ToString();
    }

    [GeneratedRegex(@"(?i)(/singbox/p/)[a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex ProfileTokenRegex();

    [GeneratedRegex(@"(?i)\b[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\b", RegexOptions.CultureInvariant)]
    private static partial Regex UuidRegex();

    [GeneratedRegex(@"(?i)(authorization\s*[:=]\s*bearer\s+)\S+", RegexOptions.CultureInvariant)]
    private static partial Regex BearerRegex();

    [GeneratedRegex(@"(?i)\b(username|password)\s+\""[^\""]*\""\s+\""[^\""]*\""", RegexOptions.CultureInvariant)]
    private static partial Regex OpenVpnManagementSecretRegex();

    [GeneratedRegex(@"(?i)<\s*/?\s*(?:ca|cert|key|pkcs12|tls-auth|tls-crypt)\s*>", RegexOptions.CultureInvariant)]
    private static partial Regex OpenVpnInlineBlockRegex();

    [GeneratedRegex(@"(?i)^(?:auth-user-pass|ca|cert|key|pkcs12|remote|http-proxy|socks-proxy|management|plugin|script-security|up|down|tls-auth|tls-crypt)(?:\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex OpenVpnDirectiveRegex();

    /// <summary>
    /// Group 1 keeps the key, the separator and any opening quote; the value is replaced up to the
    /// next quote, comma, whitespace or closing brace.
    /// </summary>
    [GeneratedRegex(@"(?i)([\""']?(?:access_token|refresh_token|token|password|pin|username|secret|privatekey)[\""']?\s*[:=]\s*[\""']?)[^\""',\s}]+", RegexOptions.CultureInvariant)]
    private static partial Regex SecretRegex();

    /// <summary>
    /// Keeps scheme, host and path, and replaces everything from '?' to the next whitespace.
    /// </summary>
    [GeneratedRegex(@"(https://[^\s?]+)\?[^\s]+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlQueryRegex();
}
