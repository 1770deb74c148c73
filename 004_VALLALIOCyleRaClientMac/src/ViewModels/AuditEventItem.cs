/*
 * Projects one audit event record into read-only display strings, all computed once in the
 * constructor, and keeps the record itself available through Source.
 */
using System.Globalization;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.ViewModels;

public sealed class AuditEventItem
{
    public AuditEventItem(AuditEventDto source)
    {
        Source = source;
        // Converts the UTC time to the local zone and formats it with the current culture's short
        // date and short time pattern ("g").
        Timestamp = source.TimestampUtc.ToLocalTime()
            .ToString("g", CultureInfo.CurrentCulture);
        // Null, empty or whitespace-only display names fall back to the actor object id.
        Actor = string.IsNullOrWhiteSpace(source.ActorDisplayName)
            ? source.ActorObjectId
            : source.ActorDisplayName!;
        // Without a usable target name, the id is shown instead, formatted with the D specifier.
        Target = string.IsNullOrWhiteSpace(source.TargetName)
            ? $"{source.TargetType} · {source.TargetId:D}"
            : $"{source.TargetType} · {source.TargetName}";
        Action = source.Action;
        Details = source.Details ?? string.Empty;
    }

    public AuditEventDto Source { get; }

    public string Timestamp { get; }

    public string Actor { get; }

    public string Target { get; }

    public string Action { get; }

    public string Details { get; }
}
