/*
 * Records that carry the data for one collector gap recovery. The authorization names the scope,
 * installation, epoch, the checkpoint being replaced and its replacement, a validity window, the
 * responsible actor and hashes of the previous state. The preconditions hold a snapshot of
 * collector, store and queue state taken at ObservedAtUtc.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Core;

public sealed record CollectorGapRecoveryAuthorization(
    Guid RecoveryId,
    ServerScope Scope,
    Guid InstallationId,
    long AgentEpoch,
    CollectorCheckpoint Previous,
    CollectorCheckpoint Replacement,
    Guid BootId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string ActorId,
    string Ticket,
    string Reason,
    string ConfirmationNonce,
    string PreviousDatabaseSha256,
    string PreviousCheckpointSha256);

public sealed record CollectorGapRecoveryPreconditions(
    bool ClockTrusted,
    bool CollectorStopped,
    bool StoreWriterStopped,
    bool PendingCollectorTransaction,
    int ActiveProtectionCount,
    int UnresolvedEffectCount,
    int PendingOutboxCount,
    int PendingTransportSpoolCount,
    long StoreWalBytes,
    string StoreIntegrity,
    bool EvidenceArchiveDurable,
    bool ManagementPathVerified,
    DateTimeOffset ObservedAtUtc);
