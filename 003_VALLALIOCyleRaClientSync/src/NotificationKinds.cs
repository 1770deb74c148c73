/*
 * Shared notification enums and the operating-system toast interface. NotificationChannels is a
 * flag set, so InApp | Windows (3) means both channels. NotificationDelivery is what Show reports
 * for one notification.
 */
namespace VALLALIO.CyleRa.Client.Sync;

[Flags]
public enum NotificationChannels
{
	None = 0,
	InApp = 1,
	Windows = 2
}

public enum NotificationDelivery
{
	Delivered,
	Suppressed,
	Duplicate,
	Expired
}

/// <summary>The operating-system toast surface that shows, replaces and withdraws notifications.</summary>
public interface ISystemNotificationSink
{
	NotificationDelivery Show(ApplicationNotification notification, bool showDetails);
	void Remove(string module, string key);
	void RemoveModule(string module);
	void Clear();
}

public enum ClientNotificationKind
{
	DataChange,
	SchemaChange,
	PermissionChange,
	NewDiagram,
	WebLink
}
