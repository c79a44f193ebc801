/*
 * Sealed records carrying the outcomes of access store staging, effect and relay staging calls,
 * compared by value because they are records.
 */
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public sealed record AccessStoreStageResult(long Sequence, bool Staged);
public sealed record AccessStoreEffectResult(bool Replayed, AccessLocalLease Lease);
public sealed record AccessStoreRelayStageResult(DateTimeOffset ServerTime, bool Staged);

/// <summary>
/// ErrorCode may be null, while Status may not.
/// </summary>
public sealed record AccessStoreAcknowledgement(
    Guid Id,
    long BatchSequence,
    AgentV3AccessPolicy Policy,
    string Status,
    string? ErrorCode,
    DateTimeOffset CreatedUtc);
