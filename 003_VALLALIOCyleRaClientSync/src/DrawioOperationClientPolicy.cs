/*
 * Validates draw.io collaboration traffic against the sync contract before the editor applies it.
 * ValidateCatchUp checks that a catch-up page belongs to the requested diagram and revision, that
 * any snapshot is well formed and in range, and that operations have strictly rising revisions
 * with a valid id, protocol version and patch. ValidateLocalOperation applies the same patch and
 * XML checks to a local edit. PatchError and XmlError return messages, which are thrown as
 * InvalidOperationException for server data and ArgumentException for local data.
 */
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Checks the collaborative operations that go to and come from the server before the editor applies them.</summary>
public static class DrawioOperationClientPolicy
{
    /// <summary>Returns the page's operations in order, or throws when the page does not follow the requested revision.</summary>
    public static IReadOnlyList<DrawioOperationDto> ValidateCatchUp(
        DrawioOperationCatchUpResponse response,
        Guid diagramId,
        long afterRevision)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.DiagramId != diagramId) throw new InvalidOperationException("Operations were returned for another diagram.");
        if (response.RequestedAfterRevision != afterRevision) throw new InvalidOperationException("Operations were returned for another revision.");
        // The snapshot XML and its revision must be both present or both absent, because a
        // snapshot without a revision cannot anchor the operations after it.
        if (response.SnapshotXml is null != response.SnapshotRevision is null)
            throw new InvalidOperationException("An operation snapshot needs both its XML and its revision.");

        // A null operation list counts as empty.
        var operations = response.Operations ?? [];
        if (operations.Count > DrawioOperationSyncContract.MaxCatchUpOperations)
            throw new InvalidOperationException("The operation page is larger than the protocol allows.");
        // previous tracks the last revision covered so far: the requested one, or the snapshot's
        // revision when a snapshot is sent, since the operations then continue from it.
        var previous = afterRevision;
        if (response.SnapshotXml is { } snapshotXml)
        {
            if (XmlError(snapshotXml) is { } error) throw new InvalidOperationException(error);
            previous = response.SnapshotRevision!.Value;
            // A snapshot may not lie before the requested revision or beyond the latest one.
            if (previous < afterRevision || previous > response.LatestRevision)
                throw new InvalidOperationException("The operation snapshot revision is out of range.");
        }
        else if (afterRevision + 1 < response.RetentionFloorRevision)
        {
            // Without a snapshot, the next needed revision, afterRevision + 1, must still be
            // retained. With a floor of 10, afterRevision 8 fails and 9 passes.
            throw new InvalidOperationException("Operations older than the retention floor need a snapshot.");
        }

        foreach (var operation in operations)
        {
            // Each revision must be above the one before it, so gaps are allowed but repeats and
            // reordering are not. With previous 5, the sequence 6, 8, 8 fails at the second 8.
            if (operation.Revision <= previous || operation.Revision > response.LatestRevision)
                throw new InvalidOperationException("Operations are not in revision order.");
            if (operation.OperationId == Guid.Empty || operation.ProtocolVersion != DrawioOperationSyncContract.ProtocolVersion)
                throw new InvalidOperationException("An operation has an unsupported identity or protocol version.");
            if (PatchError(operation.Patch) is { } error) throw new InvalidOperationException(error);
            previous = operation.Revision;
        }

        // An empty page without a snapshot moves the revision nowhere, so it may not claim that
        // more follows.
        if (response.HasMore && operations.Count == 0 && response.SnapshotXml is null)
            throw new InvalidOperationException("An empty operation page cannot announce more operations.");
        return operations;
    }

    /// <summary>Throws when a local edit is too large or its snapshot is not draw.io XML.</summary>
    public static void ValidateLocalOperation(string patch, string snapshotXml)
    {
        // Patch errors are reported before XML errors, and only the first one is thrown.
        if ((PatchError(patch) ?? XmlError(snapshotXml)) is { } error) throw new ArgumentException(error);
    }

    /// <summary>
    /// Size is measured in UTF-8 bytes, not characters, so a non-ASCII character can count as
    /// several.
    /// </summary>
    private static string? PatchError(string? patch) =>
        string.IsNullOrWhiteSpace(patch) ? "A draw.io operation has no patch."
        : Encoding.UTF8.GetByteCount(patch) > DrawioOperationSyncContract.MaxPatchBytes
            ? "A draw.io operation patch is larger than the protocol allows." : null;

    private static string? XmlError(string? xml)
    {
        try
        {
            // A null snapshot is passed to the validator as an empty string rather than as null.
            DrawioTransferPolicy.ValidateDrawioXml(xml ?? string.Empty);
            return null;
        }
        catch (ArgumentException exception)
        {
            // Only ArgumentException becomes a message; any other exception propagates.
            return exception.Message;
        }
    }
}
