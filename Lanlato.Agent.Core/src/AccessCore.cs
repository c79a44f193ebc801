/*
 * Defines the shared types of the access core: enums for AI providers, metadata sources,
 * visibility, cleanup stages and host WinRM status, a snapshot of stored access state, and the
 * boundary interface the core calls to read that state, prepare, execute and complete enforcement
 * effects, queue policy acknowledgements and close batches.
 */
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Lanlato.Agent.Core;

public enum AiProvider { OpenAi, Anthropic, GoogleGemini }
public enum AiMetadataSource { Dns, Sni }
public enum AiVisibility { Unknown, Available }
public enum CleanupState { Prepared, Applied, RemoveRequested, Removed }
/// <summary>
/// The values are set explicitly, so reordering the members does not change the number stored or
/// sent for each one.
/// </summary>
public enum AccessHostWinRmStatus
{
    NotPermitted = 0,
    ServiceNotRunning = 1,
    HttpsPortNotListening = 2,
    HttpsPortObservedUnverified = 3,
    ObservationUnavailable = 4
}

/// <summary>
/// What the Store holds for Core and Transport: the staged policy batch (null when none is
/// pending), the local leases and the highest server sequence seen.
/// </summary>
public sealed record AccessStoreSnapshot(
    AgentV3AccessPolicies? PendingBatch,
    AccessLocalLease[] LocalLeases,
    long LastServerSequence);

public interface IAccessCoreBoundary
{
    Task<AccessStoreSnapshot> ReadStateAsync(CancellationToken cancellation);
    Task<AccessLocalLease> PrepareEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task<bool> ExecuteAndVerifyEffectAsync(AccessEnforcementIntent intent, CancellationToken cancellation);
    Task CompleteEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task EnqueueAcknowledgementAsync(long batchSequence, AgentV3AccessPolicy policy, string status, string? errorCode, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task CompleteBatchAsync(long sequence, CancellationToken cancellation);
}
