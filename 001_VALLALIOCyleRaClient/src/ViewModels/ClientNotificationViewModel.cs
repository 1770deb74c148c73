/*
 * Builds the text shown for one client notification from its kind, its stored values and the
 * current localization, computing every label on each property read. Entity names and values pass
 * straight through, while fixed titles and messages come from localization keys.
 * NotifyLanguageChanged raises the language-dependent properties again so bound views refresh
 * them.
 */
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>Localized presentation model for one client notification row.</summary>
public sealed class ClientNotificationViewModel : ObservableObject
{
    private ClientNotification _notification;
    private ClientLocalization _localization;

    /// <summary>Initializes the model with localization supplied by the owner.</summary>
    public ClientNotificationViewModel(ClientNotification notification,
        ClientLocalization localization)
    {
        _notification = notification;
        _localization = localization;
    }

    public Guid? DiagramId => _notification.DiagramId;

    /// <summary>
    /// An explicit target wins. Otherwise a diagram id alone yields a drawio target, and with
    /// neither the notification cannot be opened.
    /// </summary>
    public NotificationTarget? Target =>
        _notification.Target ?? (DiagramId is { } diagramId
            ? new NotificationTarget("drawio", diagramId)
            : null);
    public bool CanOpenNotification => Target is not null;
    public bool IsUnread => !_notification.IsRead;
    /// <summary>
    /// Web links use their entity name as the title. Other kinds map to a localization key, and a
    /// kind outside the listed ones throws ArgumentOutOfRangeException when the title is read.
    /// </summary>
    public string Title => _notification.Kind switch
    {
        ClientNotificationKind.WebLink =>
            _notification.EntityName ?? string.Empty,
        _ => _localization.Get(_notification.Kind switch
        {
            ClientNotificationKind.NewDiagram =>
                "DrawioShareNotificationTitle",
            ClientNotificationKind.SchemaChange =>
                "NotificationSchemaTitle",
            ClientNotificationKind.PermissionChange =>
                "NotificationPermissionsTitle",
            ClientNotificationKind.DataChange =>
                "NotificationDataChangeTitle",
            _ => throw new ArgumentOutOfRangeException()
        })
    };
    /// <summary>
    /// For web links the current value is the message text, while schema and permission changes use
    /// fixed localized messages.
    /// </summary>
    public string Message => _notification.Kind switch
    {
        ClientNotificationKind.WebLink =>
            _notification.CurrentValue ?? string.Empty,
        ClientNotificationKind.NewDiagram =>
            _notification.EntityName ?? string.Empty,
        ClientNotificationKind.DataChange =>
            _notification.EntityName ?? string.Empty,
        ClientNotificationKind.SchemaChange =>
            _localization.Get("NotificationSchemaMessage"),
        ClientNotificationKind.PermissionChange =>
            _localization.Get("NotificationPermissionsMessage"),
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// Only data changes carry a before and after pair to show.
    /// </summary>
    public bool HasDiff => _notification.Kind == ClientNotificationKind.DataChange;
    public string PreviousValue => _notification.PreviousValue ??
        _localization.Get("NotificationEmptyValue");
    public string CurrentValue => _notification.CurrentValue ??
        _localization.Get("NotificationEmptyValue");
    /// <summary>
    /// Converted to the machine's local time zone and formatted as a short date plus a short time
    /// in the localization's culture, so switching language changes this text too.
    /// </summary>
    public string ReceivedAtText => _notification.ReceivedAtUtc
        .ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.GetCultureInfo(
            _localization.CultureName));

    /// <summary>
    /// Raises notification for the current language culture without changing
    /// read state or the server catch-up cursor.
    /// </summary>
    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(PreviousValue));
        OnPropertyChanged(nameof(CurrentValue));
        OnPropertyChanged(nameof(ReceivedAtText));
    }
}
