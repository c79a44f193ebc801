/*
 * Records pairing an access policy with a phase or intent kind, optionally with a previous policy.
 */
namespace Lanlato.Agent.Core;

public sealed record AccessLocalLease(AgentV3AccessPolicy Policy, string Phase, AgentV3AccessPolicy? PreviousPolicy = null);
public sealed record AccessEnforcementIntent(string Kind, AgentV3AccessPolicy Policy, string Reason, AgentV3AccessPolicy? PreviousPolicy = null);
