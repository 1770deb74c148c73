namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// The native QWS session bound to each module entry, and the entry shown. Used on the UI thread only.
/// </summary>
public sealed class QwsProfileSessions
{
    private readonly Dictionary<string, Guid> _sessions = new(StringComparer.Ordinal);

    public string? ActiveEntry { get; private set; }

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
}
