using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

public sealed class DrawioClientPolicyTests
{
    private const string Xml = "<mxfile><diagram id=\"p\" name=\"Page-1\"/></mxfile>";
    private static readonly Guid DiagramId = Guid.NewGuid();

    [Fact]
    public void RolesGateTheCatalogActions()
    {
        Assert.True(DrawioClientPolicy.CanOpen(DrawioDiagramRole.Viewer, archived: true));
        Assert.False(DrawioClientPolicy.CanEdit(DrawioDiagramRole.Viewer, archived: false));
        Assert.False(DrawioClientPolicy.CanEdit(DrawioDiagramRole.Owner, archived: true));
        Assert.True(DrawioClientPolicy.CanRestore(DrawioDiagramRole.Owner, archived: true));
        Assert.False(DrawioClientPolicy.CanManageSharing(DrawioDiagramRole.Editor, false, canManagePermissions: false));
        Assert.True(DrawioClientPolicy.CanManageSharing(DrawioDiagramRole.Editor, false, canManagePermissions: true));
        Assert.False(DrawioClientPolicy.CanApplyCorporateProfile(DrawioDiagramRole.Owner, false, canEditModule: false));
        Assert.True(DrawioClientPolicy.IsVisibleIn(DrawioDiagramRole.Editor, DrawioCatalogSection.Shared));
        Assert.False(DrawioClientPolicy.IsVisibleIn(DrawioDiagramRole.Owner, DrawioCatalogSection.Shared));
    }

    [Fact]
    public void CatchUpReturnsOperationsThatFollowTheRequestedRevision()
    {
        var operations = DrawioOperationClientPolicy.ValidateCatchUp(Page(5, Operation(6), Operation(7)), DiagramId, 5);

        Assert.Equal([6L, 7L], operations.Select(item => item.Revision));
    }

    [Fact]
    public void CatchUpRejectsPagesThatCannotBeApplied()
    {
        Assert.Throws<InvalidOperationException>(() =>
            DrawioOperationClientPolicy.ValidateCatchUp(Page(5, Operation(7), Operation(6)), DiagramId, 5));
        Assert.Throws<InvalidOperationException>(() =>
            DrawioOperationClientPolicy.ValidateCatchUp(Page(5, Operation(6)), Guid.NewGuid(), 5));
        Assert.Throws<InvalidOperationException>(() =>
            DrawioOperationClientPolicy.ValidateCatchUp(Page(5) with { RetentionFloorRevision = 9 }, DiagramId, 5));
        Assert.Throws<InvalidOperationException>(() =>
            DrawioOperationClientPolicy.ValidateCatchUp(Page(5) with { SnapshotXml = Xml }, DiagramId, 5));
    }

    [Fact]
    public void LocalOperationNeedsABoundedPatchAndDrawioSnapshot()
    {
        DrawioOperationClientPolicy.ValidateLocalOperation("{\"cells\":[]}", Xml);

        Assert.Throws<ArgumentException>(() => DrawioOperationClientPolicy.ValidateLocalOperation(
            new string('x', DrawioOperationSyncContract.MaxPatchBytes + 1), Xml));
        Assert.Throws<ArgumentException>(() => DrawioOperationClientPolicy.ValidateLocalOperation("{}", "<svg/>"));
    }

    private static DrawioOperationCatchUpResponse Page(long after, params DrawioOperationDto[] operations) =>
        new(DiagramId, after, 10, 0, null, null, false, operations);

    private static DrawioOperationDto Operation(long revision) =>
        new(Guid.NewGuid(), Guid.NewGuid(), revision, revision, DrawioOperationSyncContract.ProtocolVersion, "{}", DateTimeOffset.UtcNow);
}
