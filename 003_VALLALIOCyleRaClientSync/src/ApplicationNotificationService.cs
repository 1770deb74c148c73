/*
 * Publishes each event id at most once while it is unexpired, raising an in-app event and passing
 * allowed notifications to a system sink. Publish validates the input, drops expired
 * notifications, prunes and checks the attempted-id table, then delivers. ResetSession empties
 * both the table and the sink.
 */
using System.Security.Cryptography;
using System.Text;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed class ApplicationNotificationService
{
	private ISystemNotificationSink sink;
	/// <summary>
	/// Maps each event id to its expiry, so a repeated id is reported as Duplicate until that time
	/// passes.
	/// </summary>
	private readonly Dictionary<Guid, DateTimeOffset> _attempted = [];

	public ApplicationNotificationService(ISystemNotificationSink sink)
	{
		this.sink = sink;
	}

	public NotificationPreferences Preferences { get; set; } = new();
	public event Action<ApplicationNotification>? InAppReceived;

	public NotificationDelivery Publish(
		ApplicationNotification notification,
		DateTimeOffset now)
	{
		if (notification.EventId == Guid.Empty || string.IsNullOrWhiteSpace(notification.Module)
			|| string.IsNullOrWhiteSpace(notification.Category)
			|| string.IsNullOrWhiteSpace(notification.Title))
			throw new ArgumentException(
				"Notification identity, category and title are required.");
		if (notification.ExpiresAt <= now) return NotificationDelivery.Expired;

		foreach (var id in _attempted
			.Where(pair => pair.Value <= now)
			.Select(pair => pair.Key)
			.ToArray())
			_attempted.Remove(id);

		if (_attempted.ContainsKey(notification.EventId))
			return NotificationDelivery.Duplicate;
		// The table holds at most 1000 entries. When it is full, the entry expiring soonest is
		// evicted.
		if (_attempted.Count >= 1000)
			_attempted.Remove(_attempted.MinBy(pair => pair.Value).Key);
		// The id is recorded before delivery, so it counts as attempted whatever the sink returns.
		_attempted[notification.EventId] = notification.ExpiresAt;

		// In-app listeners still fire when the Windows channel or preferences suppress the system
		// notification.
		if (notification.Channels.HasFlag(NotificationChannels.InApp))
			InAppReceived?.Invoke(notification);
		if (!notification.Channels.HasFlag(NotificationChannels.Windows)
			|| !Preferences.Allows(notification.Module, notification.Category))
			return NotificationDelivery.Suppressed;
		return sink.Show(notification, Preferences.ShowDetails);
	}

	public void Remove(string module, string key) => sink.Remove(module, key);
	public void RemoveModule(string module) => sink.RemoveModule(module);

	public void ResetSession()
	{
		_attempted.Clear();
		sink.Clear();
	}

	/// <summary>
	/// Returns the first 16 uppercase hex characters (8 bytes) of the SHA-256 digest of the UTF-8
	/// text.
	/// </summary>
	public static string Key(string value) => Convert.ToHexString(
		SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16];
}
