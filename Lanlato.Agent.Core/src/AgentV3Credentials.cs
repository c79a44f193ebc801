using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

/// <summary>
/// Agent V3 credentials. Access and renewal tokens are local secrets.
/// </summary>
public sealed record AgentV3Credentials(
    int SchemaVersion,
    long AgentId,
    long AgentEpoch,
    Guid InstallationId,
    Guid OrganizationId,
    Guid ServerId,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RenewalToken,
    DateTimeOffset RenewalTokenExpiresAt,
    Uri ApiBaseUrl,
    int HeartbeatSeconds,
    int CommandWaitSeconds,
    long PolicyVersion,
    long TrustBundleVersion,
    long HeartbeatSequence = 0,
    long EventSequence = 0,
    long TrustSequence = 0,
    long CommandResultSequence = 0,
    long TrustedBundleVersion = 0,
    AgentV3TrustedCommandKey[]? TrustedCommandKeys = null,
    long TrustAcknowledgedVersion = 0,
    long LastServerCommandSequence = 0,
    Guid[]? CompletedCommandIds = null,
    long MfaCapabilitySequence = 0,
    long MfaAcknowledgementSequence = 0,
    string? MfaRegisteredKeySha256 = null,
    long MfaAppliedProvisioningVersion = 0,
    string? MfaAppliedBundleSha256 = null,
    long MfaLastAcknowledgedVersion = 0,
    string? MfaLastAcknowledgedBundleSha256 = null,
    string? MfaLastAcknowledgedStatus = null,
    DateTimeOffset? LastServerTimeUtc = null,
    DateTimeOffset? LastServerTimeObservedAtUtc = null,
    long AccessAcknowledgementSequence = 0,
    long AccessResourceBindingSequence = 0,
    long AccessResourceBindingEpoch = 0,
    Guid? AccessResourceId = null,
    AgentV3RunningCommand[]? RunningCommands = null
);

/// <summary>
/// A command the Supervisor answered as not final, kept with its signed form and the last result
/// sequence sent for it, so a later pass hands it on again.
/// </summary>
public sealed record AgentV3RunningCommand(Guid CommandId, System.Text.Json.JsonElement SignedCommand, long ResultSeq);
