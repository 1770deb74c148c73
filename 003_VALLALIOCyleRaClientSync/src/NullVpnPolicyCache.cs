/*
 * Implements the policy cache with no storage at all: loads always yield no snapshot, and saves
 * and clears do nothing.
 */
namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>Explicit no-persistence cache. It cannot manufacture rollback evidence.</summary>
public sealed class NullVpnPolicyCache : IVpnPolicyCache
{
    /// <summary>
    /// A null snapshot fails the coordinator's cached-snapshot check, so every load falls through
    /// to a full refresh.
    /// </summary>
    public Task<VpnPolicySnapshot?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult<VpnPolicySnapshot?>(null);
    public Task SaveAsync(VpnPolicySnapshot snapshot, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ClearAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
