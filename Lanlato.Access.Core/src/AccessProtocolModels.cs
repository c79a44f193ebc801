/*
 * Defines immutable record types that System.Text.Json maps to and from snake_case JSON keys.
 * AccessConnectivityResponse nests one relay record, an array of direct-candidate records and one
 * probe record, so deserializing it fills the whole tree in one call.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// The property: target places JsonPropertyName on each generated property; without it the
/// attribute would sit on the constructor parameter, where the serializer does not read it. Guid
/// and DateTimeOffset values are parsed from their standard string forms.
/// </summary>
public sealed record AccessRelayEndpointResponse(
    [property: JsonPropertyName("node_id")] Guid NodeId,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("control_port")] int ControlPort,
    [property: JsonPropertyName("transports")] string[] Transports,
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("ticket_expires_at")] DateTimeOffset TicketExpiresAt);

/// <summary>
/// Kind and Endpoint stay raw strings; nothing here parses or validates them.
/// </summary>
public sealed record AccessDirectCandidateResponse(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("endpoint")] string Endpoint);

/// <summary>
/// Timing fields remain plain integers in the units their key suffixes name, with no conversion to
/// TimeSpan.
/// </summary>
public sealed record AccessConnectivityProbeResponse(
    [property: JsonPropertyName("order")] string[] Order,
    [property: JsonPropertyName("direct_probe_timeout_ms")] int DirectProbeTimeoutMs,
    [property: JsonPropertyName("direct_total_budget_ms")] int DirectTotalBudgetMs,
    [property: JsonPropertyName("keepalive_seconds")] int KeepaliveSeconds,
    [property: JsonPropertyName("udp_bind_timeout_ms")] int UdpBindTimeoutMs);

/// <summary>
/// The nested Relay, DirectCandidates and Probe values are bound through the same attribute-driven
/// key mapping as this record.
/// </summary>
public sealed record AccessConnectivityResponse(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("grant_id")] Guid GrantId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("session_expires_at")] DateTimeOffset SessionExpiresAt,
    [property: JsonPropertyName("peer_wireguard_public_key")] string PeerWireguardPublicKey,
    [property: JsonPropertyName("peer_wireguard_public_key_sha256")] string PeerWireguardPublicKeySha256,
    [property: JsonPropertyName("device_overlay_ipv4_host_route")] string DeviceOverlayIpv4HostRoute,
    [property: JsonPropertyName("device_overlay_ipv6_host_route")] string DeviceOverlayIpv6HostRoute,
    [property: JsonPropertyName("relay")] AccessRelayEndpointResponse Relay,
    [property: JsonPropertyName("direct_upgrade")] bool DirectUpgrade,
    [property: JsonPropertyName("direct_candidates")] AccessDirectCandidateResponse[] DirectCandidates,
    [property: JsonPropertyName("probe")] AccessConnectivityProbeResponse Probe);
