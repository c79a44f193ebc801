/*
 * Writes one entry to each kind of journal, reopens the file to read it back, then flips a byte
 * and checks that both journals refuse to open. CleanupJournal is bound to an installation and
 * scope when constructed. FirewallShardJournal takes only the key, so its entry must carry a
 * snapshot signed with a bucket key derived from that key. The bucket is chosen from the endpoint,
 * protocol and remote address.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Guard;

public sealed class GuardJournalTests : IDisposable
{
    private static readonly ServerScope Scope = new(Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"));
    private static readonly Guid Installation = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own directory, which Dispose removes recursively.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("guard-").FullName;
    private readonly byte[] key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    public void Dispose() => Directory.Delete(directory, true);

    private static FirewallLease Lease(int protocol) => new(Scope, Installation,
        Guid.Parse("44444444-4444-4444-4444-444444444444"), Guid.Parse("55555555-5555-5555-5555-555555555555"), 1, 1, 1,
        protocol, "198.51.100.10", 3389, "203.0.113.7", Now, Now.AddHours(1));

    /// <summary>
    /// Each journal reads back what it wrote, and a flipped byte fails its HMAC.
    /// </summary>
    [Fact]
    public void BothJournalsRoundTripAndRefuseTamperedFiles()
    {
        var legacyPath = Path.Combine(directory, "cleanup.journal");
        using (var journal = new CleanupJournal(legacyPath, key, Installation, Scope, createIfMissing: true))
            journal.Append(Lease(6), CleanupState.Applied);
        using (var journal = new CleanupJournal(legacyPath, key, Installation, Scope, createIfMissing: false))
            Assert.Equal(new CleanupEntry(Lease(6), CleanupState.Applied), Assert.Single(journal.Read().Values));
        // Another installation's binding fails even under the right key.
        Assert.Throws<InvalidDataException>(() => new CleanupJournal(legacyPath, key, Guid.NewGuid(), Scope, false));

        var shardPath = Path.Combine(directory, "shard.journal");
        // The derived bucket key is used twice below: once to pick the bucket and once to create
        // the snapshot.
        var shardKey = FirewallShardKeys.DeriveBucketKey(key);
        var lease = Lease(17);
        var address = System.Net.IPAddress.Parse(lease.RemoteAddress);
        var snapshot = FirewallShardSnapshot.Create(new FirewallShardKey(Scope, Installation, lease.EndpointId, 17, 32,
            FirewallShardKey.SelectBucket(lease.EndpointId, 17, address, shardKey)), 1, lease.LocalAddress, lease.LocalPort,
            [new FirewallShardMember(lease.BanId, 1, 1, 1, lease.RemoteAddress, Now, Now.AddHours(1))], shardKey);
        // An Add transition has no predecessor, so the predecessor is null and the snapshot is the
        // successor.
        var transition = new FirewallShardTransition(Guid.NewGuid(), FirewallShardTransitionKind.Add, null, snapshot);
        using (var journal = new FirewallShardJournal(shardPath, key, createIfMissing: true))
            journal.Append(transition, FirewallShardTransitionState.Completed);
        using (var journal = new FirewallShardJournal(shardPath, key, createIfMissing: false))
        {
            var entry = Assert.Single(journal.Read().Values);
            Assert.Equal(FirewallShardTransitionState.Completed, entry.State);
            // Members are reached through Successor, which this Add transition has.
            Assert.Equal(snapshot.Members, entry.Transition.Successor!.Members);
        }

        foreach (var path in new[] { legacyPath, shardPath })
        {
            var bytes = File.ReadAllBytes(path);
            // Flips the low bit of the second-to-last byte. Opening either file must then fail
            // verification.
            bytes[^2] ^= 1;
            File.WriteAllBytes(path, bytes);
        }
        Assert.Throws<InvalidDataException>(() => new CleanupJournal(legacyPath, key, Installation, Scope, false));
        Assert.Throws<InvalidDataException>(() => new FirewallShardJournal(shardPath, key, false));
        // With createIfMissing false, a missing file throws instead of being created.
        Assert.Throws<FileNotFoundException>(() => new FirewallShardJournal(Path.Combine(directory, "absent"), key, false));
    }
}
