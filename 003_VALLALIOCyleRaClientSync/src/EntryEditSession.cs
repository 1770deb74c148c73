using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public enum RemoteApplyResult
{
    NoChange,
    Applied,
    Conflict
}

/// <summary>A server value that differs from the local draft of the same field.</summary>
public sealed record PendingRemoteChange(long ServerVersion, string? ServerValue, bool IsRedacted);

/// <summary>
/// The cell editor's three-way draft: the base values last read from the server, the local values
/// typed over them, and the server values that arrived for fields the user is still editing.
/// </summary>
public sealed class EntryEditSession
{
    private readonly HashSet<Guid> _supportedFieldIds;
    private readonly Dictionary<Guid, string?> _baseValues = [];
    private readonly Dictionary<Guid, string?> _localValues = [];
    private readonly Dictionary<Guid, PendingRemoteChange> _pendingRemoteChanges = [];

    public EntryEditSession(AccessEntryDto entry, IEnumerable<Guid> supportedFieldIds)
    {
        _supportedFieldIds = supportedFieldIds.ToHashSet();
        ServerVersion = entry.Version;
        foreach (var field in entry.Fields.Where(field => _supportedFieldIds.Contains(field.FieldId)))
        {
            _baseValues[field.FieldId] = field.Value;
        }
    }

    public long ServerVersion { get; private set; }

    public IReadOnlyCollection<Guid> DirtyFields => _localValues.Keys.Where(IsDirty).ToArray();

    public IReadOnlyDictionary<Guid, PendingRemoteChange> PendingRemoteChanges => _pendingRemoteChanges;

    public string? GetBaseValue(Guid fieldId) => _baseValues.GetValueOrDefault(fieldId);

    public string? GetLocalValue(Guid fieldId) =>
        _localValues.TryGetValue(fieldId, out var value) ? value : GetBaseValue(fieldId);

    public void SetLocalValue(Guid fieldId, string? value)
    {
        if (!_supportedFieldIds.Contains(fieldId))
        {
            throw new ArgumentException("The field is not part of this entry.", nameof(fieldId));
        }

        _localValues[fieldId] = value;
    }

    public bool IsDirty(Guid fieldId) =>
        _localValues.TryGetValue(fieldId, out var value) && !SameValue(value, GetBaseValue(fieldId));

    /// <summary>The dirty fields as changes; an empty filter means every dirty field.</summary>
    public IReadOnlyList<FieldChangeDto> CreateChanges(IReadOnlyCollection<Guid> only) =>
        DirtyFields
            .Where(fieldId => only.Count == 0 || only.Contains(fieldId))
            .Select(fieldId => new FieldChangeDto(fieldId, Normalize(_localValues[fieldId])))
            .ToArray();

    public void CompleteSave(PatchAccessEntryResponse result)
    {
        ServerVersion = Math.Max(ServerVersion, result.Version);
        foreach (var change in result.Changes.Where(change => _supportedFieldIds.Contains(change.FieldId)))
        {
            _baseValues[change.FieldId] = change.Value;
            _pendingRemoteChanges.Remove(change.FieldId);
            if (_localValues.TryGetValue(change.FieldId, out var local) && SameValue(local, change.Value))
            {
                _localValues.Remove(change.FieldId);
            }
        }
    }

    /// <summary>
    /// Takes a 409's server state: a field the user did not edit, or whose draft already equals the
    /// server value, is settled; the others wait for the user's choice.
    /// </summary>
    public void ApplyConflict(AccessEntryConflictResponse conflict)
    {
        ServerVersion = Math.Max(ServerVersion, conflict.CurrentVersion);
        foreach (var field in conflict.Conflicts.Where(field => _supportedFieldIds.Contains(field.FieldId)))
        {
            if (!IsDirty(field.FieldId) || !field.IsRedacted && SameValue(GetLocalValue(field.FieldId), field.ServerValue))
            {
                if (!field.IsRedacted) _baseValues[field.FieldId] = field.ServerValue;
                _localValues.Remove(field.FieldId);
                _pendingRemoteChanges.Remove(field.FieldId);
                continue;
            }

            _pendingRemoteChanges[field.FieldId] = new PendingRemoteChange(field.ServerVersion, field.ServerValue, field.IsRedacted);
        }
    }

    /// <summary>Replaces the draft of a conflicting field with the server value; a redacted value cannot be taken.</summary>
    public bool AcceptServer(Guid fieldId)
    {
        if (!_pendingRemoteChanges.TryGetValue(fieldId, out var pending) || pending.IsRedacted)
        {
            return false;
        }

        _baseValues[fieldId] = pending.ServerValue;
        _localValues.Remove(fieldId);
        _pendingRemoteChanges.Remove(fieldId);
        return true;
    }

    /// <summary>Merges a newer server copy: clean fields follow it, dirty fields that differ become conflicts.</summary>
    public RemoteApplyResult ApplyRemote(AccessEntryDto entry)
    {
        if (entry.Version <= ServerVersion)
        {
            return RemoteApplyResult.NoChange;
        }

        ServerVersion = entry.Version;
        var result = RemoteApplyResult.NoChange;
        foreach (var field in entry.Fields.Where(field => _supportedFieldIds.Contains(field.FieldId)))
        {
            if (SameValue(field.Value, GetBaseValue(field.FieldId)))
            {
                continue;
            }

            if (IsDirty(field.FieldId) && !SameValue(GetLocalValue(field.FieldId), field.Value))
            {
                _pendingRemoteChanges[field.FieldId] = new PendingRemoteChange(field.LastChangedVersion, field.Value, false);
                result = RemoteApplyResult.Conflict;
                continue;
            }

            _baseValues[field.FieldId] = field.Value;
            _localValues.Remove(field.FieldId);
            _pendingRemoteChanges.Remove(field.FieldId);
            if (result == RemoteApplyResult.NoChange)
            {
                result = RemoteApplyResult.Applied;
            }
        }

        return result;
    }

    private static string? Normalize(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static bool SameValue(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal);
}
