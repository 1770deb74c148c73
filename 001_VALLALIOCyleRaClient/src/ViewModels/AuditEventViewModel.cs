/*
 * Wraps one audit record for display, parsing its details into before and after texts once at
 * construction and formatting the other fields on each property read. Labels that depend on the
 * client language are read from the localization object each time, and NotifyLanguageChanged
 * raises their change events so bound views read them again.
 */
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>Presents one authoritative, already-sanitized audit record.</summary>
public sealed class AuditEventViewModel : ObservableObject
{
    /// <summary>
    /// A fixed three-hour shift, applied whatever the machine's time zone is; 21:30 UTC on one day
    /// shows as 00:30 on the next.
    /// </summary>
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);
    private readonly AuditEventDto _event;
    private readonly string _targetNameRu;
    private readonly string _targetNameEn;
    private readonly ClientLocalization _localization;
    private readonly string? _before;
    private readonly string? _after;

    public AuditEventViewModel(AuditEventDto auditEvent,
        string targetNameRu, string targetNameEn, ClientLocalization localization)
    {
        _event = auditEvent;
        _targetNameRu = targetNameRu;
        _targetNameEn = targetNameEn;
        _localization = localization;
        // Parsed only once; a null Before or After later shows the localized empty-value label.
        var diff = AuditDetailsDiffParser.Parse(
            auditEvent.Action, auditEvent.Details);
        _before = diff.Before;
        _after = diff.After;
    }

    public string TimestampText => _event.TimestampUtc
        .ToOffset(MoscowOffset)
        .ToString("dd.MM.yyyy HH:mm:ss 'GMT+3'",
            System.Globalization.CultureInfo.InvariantCulture);
    public string ActorDisplayName => string.IsNullOrWhiteSpace(
        _event.ActorDisplayName)
        ? _localization.Get("AuditUnknownActor")
        : _event.ActorDisplayName;
    /// <summary>
    /// Every language other than Russian falls back to the English name.
    /// </summary>
    public string TargetName =>
        _localization.Language != ClientLanguage.Russian
            ? _targetNameEn : _targetNameRu;
    public string Action => _event.Action;
    public string BeforeText => _before ??
        _localization.Get("AuditEmptyValue");
    public string AfterText => _after ??
        _localization.Get("AuditEmptyValue");

    /// <summary>
    /// Refreshes culture-dependent labels while preserving the immutable event.
    /// </summary>
    public void NotifyLanguageChanged()
    {
        // TimestampText and Action do not depend on the culture, so they are not raised.
        OnPropertyChanged(nameof(ActorDisplayName));
        OnPropertyChanged(nameof(TargetName));
        OnPropertyChanged(nameof(BeforeText));
        OnPropertyChanged(nameof(AfterText));
    }
}
