using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The catalog tabs: every diagram, the user's own, or those shared with the user.</summary>
public enum DrawioCatalogSection
{
    All,
    Owned,
    Shared
}

/// <summary>What the user may do with one diagram, given the role the server granted.</summary>
public static class DrawioClientPolicy
{
    /// <summary>Any granted role opens a diagram, archived or not.</summary>
    public static bool CanOpen(DrawioDiagramRole role, bool archived) =>
        Enum.IsDefined(role);

    public static bool CanEdit(DrawioDiagramRole role, bool archived) =>
        !archived && role is DrawioDiagramRole.Editor or DrawioDiagramRole.Owner;

    public static bool CanRestore(DrawioDiagramRole role, bool archived) =>
        archived && role is DrawioDiagramRole.Editor or DrawioDiagramRole.Owner;

    public static bool CanManageSharing(DrawioDiagramRole role, bool archived, bool canManagePermissions) =>
        !archived && (role == DrawioDiagramRole.Owner || canManagePermissions);

    public static bool CanApplyCorporateProfile(DrawioDiagramRole role, bool archived, bool canEditModule) =>
        canEditModule && CanEdit(role, archived);

    public static bool IsVisibleIn(DrawioDiagramRole role, DrawioCatalogSection section) => section switch
    {
        DrawioCatalogSection.Owned => role == DrawioDiagramRole.Owner,
        DrawioCatalogSection.Shared => role != DrawioDiagramRole.Owner,
        _ => true
    };
}
