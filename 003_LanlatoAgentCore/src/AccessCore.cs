using System.Buffers.Text;
using System.Security.Cryptography;

namespace Lanlato.Agent.Core;

public enum AiProvider { OpenAi, Anthropic, GoogleGemini }
public enum AiMetadataSource { Dns, Sni }
public enum AiVisibility { Unknown, Available }
/// <summary>
/// Like any enum, an unset value here reads as Prepared, the first member.
/// </summary>
public enum CleanupState { Prepared, Applied, RemoveRequested, Removed }
public enum FailureDisposition { MonitorOnly, CountCredentialFailure, OperationalAlert }
/// <summary>
/// Explicit values keep each member's number fixed if the members are reordered, and 0 is
/// NotPermitted.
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
/// Every member takes a cancellation token, and only ExecuteAndVerifyEffectAsync returns a success
/// flag.
/// </summary>
public interface IAccessCoreBoundary
{
    Task<AccessCoreSnapshot> ReadStateAsync(CancellationToken cancellation);
    Task<AccessLocalLease> PrepareEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task<bool> ExecuteAndVerifyEffectAsync(AccessEnforcementIntent intent, CancellationToken cancellation);
    Task CompleteEffectAsync(AccessEnforcementIntent intent, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task EnqueueAcknowledgementAsync(long batchSequence, AgentV3AccessPolicy policy, string status, string errorCode, DateTimeOffset nowUtc, CancellationToken cancellation);
    Task CompleteBatchAsync(long sequence, CancellationToken cancellation);
}
