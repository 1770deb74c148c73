namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// The caller's access to each QWS entry; Id is the entry (treasury, legal).
/// </summary>
public sealed record QwsAccessResponse(IReadOnlyList<QwsPermissionStateDto> Entries, long PermissionRevision);
