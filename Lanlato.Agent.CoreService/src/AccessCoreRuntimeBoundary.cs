using System.Runtime.Versioning;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.CoreService;

/// <summary>
/// Core's side of access enforcement: state, prepare, completion, acknowledgements and batch
/// completion go to the Store under the core role; the platform effect itself goes to the broker,
/// which alone may touch the tunnel, routes and firewall.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AccessCoreRuntimeBoundary(
    Guid installationId,
    ExpectedPipePeer storePeer,
    ServerScope scope,
    IAccessPlatformEffectAdapter platform) : IAccessCoreBoundary
{
    // The leases of the last read, which tell a removal whether another lease still uses the
    // same device peer.
    private AccessLocalLease[] leases = [];

    public async Task<AccessStoreSnapshot> ReadStateAsync(CancellationToken cancellation)
    {
        var snapshot = await AccessStorePipeClient.ReadForCoreAsync(installationId, storePeer, scope, cancellation).ConfigureAwait(false);
        leases = snapshot.LocalLeases;
        return snapshot;
    }

    public Task<AccessLocalLease> PrepareEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation) =>
        AccessStorePipeClient.PrepareFromCoreAsync(installationId, storePeer, scope, intent, nowUtc, cancellation);

    public async Task<bool> ExecuteAndVerifyEffectAsync(AccessEnforcementIntent intent, CancellationToken cancellation)
    {
        if (intent.Kind == "apply")
            return intent.PreviousPolicy is { } previous
                ? await platform.RenewAndVerifyAsync(previous, intent.Policy, false, cancellation).ConfigureAwait(false)
                : await platform.ApplyAndVerifyAsync(intent.Policy, cancellation).ConfigureAwait(false);
        // A dropped renewal first brings its firewall rules to the renewed form, which the removal
        // below then matches exactly.
        if (intent.PreviousPolicy is { } predecessor
            && !await platform.RenewAndVerifyAsync(predecessor, intent.Policy, true, cancellation).ConfigureAwait(false))
            return false;
        // Leases of one device share its WireGuard peer and routes, so they stay while another
        // lease still holds them.
        var target = AccessEnforcementPolicy.ValidateStored(intent.Policy);
        var retainPeer = leases.Select(lease => AccessEnforcementPolicy.ValidateStored(lease.Policy))
            .Any(other => other.LeaseId != target.LeaseId && AccessWindowsDataplanePlan.SamePeer(target, other));
        return await platform.RemoveAndVerifyAsync(intent.Policy, retainPeer, cancellation).ConfigureAwait(false);
    }

    public Task CompleteEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation) =>
        AccessStorePipeClient.CompleteEffectFromCoreAsync(installationId, storePeer, scope,
            Guid.ParseExact(intent.Policy.LeaseId, "D"), intent.Policy.PolicyDigest, intent.Kind, nowUtc, cancellation);

    public Task EnqueueAcknowledgementAsync(long batchSequence, AgentV3AccessPolicy policy, string status, string? errorCode, DateTimeOffset nowUtc, CancellationToken cancellation) =>
        AccessStorePipeClient.EnqueueAcknowledgementFromCoreAsync(installationId, storePeer, scope, batchSequence, policy, status, errorCode, nowUtc, cancellation);

    public Task CompleteBatchAsync(long sequence, CancellationToken cancellation) =>
        AccessStorePipeClient.CompleteBatchFromCoreAsync(installationId, storePeer, scope, sequence, cancellation);
}
