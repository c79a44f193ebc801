namespace Lanlato.Agent.Core;

/// <summary>
/// One server batch of Access policies, with a schema version, the batch sequence and the server's
/// time. AccessEnforcementPolicy.ValidateBatch checks the envelope and every policy.
/// </summary>
public sealed record AgentV3AccessPolicies(
    int SchemaVersion,
    long Sequence,
    DateTimeOffset ServerTime,
    AgentV3AccessPolicy[] Policies);
