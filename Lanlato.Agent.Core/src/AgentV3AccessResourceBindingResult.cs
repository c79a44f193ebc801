/*
 * Record pairing agent credentials with an Access resource binding.
 */
namespace Lanlato.Agent.Core;

public sealed record AgentV3AccessResourceBindingResult(
    AgentV3Credentials Credentials, AgentV3AccessResourceBinding Binding);
