/*
 * Turns server history records into fixed Russian display text: one item per version with kind,
 * actor and time labels, and one item per changed field. Version items keep PreviousVersion and
 * Version as the pair that identifies a server diff, and field items hide the values of sensitive
 * fields.
 */
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.ViewModels;

/// <summary>
/// Immutable projection of one server-provided version.
/// </summary>
public sealed class HistoryVersionItem
{
    public HistoryVersionItem(HistoryVersionDto source)
    {
        Source = source;
        PreviousVersion = source.PreviousVersion;
        Version = source.Version;
        VersionText = $"Версия {source.Version}";
        // Any kind other than Restore or Create, including null, is labelled as an ordinary
        // change.
        KindText = source.Kind switch
        {
            "Restore" => $"Восстановление версии {source.SourceVersion}",
            "Create" => "Создание записи",
            _ => "Изменение записи"
        };
        ActorText = string.IsNullOrWhiteSpace(source.ActorDisplayName)
            ? "Системная операция"
            : source.ActorDisplayName!;
        TimestampText = source.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    public HistoryVersionDto Source { get; }

    /// <summary>Left side of server diff coordinates.</summary>
    public long PreviousVersion { get; }

    /// <summary>Right side of server diff coordinates.</summary>
    public long Version { get; }

    public string VersionText { get; }

    public string KindText { get; }

    public string ActorText { get; }

    public string TimestampText { get; }
}

/// <summary>
/// Display-ready field change. Values of sensitive fields are not shown.
/// </summary>
public sealed class HistoryDiffFieldItem
{
    public HistoryDiffFieldItem(HistoryDiffFieldDto source)
    {
        DisplayName = source.DisplayNameRu;
        // Sensitive fields get a fixed message, so neither FromValue nor ToValue reaches the
        // display text.
        ChangeText = source.IsSensitive
            ? "Секрет изменён; значения скрыты"
            : $"{Format(source.FromValue)} → {Format(source.ToValue)}";
    }

    public string DisplayName { get; }

    public string ChangeText { get; }

    /// <summary>
    /// Null and empty values both show as ∅, so a change from "" to "x" reads ∅ → x;
    /// whitespace-only values are kept as they are.
    /// </summary>
    private static string Format(string? value)
        => string.IsNullOrEmpty(value) ? "∅" : value;
}
