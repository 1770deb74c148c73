/*
 * Carries a Draw.io access result: allowed flag, permission revision, management right and Crud.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record DrawioAccessResponse(bool Allowed, long PermissionRevision, bool CanManagePermissions, int Crud);
