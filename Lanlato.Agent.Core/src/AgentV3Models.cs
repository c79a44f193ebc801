using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

/// <summary>
/// Positional record for one relay session; its generated equality compares the Transports and
/// DirectCandidates arrays by reference, not element by element.
/// </summary>
public sealed record AgentV3AccessRelaySession(
    string SessionId,
    string GrantId,
    string LeaseId,
    string DeviceWireguardPublicKeySha256,
    string RelayNodeId,
    string RelayHost,
    int RelayControlPort,
    string[] Transports,
    string Ticket,
    DateTimeOffset TicketExpiresAt,
    DateTimeOffset SessionExpiresAt,
    int PersistentKeepaliveSeconds,
    bool DirectUpgrade,
    AgentV3AccessRelayCandidate[] DirectCandidates);

/// <summary>
/// One entry in a session's DirectCandidates array, with both parts held as plain strings.
/// </summary>
public sealed record AgentV3AccessRelayCandidate(
    string Kind,
    string Endpoint);

/// <summary>
/// Carries a relay session together with an AgentV3AccessPolicy as a single value.
/// </summary>
public sealed record BoundAccessRelaySession(
    AgentV3AccessRelaySession Session,
    AgentV3AccessPolicy Policy);
