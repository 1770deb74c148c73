/*
 * Immutable description of one notification: identity, text, expiry, delivery channels, an
 * optional navigation target and a replacement key.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record ApplicationNotification(
	Guid EventId,
	string Module,
	string Category,
	string Title,
	string Message,
	DateTimeOffset ExpiresAt,
	NotificationChannels Channels = NotificationChannels.Windows,
	NotificationTarget? Target = null,
	string? ReplacementKey = null);
