using System.Globalization;
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// Serializes the bounded metadata import issue slice into a UTF-8 CSV byte array.
/// </summary>
public static class MetadataImportIssueReport
{
    /// <summary>Largest number of issues accepted in <c>Issues</c>.</summary>
    public const int MaximumIssues = 100;

    // Each issue carries only a row number, a bounded safe-token column and a bounded
    // safe-token code. A fixed three-column header is written instead of any source header.
    public static byte[] BuildCsv(MetadataImportPreviewResponse preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // An empty list is rejected too, so every report has at least one issue row.
        if (preview.Issues is null
            || preview.Issues.Count is <= 0 or > MaximumIssues)
        {
            throw new ArgumentException("A bounded metadata import issue list is required.", nameof(preview));
        }

        var builder = new StringBuilder("row,column,code\r\n");
        foreach (var issue in preview.Issues)
        {
            if (issue.RowNumber is < 1 or > 50_001
                || !IsSafeToken(issue.Column)
                || !IsSafeToken(issue.Code))
            {
                throw new ArgumentException("Metadata import issue metadata is invalid.", nameof(preview));
            }

            builder.Append(issue.RowNumber.ToString(CultureInfo.InvariantCulture))
                .Append(',')
                .Append(issue.Column)
                .Append(',')
                .Append(issue.Code)
                .Append("\r\n");
        }

        if (preview.IssuesTruncated)
        {
            // Row 0 marks truncation; real issues are always numbered from 1, so readers can tell
            // the marker from an issue.
            builder.Append("0,report,issues_truncated\r\n");
        }

        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        var preamble = encoding.GetPreamble();
        var body = encoding.GetBytes(builder.ToString());
        // GetBytes never writes the preamble, so the byte order mark is copied in front by hand.
        var result = new byte[preamble.Length + body.Length];
        preamble.CopyTo(result, 0);
        body.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>
    /// Only lowercase letters, digits and underscore pass, so fields never need CSV quoting or
    /// escaping.
    /// </summary>
    private static bool IsSafeToken(string? value)
        => value is { Length: >= 1 and <= 64 }
            && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
