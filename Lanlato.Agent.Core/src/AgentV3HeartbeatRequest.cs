/*
 * Positional record holding one heartbeat report: message identity and sequencing values, host and
 * version details, component statuses and the last error. It also carries optional local user,
 * resource, Windows health and RDP session data, each defaulting to null when not supplied.
 */
namespace Lanlato.Agent.Core;

public sealed record AgentV3HeartbeatRequest(
    Guid MessageId,
    long Sequence,
    long AgentEpoch,
    Guid InstallationId,
    DateTimeOffset ReportedAt,
    string Version,
    string Hostname,
    string OsVersion,
    string Status,
    AgentV3Component[] Components,
    string LastError,
    Guid BootId,
    AgentV3LocalUser[]? LocalUsers = null,
    AgentV3ResourceSample? Resources = null,
    AgentV3WindowsHealth? WindowsHealth = null,
    AgentV3RdpSessionInventory? RdpSessions = null
);
