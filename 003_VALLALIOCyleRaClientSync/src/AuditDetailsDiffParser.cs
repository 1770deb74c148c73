/*
 * Splits an audit event's details string into before and after text for display. Parse reads the
 * details as JSON, and when the root is an object with a before or after member, those values
 * become the diff. Anything else, including text that is not JSON, falls through to a diff whose
 * after side is the raw details. Text turns each member into display text.
 */
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed record AuditDetailsDiff(string? Before, string? After);

/// <summary>
/// Reads the before and after values out of an audit event's details: a JSON object with "before"
/// and "after" members (any letter case). Other details are shown whole as the new value.
/// </summary>
public static class AuditDetailsDiffParser
{
    public static AuditDetailsDiff Parse(string action, string? details)
    {
        // Blank or null details give an empty diff rather than showing the whitespace.
        if (string.IsNullOrWhiteSpace(details))
        {
            return new AuditDetailsDiff(null, null);
        }

        try
        {
            // Invalid JSON throws JsonException, which is caught below so that plain text still
            // reaches the fallback.
            using var document = JsonDocument.Parse(details);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                string? before = null;
                string? after = null;
                var found = false;
                // When a name repeats in another case, for example "before" and then "Before", the
                // later member wins.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Name.Equals("before", StringComparison.OrdinalIgnoreCase))
                    {
                        before = Text(property.Value);
                        found = true;
                    }
                    else if (property.Name.Equals("after", StringComparison.OrdinalIgnoreCase))
                    {
                        after = Text(property.Value);
                        found = true;
                    }
                }

                // An object with neither member, such as {"status":"ok"}, is not treated as a diff
                // and falls through to show the whole details.
                if (found)
                {
                    return new AuditDetailsDiff(before, after);
                }
            }
        }
        catch (JsonException)
        {
        }

        return new AuditDetailsDiff(null, details);
    }

    /// <summary>
    /// A JSON null gives null and a string gives its unquoted value. Numbers, booleans, objects and
    /// arrays keep their raw JSON, so {"before":5} yields "5".
    /// </summary>
    private static string? Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => value.GetString(),
        _ => value.GetRawText()
    };
}
