namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>A launch's hold on the QWS profile; only the newest one is current.</summary>
public sealed record QwsProfileLease(Guid Id, bool IsolatedProfile);

/// <summary>
/// The native QWS session bound to each module entry, the entry shown, and the current launch
/// lease. Used on the UI thread only.
/// </summary>
public sealed class QwsProfileSessions
{
    private readonly Dictionary<string, Guid> _sessions = new(StringComparer.Ordinal);

    public string? ActiveEntry { get; private set; }

    public QwsProfileLease? Current { get; private set; }

    public void Select(string entry) => ActiveEntry = entry;

    public bool TryGet(string entry, out Guid nativeSessionId) => _sessions.TryGetValue(entry, out nativeSessionId);

    public void Bind(string entry, Guid nativeSessionId) => _sessions[entry] = nativeSessionId;

    /// <summary>Unbinds the entry and returns its session; the entry stops being the active one.</summary>
    public Guid? Remove(string entry)
    {
        if (ActiveEntry == entry)
        {
            ActiveEntry = null;
        }

        return _sessions.Remove(entry, out var nativeSessionId) ? nativeSessionId : null;
    }

    /// <summary>Starts a launch; it replaces whichever launch held the profile before.</summary>
    public QwsProfileLease Acquire(bool isolatedProfile) => Current = new QwsProfileLease(Guid.NewGuid(), isolatedProfile);

    /// <summary>Ends the launch unless a newer one has taken its place.</summary>
    public bool TryReleaseIfCurrent(QwsProfileLease lease)
    {
        if (Current != lease)
        {
            return false;
        }

        Current = null;
        return true;
    }
}
