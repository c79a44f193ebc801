/*
 * Drives FirewallShardCoordinator, which turns a ban's TCP and UDP leases into per-bucket shard
 * rules. It uses a dictionary-backed journal that records each transition's state path, and an
 * adapter that keeps rules in memory and logs every add, enable and delete. The tests check that
 * bans move through Add, Superset, Subset and Remove, with each successor enabled before its
 * predecessor is deleted. They also check that Guard drops expired members, or everything on an
 * untrusted clock; that refusals write nothing; that a foreign rule under a shard's name is left
 * alone; and that bucket selection is keyed and stable.
 */
using Lanlato.Agent.Core;

namespace Lanlato.Tests.Core;

public sealed class FirewallShardCoordinatorTests
{
    private static readonly ServerScope Scope = new(Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"));
    private static readonly Guid Installation = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid Endpoint = Guid.Parse("44444444-4444-4444-4444-444444444444");
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly byte[] LocalKey = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    private sealed class MemoryJournal : IFirewallShardJournal
    {
        /// <summary>
        /// Latest state of each transition, overwritten on every append.
        /// </summary>
        public readonly Dictionary<Guid, FirewallShardTransitionEntry> Entries = [];
        /// <summary>
        /// Each distinct state a transition passed through, in order, compared with StatePath at
        /// the end of the first test.
        /// </summary>
        public readonly Dictionary<Guid, List<FirewallShardTransitionState>> Paths = [];

        /// <summary>
        /// Returns a copy so later appends do not change what a caller already read.
        /// </summary>
        public IReadOnlyDictionary<Guid, FirewallShardTransitionEntry> Read() => new Dictionary<Guid, FirewallShardTransitionEntry>(Entries);

        public void Append(FirewallShardTransition transition, FirewallShardTransitionState state)
        {
            Entries[transition.TransitionId] = new(transition, state);
            if (!Paths.TryGetValue(transition.TransitionId, out var path)) Paths[transition.TransitionId] = path = [];
            // Re-appending the current state on recovery is a no-op for the path.
            if (path.Count == 0 || path[^1] != state) path.Add(state);
        }
    }

    private sealed class RecordingAdapter : IFirewallShardAdapter
    {
        public readonly Dictionary<string, FirewallShardObservation> Rules = new(StringComparer.Ordinal);
        public readonly List<string> Operations = [];

        /// <summary>
        /// An absent rule reads as null.
        /// </summary>
        public FirewallShardObservation Read(string name) => Rules.GetValueOrDefault(name)!;

        public void AddDisabled(FirewallShardSnapshot snapshot, string metadata)
        {
            Operations.Add("add " + snapshot.RuleName);
            // Stores the rule disabled, with the snapshot's protocol, local endpoint and member
            // addresses and the given metadata; Dictionary.Add throws if the name is already
            // taken.
            Rules.Add(snapshot.RuleName, new(snapshot.RuleName, metadata, snapshot.Key.Protocol, snapshot.LocalAddress,
                snapshot.LocalPort, snapshot.Members.Select(member => member.RemoteAddress).ToArray(), false, true, true, 7,
                "", "", "All", "*", false));
        }

        public void Enable(string name)
        {
            Operations.Add("enable " + name);
            // Records are immutable, so enabling replaces the stored rule with a copy.
            Rules[name] = Rules[name] with { Enabled = true };
        }

        public void Delete(string name)
        {
            Operations.Add("delete " + name);
            Rules.Remove(name);
        }
    }

    private static FirewallLease[] Pair(Guid banId, string remote, DateTimeOffset? expires = null) =>
        new[] { 6, 17 }.Select(protocol => new FirewallLease(Scope, Installation, banId, Endpoint, 1, 1, 1, protocol,
            "192.0.2.10", 3389, remote, Now.AddMinutes(-1), expires ?? Now.AddHours(1))).ToArray();

    /// <summary>Two remote addresses that share both the TCP and the UDP bucket.</summary>
    private static (string First, string Second) SameBucketAddresses()
    {
        // Buckets depend on the key derived from LocalKey, so the matching address is found by
        // search rather than fixed.
        var bucketKey = FirewallShardKeys.DeriveBucketKey(LocalKey);
        int Bucket(string address, int protocol) => FirewallShardKey.SelectBucket(Endpoint, protocol, IpPolicy.Parse(address), bucketKey);
        const string first = "100.64.0.1";
        for (var i = 2; i < 65536; i++)
        {
            var candidate = $"100.64.{i / 256}.{i % 256}";
            if (Bucket(candidate, 6) == Bucket(first, 6) && Bucket(candidate, 17) == Bucket(first, 17)) return (first, candidate);
        }
        throw new InvalidOperationException("No shared bucket found.");
    }

    private static FirewallShardCoordinator Coordinator(RecordingAdapter adapter, MemoryJournal journal) =>
        new(adapter, journal, LocalKey, Installation, Scope);

    private static FirewallShardTransitionKind[] Kinds(MemoryJournal journal, int skip) =>
        journal.Paths.Keys.Skip(skip).Select(id => journal.Entries[id].Transition.Kind).ToArray();

    [Fact]
    public void BansMoveThroughAddSupersetSubsetAndRemove()
    {
        var adapter = new RecordingAdapter();
        var journal = new MemoryJournal();
        using var coordinator = Coordinator(adapter, journal);
        var (firstAddress, secondAddress) = SameBucketAddresses();
        var first = Pair(Guid.NewGuid(), firstAddress);
        var second = Pair(Guid.NewGuid(), secondAddress);

        // The first ban writes one Add per protocol and leaves two enabled rules.
        Assert.Equal("local_rule_verified", coordinator.Apply(first, _ => true, () => Now));
        Assert.Equal([FirewallShardTransitionKind.Add, FirewallShardTransitionKind.Add], Kinds(journal, 0));
        Assert.Equal(2, adapter.Rules.Count);
        Assert.All(adapter.Rules.Values, rule => Assert.True(rule.Enabled));
        // Each rule is added disabled and enabled only after readback; TCP comes before UDP.
        Assert.Equal(4, adapter.Operations.Count);
        Assert.StartsWith("add ", adapter.Operations[0]);
        Assert.StartsWith("enable ", adapter.Operations[1]);
        // The first rule added carries protocol 6 in its name.
        Assert.Contains("/6/32/", adapter.Operations[0]);

        // A retry of the same pair changes nothing.
        Assert.Equal("local_rule_verified", coordinator.Apply(first, _ => true, () => Now));
        Assert.Equal(4, adapter.Operations.Count);

        // The second ban shares both buckets, so each shard grows into a generation-2 superset and
        // the generation-1 rule goes only after the successor is enabled.
        coordinator.Apply(second, _ => true, () => Now);
        // Skipping the two Adds reaches the Supersets.
        Assert.Equal([FirewallShardTransitionKind.Superset, FirewallShardTransitionKind.Superset], Kinds(journal, 2));
        Assert.Equal(2, adapter.Rules.Count);
        Assert.All(adapter.Rules.Values, rule =>
        {
            Assert.EndsWith("/2", rule.Name);
            // Each generation-2 rule holds both remote addresses.
            Assert.Equal([firstAddress, secondAddress], rule.RemoteAddresses.Order(StringComparer.Ordinal));
        });
        // Operations 5 to 7 are the first shard's swap: add the successor, enable it, then delete
        // the generation-1 rule.
        var supersetOps = adapter.Operations.Skip(4).Take(3).ToArray();
        Assert.Equal(["add", "enable", "delete"], supersetOps.Select(op => op.Split(' ')[0]));
        // Four leases: two bans times two protocols.
        Assert.Equal(4, coordinator.ExportCurrentLeases().Length);

        coordinator.RequestRemoval(first);
        // Removing the first ban shrinks each shard to the second address instead of deleting it.
        Assert.Equal([FirewallShardTransitionKind.Subset, FirewallShardTransitionKind.Subset], Kinds(journal, 4));
        Assert.All(adapter.Rules.Values, rule => Assert.Equal([secondAddress], rule.RemoteAddresses));

        coordinator.RequestRemoval(second);
        // Removing the last member removes the shard rules themselves.
        Assert.Equal([FirewallShardTransitionKind.Remove, FirewallShardTransitionKind.Remove], Kinds(journal, 6));
        Assert.Empty(adapter.Rules);
        Assert.Empty(coordinator.ExportCurrentLeases());

        // Every transition walked exactly its kind's journal path to Completed.
        Assert.All(journal.Paths, pair =>
            Assert.Equal(FirewallShardTransition.StatePath(journal.Entries[pair.Key].Transition.Kind), pair.Value));

        // A removed key starts again after its last journaled generation (the Remove of 3).
        coordinator.Apply(first, _ => true, () => Now);
        // Generations ran 1 for Add, 2 for Superset and 3 for Subset, and Remove took down 3, so
        // the reapplied ban gets generation 4.
        Assert.All(adapter.Rules.Keys, name => Assert.EndsWith("/4", name));
    }

    [Fact]
    public void GuardRemovesExpiredMembersAndEverythingWhenTheClockIsUntrusted()
    {
        var adapter = new RecordingAdapter();
        var journal = new MemoryJournal();
        using var coordinator = Coordinator(adapter, journal);
        var (firstAddress, secondAddress) = SameBucketAddresses();
        // Both bans share buckets; the first expires five minutes after Now, the second in two
        // hours.
        coordinator.Apply(Pair(Guid.NewGuid(), firstAddress, Now.AddMinutes(5)), _ => true, () => Now);
        coordinator.Apply(Pair(Guid.NewGuid(), secondAddress, Now.AddHours(2)), _ => true, () => Now);

        // Ten minutes on, the first ban has expired in both shards, so both rules are replaced and
        // RemovedRules counts 2.
        var result = coordinator.Guard(Now.AddMinutes(10), clockTrusted: true);
        Assert.Equal(2, result.RemovedRules);
        Assert.Empty(result.FailedRuleIds);
        Assert.All(adapter.Rules.Values, rule => Assert.Equal([secondAddress], rule.RemoteAddresses));
        // A second run at the same time finds nothing more to remove.
        Assert.Equal(0, coordinator.Guard(Now.AddMinutes(10), clockTrusted: true).RemovedRules);

        // With the clock untrusted every rule goes, though the remaining leases have not expired
        // at Now.
        result = coordinator.Guard(Now, clockTrusted: false);
        Assert.Equal(2, result.RemovedRules);
        Assert.Empty(adapter.Rules);
    }

    [Fact]
    public void RefusalsWriteNothing()
    {
        var adapter = new RecordingAdapter();
        var journal = new MemoryJournal();
        using var coordinator = Coordinator(adapter, journal);
        var pair = Pair(Guid.NewGuid(), "203.0.113.7");

        // A safety predicate returning false refuses the pair.
        Assert.Equal("rejected_by_safety", coordinator.Apply(pair, _ => false, () => Now));
        // A clock two hours on, past the leases' one-hour expiry, is refused too.
        Assert.Equal("rejected_by_safety", coordinator.Apply(pair, _ => true, () => Now.AddHours(2)));
        // Not a TCP/UDP pair of one ban.
        Assert.Throws<InvalidDataException>(() => coordinator.Apply([pair[0], pair[0]], _ => true, () => Now));
        // Another installation's lease.
        Assert.Throws<UnauthorizedAccessException>(() => coordinator.Apply(
            pair.Select(lease => lease with { InstallationId = Guid.NewGuid() }).ToArray(), _ => true, () => Now));
        // None of the refusals reached the journal or the firewall.
        Assert.Empty(journal.Entries);
        Assert.Empty(adapter.Operations);
    }

    [Fact]
    public void AForeignRuleUnderTheShardNameIsNeverOverwritten()
    {
        var adapter = new RecordingAdapter();
        var journal = new MemoryJournal();
        // The same rules as this coordinator would write, but carrying someone else's metadata.
        var recording = new RecordingAdapter();
        using (var scratch = Coordinator(recording, new MemoryJournal()))
            scratch.Apply(Pair(Guid.NewGuid(), "203.0.113.7"), _ => true, () => Now);
        // Copies of the rules this coordinator would create for that address, differing only in
        // metadata.
        foreach (var rule in recording.Rules.Values) adapter.Rules.Add(rule.Name, rule with { Metadata = "foreign" });
        using var coordinator = Coordinator(adapter, journal);
        // A new ban on the same address selects the same buckets and so the same rule names; the
        // coordinator throws instead of touching the foreign rules.
        Assert.Throws<InvalidDataException>(() => coordinator.Apply(Pair(Guid.NewGuid(), "203.0.113.7"), _ => true, () => Now));
        Assert.Empty(adapter.Operations);
        Assert.All(adapter.Rules.Values, rule => Assert.Equal("foreign", rule.Metadata));
    }

    [Fact]
    public void BucketSelectionIsKeyedAndStable()
    {
        var key = FirewallShardKeys.DeriveBucketKey(LocalKey);
        // A second key derived from different local key bytes.
        var otherKey = FirewallShardKeys.DeriveBucketKey(new byte[32]);
        var address = IpPolicy.Parse("203.0.113.7");
        var bucket = FirewallShardKey.SelectBucket(Endpoint, 6, address, key);
        // Buckets fall in 0 to BucketCount - 1 and repeat for the same input.
        Assert.InRange(bucket, 0, FirewallShardKey.BucketCount - 1);
        Assert.Equal(bucket, FirewallShardKey.SelectBucket(Endpoint, 6, address, key));
        // Two hundred addresses must spread over more than 16 distinct buckets.
        var buckets = Enumerable.Range(1, 200).Select(i => FirewallShardKey.SelectBucket(Endpoint, 6, IpPolicy.Parse($"198.51.100.{i}"), key)).Distinct().Count();
        Assert.True(buckets > 16);
        // The first 50 addresses give a different bucket sequence under the other key.
        Assert.NotEqual(
            Enumerable.Range(1, 50).Select(i => FirewallShardKey.SelectBucket(Endpoint, 6, IpPolicy.Parse($"198.51.100.{i}"), key)),
            Enumerable.Range(1, 50).Select(i => FirewallShardKey.SelectBucket(Endpoint, 6, IpPolicy.Parse($"198.51.100.{i}"), otherKey)));
        // A 16-byte bucket key is rejected.
        Assert.Throws<ArgumentException>(() => FirewallShardKey.SelectBucket(Endpoint, 6, address, new byte[16]));
    }
}
