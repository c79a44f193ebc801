/*
 * Runs an authorized maintenance window that stops the collector and store services, runs a
 * caller-supplied data step while both are down, then restarts the store before the collector and
 * waits for a fresh healthy heartbeat from each. The lease is checked against the authorization,
 * published and acknowledged before any service is touched. A failure after a stop restarts
 * whatever is still marked stopped and rethrows.
 */
namespace Lanlato.Agent.Core;

public sealed record GapRecoveryServiceSequenceResult(Guid RecoveryId, DateTimeOffset CompletedAtUtc, string[] RestartedServices);

public static class GapRecoveryServiceSequence {
    private const string Collector="LanlatoCollector";
    private const string Store="LanlatoStore";
    public static async Task<GapRecoveryServiceSequenceResult> RunAsync(CollectorGapRecoveryAuthorizationBinding authorization,GapRecoveryMaintenanceLease lease,IGapRecoveryServiceRuntime runtime,Func<CancellationToken,Task> stoppedDataTransaction,DateTimeOffset nowUtc,CancellationToken cancellation){
        ArgumentNullException.ThrowIfNull(authorization);ArgumentNullException.ThrowIfNull(runtime);ArgumentNullException.ThrowIfNull(stoppedDataTransaction);
        GapRecoveryMaintenanceLeasePolicy.Validate(lease,nowUtc,authorization.RecoveryId,authorization.AuthorizationSha256);
        // Beyond Validate's binding to this recovery id and authorization hash, a lease may not
        // outlive the authorization itself.
        if(lease.ExpiresAtUtc>authorization.ExpiresAtUtc)throw new UnauthorizedAccessException("Maintenance lease exceeds recovery authorization.");
        bool collectorStopped=false,storeStopped=false;
        await runtime.PublishLeaseAsync(lease,cancellation);
        await runtime.WaitForLeaseAcknowledgementAsync(lease,cancellation);
        try{
            // Each flag is set only after its stop call returns, so a stop that throws leaves its
            // flag false and the catch block skips that service.
            await runtime.StopAsync(Collector,cancellation);collectorStopped=true;
            await runtime.StopAsync(Store,cancellation);storeStopped=true;
            if(!await runtime.IsStoppedAsync(Collector,cancellation)||!await runtime.IsStoppedAsync(Store,cancellation))throw new InvalidOperationException("Gap recovery service stop could not be proven.");
            await stoppedDataTransaction(cancellation);
            await runtime.StartAsync(Store,cancellation);storeStopped=false;
            await runtime.WaitForFreshHealthyHeartbeatAsync(Store,cancellation);
            await runtime.StartAsync(Collector,cancellation);collectorStopped=false;
            await runtime.WaitForFreshHealthyHeartbeatAsync(Collector,cancellation);
            if(!await runtime.AreSupervisorCircuitsClosedAsync(cancellation))throw new InvalidOperationException("Supervisor recovery circuits are not closed after gap recovery.");
            await runtime.RemoveLeaseAsync(lease,cancellation);
            // Completion time is read from the system clock here, not taken from nowUtc.
            return new(authorization.RecoveryId,DateTimeOffset.UtcNow,[Store,Collector]);
        }catch{
            // CancellationToken.None lets cleanup run even when the failure was a cancellation,
            // and swallowed restart errors let throw rethrow the original exception.
            if(storeStopped)try{await runtime.StartAsync(Store,CancellationToken.None);}catch{}
            if(collectorStopped)try{await runtime.StartAsync(Collector,CancellationToken.None);}catch{}
            throw;
        }
    }
}
