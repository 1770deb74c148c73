/*
 * Keeps the in-memory list of banking notifications for the notification center. Every addition
 * goes through Add, which puts it at the front and trims the oldest beyond the retained count.
 * AddEntryFieldChanged and AddSchemaChanged first skip duplicates by a replacement key built from
 * their identifiers, while ReplaceWithPermissionsChanged drops all earlier items. Read state lives
 * on each ClientNotification record and is changed by replacing the item.
 */
namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The banking notifications of the notification center: field changes, schema changes and a
/// permission change, newest first, keeping at most the given number.
/// </summary>
public sealed class NotificationCenterState
{
    private readonly int _retainedNotificationCount;
    private readonly List<ClientNotification> _items = [];

    public NotificationCenterState(int retainedNotificationCount)
    {
        // At least one item must be kept, so a count of 0 or less throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(retainedNotificationCount, 1);
        _retainedNotificationCount = retainedNotificationCount;
    }

    public IEnumerable<ClientNotification> Items => _items;

    /// <summary>
    /// Counted on every read by scanning all items.
    /// </summary>
    public int UnreadCount => _items.Count(item => !item.IsRead);

    public void MarkAllRead()
    {
        for (var index = 0; index < _items.Count; index++)
        {
            // Each record is replaced by a copy rather than changed in place.
            _items[index] = _items[index] with { IsRead = true };
        }
    }

    public void Clear() => _items.Clear();

    /// <summary>Adds one changed field; an unchanged value or a change already listed is ignored.</summary>
    public bool AddEntryFieldChanged(
        long cursor,
        long version,
        string companyName,
        string bankName,
        string fieldName,
        string? previousValue,
        string? currentValue,
        DateTimeOffset receivedAtUtc,
        Guid? entryId,
        Guid fieldId)
    {
        // Null and empty count as equal, so a change from null to "" is not reported.
        if (string.Equals(previousValue ?? string.Empty, currentValue ?? string.Empty, StringComparison.Ordinal))
        {
            return false;
        }

        // The version is part of the key, so a later change to the same field is a new
        // notification while a redelivery of the same version is ignored. A null entryId leaves
        // its part of the key empty.
        var key = $"entry:{entryId:D}:{fieldId:D}:{version}";
        // A key is found only while its item is still retained, so a repeat that arrives after
        // trimming or Clear is added again.
        if (_items.Any(item => item.ReplacementKey == key))
        {
            return false;
        }

        // Without an entry id, the notification has no target to navigate to.
        Add(new ClientNotification(
            ClientNotificationKind.DataChange,
            cursor,
            receivedAtUtc,
            $"{companyName} · {bankName} · {fieldName}",
            previousValue,
            currentValue,
            version,
            Module: "banking-access",
            ReplacementKey: key,
            Target: entryId is { } id ? new NotificationTarget("banking-access", id, fieldId) : null));
        return true;
    }

    public bool AddSchemaChanged(long cursor, DateTimeOffset receivedAtUtc)
    {
        // Schema notifications are deduplicated by cursor alone.
        var key = $"schema:{cursor}";
        if (_items.Any(item => item.ReplacementKey == key))
        {
            return false;
        }

        Add(new ClientNotification(ClientNotificationKind.SchemaChange, cursor, receivedAtUtc,
            Module: "banking-access", ReplacementKey: key));
        return true;
    }

    /// <summary>Earlier notifications may name data the user can no longer read, so they all go.</summary>
    public void ReplaceWithPermissionsChanged(long revision, DateTimeOffset receivedAtUtc)
    {
        // Clearing first leaves the permission notice as the only item, so no duplicate check is
        // needed.
        _items.Clear();
        Add(new ClientNotification(ClientNotificationKind.PermissionChange, revision, receivedAtUtc,
            Module: "banking-access", ReplacementKey: $"permissions:{revision}"));
    }

    private void Add(ClientNotification notification)
    {
        // The newest item sits at index 0. With a limit of 3 and items [C,B,A], adding D gives
        // [D,C,B].
        _items.Insert(0, notification);
        if (_items.Count > _retainedNotificationCount)
        {
            _items.RemoveRange(_retainedNotificationCount, _items.Count - _retainedNotificationCount);
        }
    }
}
