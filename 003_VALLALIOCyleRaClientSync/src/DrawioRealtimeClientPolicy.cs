/*
 * Decides when realtime presence may be shown and cleans a server presence response before
 * display. Responses for another diagram or with a negative revision are rejected.
 */
using System.Linq;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public static class DrawioRealtimeClientPolicy
{
    /// <summary>
    /// Expiry is exclusive: when expiresAtUtc equals nowUtc, presence is hidden.
    /// </summary>
    public static bool CanShowPresence(DrawioRealtimeConnectionState state, DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc) =>
        state == DrawioRealtimeConnectionState.Connected && expiresAtUtc > nowUtc;

    public static IReadOnlyList<DrawioPresenceParticipantDto> NormalizePresence(
        DrawioPresenceResponse response,
        Guid expectedDiagramId)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.DiagramId != expectedDiagramId) throw new InvalidOperationException("Presence was returned for another diagram.");
        if (response.PresenceRevision < 0) throw new InvalidOperationException("Presence revision cannot be negative.");

        // Entries with an empty id or blank name are dropped, the first entry per id is kept with
        // its name trimmed, and at most 200 survive in input order.
        return response.Participants
            .Where(item => item.ParticipantId != Guid.Empty && !string.IsNullOrWhiteSpace(item.DisplayName))
            .GroupBy(item => item.ParticipantId)
            .Select(group => group.First() with { DisplayName = group.First().DisplayName.Trim() })
            .Take(200)
            .ToArray();
    }
}
