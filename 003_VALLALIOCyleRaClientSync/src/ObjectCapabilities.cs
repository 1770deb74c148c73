namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The CRUD bits of CurrentCapabilitiesResponse.Crud.</summary>
[Flags]
public enum ObjectCapabilities
{
    None = 0,
    Create = 1,
    View = 2,
    Update = 4
}
