namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>A resource-change notification held by the client.</summary>
public sealed record ClientNotification(
    ClientNotificationKind Kind,
    long Sequence,
    DateTimeOffset ReceivedAtUtc,
    string? EntityName = null,
    string? PreviousValue = null,
    string? CurrentValue = null,
    long Version = 0,
    bool IsRead = false,
    Guid? DiagramId = null,
    string? Module = null,
    string? ReplacementKey = null,
    NotificationTarget? Target = null
);
