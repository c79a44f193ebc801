/*
 * Maintains firewall rule shards as chains of generation-numbered snapshots kept in a journal.
 * Each shard holds the bans for one endpoint, protocol, address width and keyed bucket. Apply,
 * RequestRemoval and Guard each first rebuild the current shard set with RecoverCurrent. They then
 * compute successor snapshots and push Add, Superset, Subset or Remove transitions through the
 * workflow one at a time. Apply and RequestRemoval accept only a TCP/UDP lease pair for one ban,
 * bound to this installation and scope. Transition IDs are hashed from the operation, generation
 * and logical names, so repeating a request over the same state yields the same IDs.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

public sealed class FirewallShardCoordinator : IDisposable
{
    private readonly IFirewallShardJournal journal;
    private readonly FirewallShardWorkflow workflow;
    /// <summary>
    /// Bucket key derived from the local key, passed to bucket selection and to every snapshot
    /// created here, while the workflow receives the local key itself; Dispose zeroes this copy.
    /// </summary>
    private readonly byte[] shardKey;
    private readonly Guid installationId;
    private readonly ServerScope scope;

    public FirewallShardCoordinator(IFirewallShardAdapter firewall, IFirewallShardJournal journal,
        byte[] localKey, Guid installationId, ServerScope scope)
    {
        // A key other than 32 bytes, or an empty installation, organization or server ID, throws
        // before anything is derived.
        if (localKey.Length != 32 || installationId == Guid.Empty ||
            scope.OrganizationId == Guid.Empty || scope.ServerId == Guid.Empty) throw new ArgumentException("Bound shard coordinator identity and 256-bit key required.");
        this.journal = journal; this.installationId = installationId; this.scope = scope;
        shardKey = FirewallShardKeys.DeriveBucketKey(localKey);
        workflow = new FirewallShardWorkflow(firewall, journal, localKey);
    }

    /// <summary>
    /// Returns rejected_by_safety when a lease has expired or fails safetyAllows, otherwise
    /// local_rule_verified; a lease whose identical member is already in its shard is skipped, so
    /// repeating the same pair writes nothing new.
    /// </summary>
    public string Apply(FirewallLease[] leases, Func<FirewallLease, bool> safetyAllows, Func<DateTimeOffset> utcNow)
    {
        ValidateRequest(leases);
        ArgumentNullException.ThrowIfNull(safetyAllows); ArgumentNullException.ThrowIfNull(utcNow);
        // The whole pair is checked before the first write, so neither half is written if either
        // is refused at this point.
        if (leases.Any(lease => lease.ExpiresUtc <= utcNow() || !safetyAllows(lease))) return "rejected_by_safety";
        var snapshots = RecoverCurrent();
        // Protocol order puts 6 before 17, giving a fixed TCP-then-UDP write order.
        foreach (var lease in leases.OrderBy(value => value.Protocol))
        {
            var key = KeyFor(lease);
            snapshots.TryGetValue(key, out var predecessor);
            var member = MemberFor(lease);
            // A shard is bound to one local address and port; a lease mapping to it with another
            // endpoint, or a differing member under the same ban ID, throws instead of
            // overwriting.
            if (predecessor is not null)
            {
                if (predecessor.LocalAddress != lease.LocalAddress || predecessor.LocalPort != lease.LocalPort)
                    throw new InvalidDataException("Shard endpoint identity conflict.");
                var existing = predecessor.Members.SingleOrDefault(value => value.BanId == lease.BanId);
                if (existing is not null)
                {
                    if (existing == member) continue;
                    throw new InvalidDataException("Shard logical member identity conflict.");
                }
            }
            // Checked again right before each write because utcNow moves on; if the UDP lease is
            // refused here, the TCP transition written in the previous iteration stays in place.
            if (lease.ExpiresUtc <= utcNow() || !safetyAllows(lease)) return "rejected_by_safety";
            // A new shard continues from the highest generation the journal holds for this key, so
            // a shard removed at generation 4 returns as generation 5 rather than 1.
            var successor = FirewallShardSnapshot.Create(key, predecessor is null ? LastGeneration(key) + 1 :
                predecessor.Generation + 1, lease.LocalAddress, lease.LocalPort,
                (predecessor?.Members ?? Array.Empty<FirewallShardMember>()).Append(member), shardKey);
            var kind = predecessor is null ? FirewallShardTransitionKind.Add : FirewallShardTransitionKind.Superset;
            // Hashing the rule name with the successor generation makes a retried apply over the
            // same state reproduce the same transition ID.
            workflow.Apply(new FirewallShardTransition(TransitionId(lease.RuleName, "apply",
                successor.Generation), kind, predecessor, successor), SnapshotAllowed);
            snapshots[key] = successor;
        }
        return "local_rule_verified";
    }

    /// <summary>
    /// Absent shards or members are skipped, so repeating a removal does nothing, but a stored
    /// member that differs from the lease throws.
    /// </summary>
    public void RequestRemoval(FirewallLease[] leases)
    {
        ValidateRequest(leases);
        var snapshots = RecoverCurrent();
        foreach (var lease in leases.OrderBy(value => value.Protocol))
        {
            var key = KeyFor(lease);
            if (!snapshots.TryGetValue(key, out var predecessor)) continue;
            var expected = predecessor.Members.SingleOrDefault(value => value.BanId == lease.BanId);
            if (expected is null) continue;
            if (expected != MemberFor(lease)) throw new InvalidDataException("Shard removal member mismatch.");
            var remaining = predecessor.Members.Where(value => value.BanId != lease.BanId).ToArray();
            // Removing the last member yields a Remove with no successor; otherwise a Subset.
            var successor = remaining.Length == 0 ? null : FirewallShardSnapshot.Create(key,
                predecessor.Generation + 1, predecessor.LocalAddress, predecessor.LocalPort, remaining, shardKey);
            var kind = successor is null ? FirewallShardTransitionKind.Remove : FirewallShardTransitionKind.Subset;
            // Remove IDs use the predecessor generation because a Remove has no successor.
            workflow.Apply(new FirewallShardTransition(TransitionId(lease.RuleName, "remove",
                predecessor.Generation), kind, predecessor, successor), SnapshotAllowed);
            if (successor is null) snapshots.Remove(key); else snapshots[key] = successor;
        }
    }

    /// <summary>
    /// Strips expired members from every current shard and reports the count removed plus the
    /// logical names whose shard transition failed.
    /// </summary>
    public GuardResult Guard(DateTimeOffset now, bool clockTrusted)
    {
        if (now.Offset != TimeSpan.Zero) throw new ArgumentException("UTC required.");
        var removed = 0; var failed = new List<string>();
        foreach (var predecessor in RecoverCurrent().Values.OrderBy(value => value.RuleName, StringComparer.Ordinal))
        {
            // With clockTrusted false every member is selected regardless of ExpiresUtc, emptying
            // each shard.
            var expired = predecessor.Members.Where(value => !clockTrusted || value.ExpiresUtc <= now).ToArray();
            if (expired.Length == 0) continue;
            try
            {
                var remaining = predecessor.Members.Except(expired).ToArray();
                var successor = remaining.Length == 0 ? null : FirewallShardSnapshot.Create(predecessor.Key,
                    predecessor.Generation + 1, predecessor.LocalAddress, predecessor.LocalPort, remaining, shardKey);
                // Names are sorted before joining with '|' so the guard transition ID does not
                // depend on member order.
                var identity = string.Join('|', expired.Select(value => LogicalRuleName(value,
                    predecessor.Key.Protocol)).Order(StringComparer.Ordinal));
                var kind = successor is null ? FirewallShardTransitionKind.Remove : FirewallShardTransitionKind.Subset;
                workflow.Apply(new FirewallShardTransition(TransitionId(identity, "guard",
                    predecessor.Generation), kind, predecessor, successor), SnapshotAllowed);
                removed += expired.Length;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // A failure in one shard is recorded and the loop continues; exception types
                // outside this list propagate.
                failed.AddRange(expired.Select(value => LogicalRuleName(value,
                    predecessor.Key.Protocol)));
            }
        }
        return new GuardResult(removed, failed.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Rebuilds one lease per shard member, taking endpoint, protocol and local address from the
    /// shard and the rest from the member.
    /// </summary>
    public FirewallLease[] ExportCurrentLeases() => RecoverCurrent().Values.SelectMany(snapshot => snapshot.Members.Select(member =>
        new FirewallLease(scope, installationId, member.BanId, snapshot.Key.EndpointId, member.BanGeneration,
            member.PolicyVersion, member.MappingVersion, snapshot.Key.Protocol, snapshot.LocalAddress, snapshot.LocalPort,
            member.RemoteAddress, member.CreatedUtc, member.ExpiresUtc))).OrderBy(value => value.BanId).ThenBy(value => value.Protocol).ToArray();

    private Dictionary<FirewallShardKey, FirewallShardSnapshot> RecoverCurrent()
    {
        // Per key the highest generation wins; a Remove carries its predecessor's generation and
        // so ties with the transition that created it, e.g. Add gen 1 and Remove of gen 1 both
        // rank 1, and sorting Remove last makes the key drop out.
        var latest = journal.Read().Values.GroupBy(value => KeyOf(value.Transition)).Select(group =>
            group.OrderBy(value => TransitionGeneration(value.Transition)).ThenBy(value => value.Transition.Kind == FirewallShardTransitionKind.Remove ? 1 : 0).Last()).ToArray();
        var current = new Dictionary<FirewallShardKey, FirewallShardSnapshot>();
        foreach (var value in latest)
        {
            // Each chosen transition goes through the workflow again before its successor counts
            // as current state.
            workflow.Apply(value.Transition, SnapshotAllowed);
            if (value.Transition.Kind != FirewallShardTransitionKind.Remove)
                current[KeyOf(value.Transition)] = value.Transition.Successor!;
        }
        return current;
    }

    /// <summary>
    /// Address width is the remote address length in bits: 4 bytes give 32, 16 give 128.
    /// </summary>
    private FirewallShardKey KeyFor(FirewallLease lease)
    {
        lease.Validate();
        if (lease.InstallationId != installationId || lease.Scope != scope) throw new UnauthorizedAccessException("Shard lease scope mismatch.");
        var remote = IpPolicy.Parse(lease.RemoteAddress);
        return new(scope, installationId, lease.EndpointId, lease.Protocol, remote.GetAddressBytes().Length * 8,
            FirewallShardKey.SelectBucket(lease.EndpointId, lease.Protocol, remote, shardKey));
    }

    /// <summary>
    /// Passed to every workflow call; admits only snapshots keyed to this installation ID and
    /// scope.
    /// </summary>
    private bool SnapshotAllowed(FirewallShardSnapshot snapshot) => snapshot.Key.InstallationId ==
        installationId && snapshot.Key.Scope == scope;
    /// <summary>
    /// With no history this returns 0, so a first Add gets generation 1.
    /// </summary>
    private long LastGeneration(FirewallShardKey key) =>
        journal.Read().Values.Where(value => KeyOf(value.Transition) == key).Select(value => TransitionGeneration(value.Transition)).DefaultIfEmpty().Max();
    /// <summary>
    /// Runs KeyFor on each lease purely for its validation and scope checks; the keys are
    /// discarded.
    /// </summary>
    private void ValidateRequest(FirewallLease[] leases)
    {
        ArgumentNullException.ThrowIfNull(leases);
        if (leases.Length != 2 || !leases.Select(value => value.Protocol).Order().SequenceEqual([6, 17]) ||
            leases.Select(value => value.BanId).Distinct().Count() != 1) throw new InvalidDataException("Exactly one TCP/UDP logical ban pair is required.");
        foreach (var lease in leases) KeyFor(lease);
    }
    private static FirewallShardMember MemberFor(FirewallLease lease)
        => new(lease.BanId, lease.Generation, lease.PolicyVersion, lease.MappingVersion,
            lease.RemoteAddress, lease.CreatedUtc, lease.ExpiresUtc);
    private string LogicalRuleName(FirewallShardMember member, int protocol)
        => $"Lanlato3/{installationId:D}/{member.BanId:D}/{member.BanGeneration}/{protocol}";
    private static FirewallShardKey KeyOf(FirewallShardTransition transition)
        => (transition.Successor ?? transition.Predecessor ?? throw new InvalidDataException("Empty shard transition.")).Key;
    private static long TransitionGeneration(FirewallShardTransition transition)
        => (transition.Successor ?? transition.Predecessor ?? throw new InvalidDataException("Empty shard transition.")).Generation;
    /// <summary>
    /// SHA-256 over a versioned text of operation, generation and identity; the first 16 bytes
    /// become the Guid.
    /// </summary>
    private static Guid TransitionId(string logicalIdentity, string operation, long generation)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes($"Lanlato3-shard-transition-v1\n{operation}\n{generation}\n{logicalIdentity}")).AsSpan(0, 16));
    /// <summary>
    /// The workflow is disposed before the derived bucket key is zeroed in place.
    /// </summary>
    public void Dispose() { workflow.Dispose(); CryptographicOperations.ZeroMemory(shardKey); }
}
