namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>At start, releases a tunnel left running or recovering by an earlier session when it keeps this machine off the internet.</summary>
public sealed class VpnStartupRecovery(IVpnServiceClient service, Func<CancellationToken, Task<bool>> internetCheck)
{
    public async Task<bool> ReleaseUnhealthyTunnelAsync(CancellationToken cancellationToken)
    {
        VpnServiceStatus status = await service.GetStatusAsync(cancellationToken);
        if (!status.Running && !VpnTunnelCoordinator.IsRecovering(status.RecoveryState)) return false;
        if (await internetCheck(cancellationToken)) return false;
        return !(await service.StopAsync(cancellationToken)).Running;
    }
}
