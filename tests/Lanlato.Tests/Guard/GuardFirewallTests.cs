/*
 * Runs FirewallWorkflow and FirewallShardCoordinator over journal files in a per-test temp
 * directory and over in-memory firewalls. Each test applies leases through one journal instance
 * and disposes it, then reopens the same file with createIfMissing false. That way the second half
 * sees only what was persisted. The fakes keep rules in dictionaries keyed by rule name and add
 * each rule disabled before enabling it. Guard is shown removing rules for two reasons, an expired
 * lease or an untrusted clock, and the journal is shown keeping the removal so nothing is
 * re-applied.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Guard;

/// <summary>
/// The Guard's two firewall paths over their real journals, with the Windows firewall replaced by
/// a recording adapter that shapes rules as the Windows adapters read them back.
/// </summary>
public sealed class GuardFirewallTests : IDisposable
{
    private static readonly ServerScope Scope = new(Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"));
    private static readonly Guid Installation = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own directory, which Dispose deletes recursively, so journal
    /// files never carry over between tests.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("guard-").FullName;
    /// <summary>
    /// The same 32-byte key is used for writing and reopening, so persisted entries verify on read.
    /// </summary>
    private readonly byte[] key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    public void Dispose() => Directory.Delete(directory, true);

    private static FirewallLease Lease(int protocol) => new(Scope, Installation, Guid.Parse("44444444-4444-4444-4444-444444444444"),
        Guid.Parse("55555555-5555-5555-5555-555555555555"), 1, 1, 1, protocol, "198.51.100.10", 3389, "203.0.113.7", Now, Now.AddHours(1));

    /// <summary>
    /// Passed to Apply as the ownership test. Every lease built by Lease passes it, because they
    /// share Installation and Scope.
    /// </summary>
    private static bool Ours(FirewallLease lease) => lease.InstallationId == Installation && lease.Scope == Scope;

    [Fact]
    public void WorkflowAppliesThenGuardRemovesExpiredRuleAndNeverReappliesIt()
    {
        var path = Path.Combine(directory, "cleanup.journal");
        var firewall = new RecordingFirewall();
        // The lease runs from Now to one hour later, so Guard at two hours finds it expired.
        var lease = Lease(6);
        using (var journal = new CleanupJournal(path, key, Installation, Scope, createIfMissing: true))
            Assert.Equal("local_rule_verified", new FirewallWorkflow(firewall, journal, key).Apply(lease, Ours, () => Now));
        Assert.True(firewall.Rules[lease.RuleName].Enabled);

        using (var journal = new CleanupJournal(path, key, Installation, Scope, createIfMissing: false))
        {
            var workflow = new FirewallWorkflow(firewall, journal, key);
            // The clock is trusted but the lease ended an hour ago, so Guard deletes the one rule
            // and fails none.
            var result = workflow.Guard(Now.AddHours(2), clockTrusted: true);
            Assert.Equal((1, 0), (result.RemovedRules, result.FailedRuleIds.Length));
            Assert.Empty(firewall.Rules);
            Assert.Equal(CleanupState.Removed, journal.Read()[lease.RuleName].State);
            // The journal now marks this rule Removed, so Apply answers "cancelled" and adds
            // nothing. The check after disposal confirms no rule came back.
            Assert.Equal("cancelled", workflow.Apply(lease, Ours, () => Now));
        }
        Assert.Empty(firewall.Rules);
    }

    [Fact]
    public void CoordinatorRecoversPairFromJournalAndUntrustedClockRemovesAll()
    {
        var path = Path.Combine(directory, "shard.journal");
        var firewall = new RecordingShardFirewall();
        // The two leases differ only in protocol, 17 and 6, and the coordinator applies them
        // together.
        FirewallLease[] pair = [Lease(17), Lease(6)];
        using (var journal = new FirewallShardJournal(path, key, createIfMissing: true))
        using (var coordinator = new FirewallShardCoordinator(firewall, journal, key, Installation, Scope))
            Assert.Equal("local_rule_verified", coordinator.Apply(pair, Ours, () => Now));
        Assert.Equal(2, firewall.Rules.Values.Count(rule => rule.Enabled));

        using (var journal = new FirewallShardJournal(path, key, createIfMissing: false))
        using (var coordinator = new FirewallShardCoordinator(firewall, journal, key, Installation, Scope))
        {
            // The reopened coordinator rebuilds its leases from the journal alone. The export
            // comes back ordered by protocol, hence the OrderBy.
            Assert.Equal(pair.OrderBy(lease => lease.Protocol), coordinator.ExportCurrentLeases());
            // Both leases are still valid at Now. Only clockTrusted false makes Guard remove both
            // rules.
            var result = coordinator.Guard(Now, clockTrusted: false);
            Assert.Equal((2, 0), (result.RemovedRules, result.FailedRuleIds.Length));
            Assert.Empty(firewall.Rules);
            Assert.Empty(coordinator.ExportCurrentLeases());
            // Only each shard key's newest transition stays: the two Removes replaced the two Adds.
            Assert.All(journal.Read().Values, entry => Assert.Equal(FirewallShardTransitionKind.Remove, entry.Transition.Kind));
        }
    }

    private sealed class RecordingFirewall : IFirewallAdapter
    {
        public Dictionary<string, FirewallObservation> Rules { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// An unknown name reads as null; the ! only silences the nullable warning.
        /// </summary>
        public FirewallObservation Read(string name) => Rules.GetValueOrDefault(name)!;
        /// <summary>
        /// Dictionary.Add throws on a repeated name, so adding the same rule twice would fail the
        /// test. New rules are stored with Enabled false, so Enable must follow.
        /// </summary>
        public void AddDisabled(FirewallLease lease, string metadata) => Rules.Add(lease.RuleName, new(lease.RuleName, metadata,
            lease.Protocol, lease.LocalAddress, lease.LocalPort, lease.RemoteAddress, false, true, true, 7, "", "", "All", "*", false));
        /// <summary>
        /// The with expression replaces the stored record. An unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        public void Enable(string name) => Rules[name] = Rules[name] with { Enabled = true };
        public void Delete(string name) => Rules.Remove(name);
    }

    private sealed class RecordingShardFirewall : IFirewallShardAdapter
    {
        public Dictionary<string, FirewallShardObservation> Rules { get; } = new(StringComparer.Ordinal);
        public FirewallShardObservation Read(string name) => Rules.GetValueOrDefault(name)!;
        /// <summary>
        /// A shard rule stores the remote address of every member as one array.
        /// </summary>
        public void AddDisabled(FirewallShardSnapshot snapshot, string metadata) => Rules.Add(snapshot.RuleName, new(snapshot.RuleName,
            metadata, snapshot.Key.Protocol, snapshot.LocalAddress, snapshot.LocalPort, snapshot.Members.Select(member => member.RemoteAddress).ToArray(),
            false, true, true, 7, "", "", "All", "*", false));
        public void Enable(string name) => Rules[name] = Rules[name] with { Enabled = true };
        public void Delete(string name) => Rules.Remove(name);
    }
}
