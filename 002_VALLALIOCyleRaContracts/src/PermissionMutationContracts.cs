namespace VALLALIO.CyleRa.Contracts;

/// <summary>The caller's own rights: Crud and Extended are the permission bit masks, Revision the permission revision.</summary>
public sealed record CurrentCapabilitiesResponse(int Crud, int Extended, long Revision);

/// <summary>Effective rights of one principal in one module scope, against the required masks.</summary>
public sealed record EffectivePermissionsResponse(bool Allowed, int Crud, int Extended, long PermissionRevision);

public sealed record PermissionMutationResponse(PermissionGrantDto Grant, long PermissionRevision);

public sealed record PrincipalMutationResponse(PrincipalDto Principal, long PermissionRevision);

public sealed record PermissionGroupMutationResponse(PermissionGroupDto Group, long PermissionRevision);
