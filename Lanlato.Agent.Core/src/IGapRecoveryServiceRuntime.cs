/*
 * Declares the runtime operations gap recovery relies on: publishing a maintenance lease, awaiting
 * its acknowledgement and removing it; stopping, checking and starting a named service and waiting
 * for a fresh healthy heartbeat; and checking that supervisor circuits are closed.
 */
namespace Lanlato.Agent.Core;

public interface IGapRecoveryServiceRuntime
{
    Task PublishLeaseAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation);
    Task WaitForLeaseAcknowledgementAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation);
    Task StopAsync(string serviceName, CancellationToken cancellation);
    Task<bool> IsStoppedAsync(string serviceName, CancellationToken cancellation);
    Task StartAsync(string serviceName, CancellationToken cancellation);
    Task WaitForFreshHealthyHeartbeatAsync(string serviceName, CancellationToken cancellation);
    Task<bool> AreSupervisorCircuitsClosedAsync(CancellationToken cancellation);
    Task RemoveLeaseAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation);
}
