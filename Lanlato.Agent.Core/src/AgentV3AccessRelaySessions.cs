/*
 * Server-stamped list of Access relay sessions with its schema version.
 */
namespace Lanlato.Agent.Core;

public sealed record AgentV3AccessRelaySessions(
    int SchemaVersion,
    DateTimeOffset ServerTime,
    AgentV3AccessRelaySession[] Sessions);
