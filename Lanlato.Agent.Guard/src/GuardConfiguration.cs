/*
 * Immutable settings record: installation id, server scope and file paths; the last two paths
 * default to null.
 */
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Guard;

internal sealed record GuardConfiguration(
    Guid InstallationId,
    ServerScope Scope,
    string JournalPath,
    string KeyPath,
    string QueuePath,
    string? ShardJournalPath = null,
    string? LegacyJournalBackupPath = null);
