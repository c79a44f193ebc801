/*
 * Declares immutable positional records with value equality and no behavior of their own, grouping
 * the fields of outbox items, agent events, effect completions, policy acknowledgements and a gap
 * recovery inspection.
 */
using Lanlato.Agent.Core;
using System.Text.Json;

namespace Lanlato.Agent.Store;

/// <summary>
/// ManualUnban defaults to false, so callers may leave it out.
/// </summary>
public sealed record PendingOutboxItem(
    Guid Id,
    string Kind,
    Guid BanId,
    DateTimeOffset CreatedUtc,
    string SourceIp,
    DateTimeOffset ExpiresUtc,
    long AttemptCount,
    bool ManualUnban = false);

/// <summary>
/// A JsonElement stays readable only while its source JsonDocument is undisposed, unless it was
/// cloned.
/// </summary>
public sealed record PendingAgentEvent(Guid Id, string Type, DateTimeOffset OccurredAt, JsonElement Payload);

public sealed record AccessEffectCompletion(bool Replayed, AccessLocalLease Lease);

public sealed record AccessPolicyAcknowledgement(
    Guid Id,
    long BatchSequence,
    AgentV3AccessPolicy Policy,
    string Status,
    string? ErrorCode,
    DateTimeOffset CreatedUtc);

public sealed record StoreGapRecoveryInspection(
    CollectorCheckpoint Checkpoint,
    long ActiveProtectionCount,
    long UnresolvedEffectCount,
    long PendingOutboxCount,
    long WalBytes,
    string Integrity,
    EndpointDefinition Endpoint,
    string[] Allowlist,
    long PolicyVersion);
