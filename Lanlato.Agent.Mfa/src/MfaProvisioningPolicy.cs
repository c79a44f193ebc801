/*
 * Immutable positional record holding policy fields alongside KeyId and Signature strings; under
 * record equality its SubjectSids and Scenarios arrays compare by reference.
 */
using System;

namespace Lanlato.Agent.Mfa;

public sealed record MfaProvisioningPolicy(
    Guid TenantId,
    Guid ServerId,
    Guid AgentId,
    long AgentEpoch,
    long PolicyVersion,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string OutageMode,
    string[] SubjectSids,
    string[] Scenarios,
    string KeyId,
    string Signature);
