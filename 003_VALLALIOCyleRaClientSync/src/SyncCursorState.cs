using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The change-feed cursor. Changes this client wrote itself are remembered until the feed reaches
/// them, so catching up neither skips other writers' earlier changes nor replays our own.
/// </summary>
public sealed class SyncCursorState(long cursor)
{
    private readonly SortedSet<long> _applied = [];

    public long Cursor { get; private set; } = cursor;

    public void Advance(long cursor)
    {
        if (cursor <= Cursor) return;
        _applied.Add(cursor);
        while (_applied.Remove(Cursor + 1)) Cursor++;
    }

    public void Reset(long cursor)
    {
        _applied.Clear();
        Cursor = Math.Max(0, cursor);
    }

    /// <summary>Returns the page's unseen changes in cursor order, one per cursor, and moves past the page.</summary>
    public IReadOnlyList<SyncDeltaDto> Apply(SyncChangesResponse page)
    {
        var fresh = page.Changes
            .Where(change => change.Cursor > Cursor && !_applied.Contains(change.Cursor))
            .GroupBy(change => change.Cursor)
            .Select(group => group.First())
            .OrderBy(change => change.Cursor)
            .ToArray();
        var next = Math.Max(page.NextCursor, fresh.Length == 0 ? 0 : fresh[^1].Cursor);
        if (next > Cursor) Cursor = next;
        _applied.RemoveWhere(item => item <= Cursor);
        while (_applied.Remove(Cursor + 1)) Cursor++;
        return fresh;
    }
}
