using Lanlato.Agent.Core;
using System.Security.Cryptography;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The sharded Guard journal: the latest state of every transition id, authenticated with the
/// cleanup key. Only the newest transition of each shard key is kept, which is all that
/// FirewallShardCoordinator recovers from, so the file does not grow with every past snapshot.
/// </summary>
public sealed class FirewallShardJournal : IFirewallShardJournal, IDisposable
{
    private readonly string path;
    private readonly byte[] journalKey;
    private Dictionary<Guid, FirewallShardTransitionEntry> entries = new();

    /// <summary>
    /// A missing file is created empty only with createIfMissing; otherwise it throws. An
    /// existing file must verify under the key.
    /// </summary>
    public FirewallShardJournal(string path, byte[] key, bool createIfMissing)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute shard journal path required.", nameof(path));
        this.path = path;
        journalKey = GuardJournalFile.DeriveKey(key, "Lanlato3-shard-journal-v1"u8);
        if (createIfMissing && !File.Exists(path))
        {
            Save(entries);
            return;
        }
        var document = GuardJournalFile.Read<Document>(path, journalKey);
        if (document.SchemaVersion != 1) throw new InvalidDataException("Shard journal version rejected.");
        foreach (var entry in document.Entries)
        {
            if (!entries.TryAdd(entry.Transition.TransitionId, entry)) throw new InvalidDataException("Shard journal repeats a transition.");
        }
    }

    /// <summary>
    /// Returns a copy, so callers may append while they walk what they read.
    /// </summary>
    public IReadOnlyDictionary<Guid, FirewallShardTransitionEntry> Read() => new Dictionary<Guid, FirewallShardTransitionEntry>(entries);

    /// <summary>
    /// Re-appending the current state, as every resume does, changes nothing and writes nothing.
    /// </summary>
    public void Append(FirewallShardTransition transition, FirewallShardTransitionState state)
    {
        if (entries.TryGetValue(transition.TransitionId, out var current) && current.State == state) return;
        var next = new Dictionary<Guid, FirewallShardTransitionEntry>(entries) { [transition.TransitionId] = new(transition, state) };
        // Keeps each shard key's newest transition, ordered as the coordinator orders them: the
        // highest generation, and on a tie the Remove. Older ones are never read again.
        next = next.Values.GroupBy(value => Snapshot(value).Key)
            .Select(group => group.OrderBy(value => Snapshot(value).Generation).ThenBy(value => value.Transition.Kind == FirewallShardTransitionKind.Remove ? 1 : 0).Last())
            .ToDictionary(value => value.Transition.TransitionId);
        Save(next);
        entries = next;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(journalKey);

    private static FirewallShardSnapshot Snapshot(FirewallShardTransitionEntry entry) =>
        entry.Transition.Successor ?? entry.Transition.Predecessor ?? throw new InvalidDataException("Empty shard transition.");

    private void Save(Dictionary<Guid, FirewallShardTransitionEntry> values) =>
        GuardJournalFile.Write(path, journalKey, new Document(1, values.Values.OrderBy(value => value.Transition.TransitionId).ToArray()));

    private sealed record Document(int SchemaVersion, FirewallShardTransitionEntry[] Entries);
}
