/*
 * Runs CoreWorker.RunEnforcementCycleAsync against a boundary that records every call and keeps
 * its own lease and batch state. The tests check the exact order of calls: reading state,
 * acknowledging, the prepare, execute and complete steps of each effect, and completing the batch.
 * The boundary moves its lease array with AccessEnforcementReconciler.Prepare and Complete, so
 * lease phases change as the reconciler defines. A failed verification must stop the cycle,
 * leaving the lease prepared and the batch pending. CoreWorker.Authorize is checked separately
 * against lease phase and expiry.
 */
using System.Globalization;
using System.Security.Cryptography;
using Lanlato.Agent.Core;
using Lanlato.Agent.CoreService;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.LanlatoCore;

public sealed class EnforcementCycleTests
{
    /// <summary>
    /// All policy times and cycle times are offsets from this instant.
    /// </summary>
    private static readonly DateTimeOffset ServerTime = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task StagedBatchIsAppliedAcknowledgedAndCompleted()
    {
        // The second policy was valid when the server sent it but has expired by the time Core
        // runs, so it is rejected rather than failing the whole batch.
        AgentV3AccessPolicy fresh = Policy(Guid.NewGuid(), ServerTime.AddMinutes(5));
        AgentV3AccessPolicy late = Policy(Guid.NewGuid(), ServerTime.AddMinutes(1));
        // The batch's sequence 7 is what CompleteBatchAsync receives at the end.
        var store = new RecordingBoundary { Batch = new(1, 7, ServerTime, [fresh, late]) };

        // The cycle runs two minutes in. The late policy expired at one minute; the fresh one
        // lasts until five.
        await CoreWorker.RunEnforcementCycleAsync(store, null, ServerTime.AddMinutes(2), CancellationToken.None);

        // The expired policy is acknowledged as rejected before any effect runs. The fresh one
        // then goes through prepare, execute and complete. A second read comes before its applied
        // acknowledgement and the batch completion.
        Assert.Equal(["read", "ack rejected lease_expired", "prepare apply", "execute apply", "complete apply", "read",
            "ack applied -", "batch 7"], store.Calls);
        Assert.Equal([late, fresh], store.Acknowledged);
        // Only the fresh policy reaches prepare, so only it leaves a lease.
        Assert.Equal("active", Assert.Single(store.Leases).Phase);
        Assert.Null(store.Batch);
    }

    [Fact]
    public async Task DeniedLocalPermissionRemovesTheLease()
    {
        var store = new RecordingBoundary { Leases = [new(Policy(Guid.NewGuid(), ServerTime.AddMinutes(5)), "active")] };

        // The permission callback refuses every lease, so the existing active lease gets a remove
        // intent. The other tests pass null.
        await CoreWorker.RunEnforcementCycleAsync(store, _ => false, ServerTime.AddMinutes(1), CancellationToken.None);

        Assert.Equal(["read", "prepare remove", "execute remove", "complete remove", "read"], store.Calls);
        // Completing a remove drops the lease from the array.
        Assert.Empty(store.Leases);
    }

    [Fact]
    public async Task UnverifiedEffectStopsTheCycleWithTheLeasePrepared()
    {
        // With Verified false, ExecuteAndVerifyEffectAsync reports that the effect was not
        // confirmed.
        var store = new RecordingBoundary { Batch = new(1, 3, ServerTime, [Policy(Guid.NewGuid(), ServerTime.AddMinutes(5))]), Verified = false };

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => CoreWorker.RunEnforcementCycleAsync(store, null, ServerTime, CancellationToken.None));

        // Prepare ran but complete did not, so the lease stays apply_prepared. The batch is not
        // completed and is still there for the next read.
        Assert.Equal("apply_prepared", Assert.Single(store.Leases).Phase);
        Assert.NotNull(store.Batch);
    }

    [Theory]
    [InlineData("active", 1, true)]
    [InlineData("apply_prepared", 1, false)]
    [InlineData("active", 6, false)]
    public void AuthorityHoldsOnlyForAnActiveUnexpiredLease(string phase, int minutesLater, bool authorized)
    {
        AgentV3AccessPolicy policy = Policy(Guid.NewGuid(), ServerTime.AddMinutes(5));
        // The query carries the policy's resource, grant and lease ids, so it names this exact
        // lease.
        var query = new AccessBrokerAuthorityQuery(Guid.NewGuid(), new(Guid.Parse(policy.ResourceId), Guid.NewGuid(),
            Guid.Parse(policy.GrantId), Guid.Parse(policy.LeaseId)), 2, "S-1-5-21-1-2-3-1001");

        // The rows give three outcomes: active at one minute is authorized, apply_prepared is not,
        // and active at six minutes is past the five-minute expiry.
        var registration = CoreWorker.Authorize(query, [new(policy, phase)], ServerTime.AddMinutes(minutesLater));

        Assert.Equal(authorized, registration is not null);
        if (authorized)
            Assert.Equal(("100.64.0.1", 3389, query.Request.RequestId, query.CorrelationId, ServerTime.AddMinutes(5)),
                (registration!.RdpHost, registration.RdpPort, registration.RequestId, registration.CorrelationId, registration.ExpiresAt));
    }

    private static AgentV3AccessPolicy Policy(Guid lease, DateTimeOffset expires)
    {
        // A fresh random key per policy. Its base64 form and its lowercase hex SHA-256 go into the
        // same policy, so the two values agree.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        var policy = new AgentV3AccessPolicy(Guid.NewGuid().ToString("D"), lease.ToString("D"), Guid.NewGuid().ToString("D"), 1, "",
            "apply", "active", Wire(ServerTime), Wire(expires), 1, 0, 1, Convert.ToBase64String(key),
            Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant(), 1, "100.64.0.2/32", null!, "100.64.0.1/32", null!, "rdp", 3389, false);
        // The digest is computed over the finished policy and then set with with. Changing any
        // field afterwards would leave it stale.
        return policy with { PolicyDigest = AccessEnforcementPolicy.ComputeDigest(policy) };
    }

    /// <summary>
    /// Six fractional digits and a literal Z. The format does not convert offsets, and every value
    /// here already has offset zero.
    /// </summary>
    private static string Wire(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the Store's lease and batch state with the reconciler's own transitions and records
    /// every call in order.
    /// </summary>
    private sealed class RecordingBoundary : IAccessCoreBoundary
    {
        public AgentV3AccessPolicies? Batch;
        public AccessLocalLease[] Leases = [];
        public bool Verified = true;
        public readonly List<string> Calls = [];
        public readonly List<AgentV3AccessPolicy> Acknowledged = [];

        public Task<AccessStoreSnapshot> ReadStateAsync(CancellationToken cancellation)
        {
            Calls.Add("read");
            // The third field is the batch's sequence, or 0 when no batch is pending.
            return Task.FromResult(new AccessStoreSnapshot(Batch, Leases, Batch?.Sequence ?? 0));
        }

        public Task<AccessLocalLease> PrepareEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation)
        {
            Calls.Add("prepare " + intent.Kind);
            // Prepare returns a new array, and its last element is returned as the lease just
            // prepared.
            Leases = AccessEnforcementReconciler.Prepare(Leases, intent);
            return Task.FromResult(Leases.Last());
        }

        public Task<bool> ExecuteAndVerifyEffectAsync(AccessEnforcementIntent intent, CancellationToken cancellation)
        {
            Calls.Add("execute " + intent.Kind);
            return Task.FromResult(Verified);
        }

        public Task CompleteEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation)
        {
            Calls.Add("complete " + intent.Kind);
            Leases = AccessEnforcementReconciler.Complete(Leases, Guid.Parse(intent.Policy.LeaseId), intent.Kind);
            return Task.CompletedTask;
        }

        public Task EnqueueAcknowledgementAsync(long batchSequence, AgentV3AccessPolicy policy, string status, string? errorCode, DateTimeOffset nowUtc, CancellationToken cancellation)
        {
            Calls.Add($"ack {status} {errorCode ?? "-"}");
            Acknowledged.Add(policy);
            return Task.CompletedTask;
        }

        public Task CompleteBatchAsync(long sequence, CancellationToken cancellation)
        {
            Calls.Add("batch " + sequence);
            // Clearing the batch makes every later read see no pending batch.
            Batch = null;
            return Task.CompletedTask;
        }
    }
}
