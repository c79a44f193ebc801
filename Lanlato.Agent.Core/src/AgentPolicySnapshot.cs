/*
 * Positional record holding one server's policy version, protection flag and allowlist, plus
 * optional manual unban and block arrays that default to null.
 */
namespace Lanlato.Agent.Core;

public sealed record AgentPolicySnapshot(
    Guid OrganizationId,
    Guid ServerId,
    long PolicyVersion,
    bool ProtectionEnabled,
    string[] Allowlist,
    AgentManualUnban[]? ManualUnbans = null,
    AgentManualBlock[]? ManualBlocks = null
);
