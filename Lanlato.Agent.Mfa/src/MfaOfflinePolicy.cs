/*
 * Immutable offline MFA policy: tenant, server and agent binding, validity window, outage mode,
 * subjects, scenarios, key identifier and signature.
 */
namespace Lanlato.Agent.Mfa;

public sealed record MfaOfflinePolicy(
        Guid TenantId,
        Guid ServerId,
        Guid AgentId,
        long AgentEpoch,
        long PolicyVersion,
        DateTimeOffset IssuedAt,
        DateTimeOffset ExpiresAt,
        MfaOutageMode OutageMode,
        string[] SubjectSids,
        MfaScenario[] Scenarios,
        string KeyId,
        string Signature);
