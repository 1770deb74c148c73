/*
 * Scrubs text and JSON before they go into diagnostics. Text replaces control characters other
 * than tab with spaces, masks e-mail addresses, the user segment of Windows profile paths and
 * values after bearer or password-like keys, then truncates. Json rebuilds a JSON value with every
 * string passed through Text at up to 2000 characters. Property names, numbers, booleans and nulls
 * are left as they were.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Removes addresses, user folders and secrets from diagnostic text and bounds its length.</summary>
public static partial class DiagnosticPrivacy
{
    internal const int MaximumJsonStringLength = 2000;

    public static string Text(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || maxLength <= 0) return string.Empty;
        string text = string.Concat(value.Select(static character => char.IsControl(character) && character != '\t' ? ' ' : character));
        text = EmailPattern().Replace(text, "[email]");
        // $1 keeps the drive and profile root, so C:\Users\someone\file becomes
        // C:\Users\[user]\file.
        text = UserFolderPattern().Replace(text, "$1[user]");
        // $1 keeps the keyword and separator, so password=abc;x becomes password=[redacted];x. The
        // value ends at whitespace, a semicolon, a comma or an ampersand.
        text = SecretPattern().Replace(text, "$1[redacted]");
        // The truncated result, ellipsis included, is exactly maxLength characters: with maxLength
        // 5, abcdefgh becomes abcd….
        return text.Length <= maxLength ? text : text[..(maxLength - 1)] + "…";
    }

    /// <summary>
    /// An Undefined element, such as default(JsonElement), has no raw text to copy, so it returns
    /// null up front.
    /// </summary>
    public static JsonElement? Json(JsonElement value) =>
        value.ValueKind == JsonValueKind.Undefined ? null : JsonSerializer.SerializeToElement(Redact(value));

    /// <summary>
    /// Copies the value recursively: objects and arrays are rebuilt member by member, strings are
    /// redacted, and other kinds are copied by reparsing their raw text. A JSON null reparses to a
    /// null node.
    /// </summary>
    private static JsonNode? Redact(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => new JsonObject(value.EnumerateObject().Select(static property => KeyValuePair.Create(property.Name, Redact(property.Value)))),
        JsonValueKind.Array => new JsonArray(value.EnumerateArray().Select(Redact).ToArray()),
        JsonValueKind.String => JsonValue.Create(Text(value.GetString(), MaximumJsonStringLength)),
        _ => JsonNode.Parse(value.GetRawText())
    };

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"(?i)([A-Z]:[\\/]+(?:Users|Documents and Settings)[\\/]+)[^\\/:*?""<>|\s]+")]
    private static partial Regex UserFolderPattern();

    [GeneratedRegex(@"(?i)(\bbearer\s+|\b(?:password|passwd|pwd|pin|secret|token)\s*[=:]\s*)[^\s;,&]+")]
    private static partial Regex SecretPattern();
}
