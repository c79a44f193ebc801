using Lanlato.Agent.Core;
using System.Security.Cryptography;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The legacy Guard journal: the latest state of every rule name, authenticated with the cleanup
/// key and bound to one installation and scope. Entries are never dropped, because a Removed entry
/// is what keeps FirewallWorkflow from applying the same lease again.
/// </summary>
public sealed class CleanupJournal : ICleanupJournal, IDisposable
{
    private readonly string path;
    private readonly byte[] journalKey;
    private readonly Guid installationId;
    private readonly ServerScope scope;
    private Dictionary<string, CleanupEntry> entries = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing file is created empty only with createIfMissing; otherwise it throws. An
    /// existing file must verify under the key and name this installation and scope.
    /// </summary>
    public CleanupJournal(string path, byte[] key, Guid installationId, ServerScope scope, bool createIfMissing)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute Guard journal path required.", nameof(path));
        this.path = path; this.installationId = installationId; this.scope = scope;
        journalKey = GuardJournalFile.DeriveKey(key, "Lanlato3-cleanup-journal-v1"u8);
        if (createIfMissing && !File.Exists(path))
        {
            Save(entries);
            return;
        }
        var document = GuardJournalFile.Read<Document>(path, journalKey);
        if (document.SchemaVersion != 1 || document.InstallationId != installationId || document.Scope != scope ||
            document.Entries.Any(entry => entry.Lease.InstallationId != installationId || entry.Lease.Scope != scope))
            throw new InvalidDataException("Guard journal binding rejected.");
        foreach (var entry in document.Entries)
        {
            if (!entries.TryAdd(entry.Lease.RuleName, entry)) throw new InvalidDataException("Guard journal repeats a rule.");
        }
    }

    /// <summary>
    /// Returns a copy, so callers may append while they walk what they read.
    /// </summary>
    public IReadOnlyDictionary<string, CleanupEntry> Read() => new Dictionary<string, CleanupEntry>(entries, StringComparer.Ordinal);

    public void Append(FirewallLease lease, CleanupState state) => AppendBatch([new CleanupMutation(lease, state)]);

    /// <summary>
    /// The whole batch lands in one rewrite. The in-memory state changes only once the file does.
    /// </summary>
    public void AppendBatch(IReadOnlyList<CleanupMutation> mutations)
    {
        var next = new Dictionary<string, CleanupEntry>(entries, StringComparer.Ordinal);
        foreach (var mutation in mutations) next[mutation.Lease.RuleName] = new CleanupEntry(mutation.Lease, mutation.State);
        Save(next);
        entries = next;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(journalKey);

    private void Save(Dictionary<string, CleanupEntry> values) => GuardJournalFile.Write(path, journalKey,
        new Document(1, installationId, scope, values.Values.OrderBy(entry => entry.Lease.RuleName, StringComparer.Ordinal).ToArray()));

    private sealed record Document(int SchemaVersion, Guid InstallationId, ServerScope Scope, CleanupEntry[] Entries);
}
