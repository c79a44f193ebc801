/*
 * Define the immutable JSON payloads for an access grant, with snake_case wire names set by
 * System.Text.Json attributes. The grant record holds identifiers, a status string, three
 * timestamps, a ready flag and an RDP host and port, and it can nest a direct-endpoint record with
 * a WireGuard peer key, that key's SHA-256 string and overlay host routes.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// Direct defaults to null through the optional constructor parameter, and WhenWritingNull then
/// leaves the "direct" key out of the output instead of writing null.
/// </summary>
public sealed record AccessGrantResponse(
    [property: JsonPropertyName("grant_id")]
    Guid GrantId,
    [property: JsonPropertyName("lease_id")]
    Guid LeaseId,
    [property: JsonPropertyName("resource_id")]
    Guid ResourceId,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("requested_at")]
    DateTimeOffset RequestedAt,
    [property: JsonPropertyName("grant_expires_at")]
    DateTimeOffset GrantExpiresAt,
    [property: JsonPropertyName("enforcement_expires_at")]
    DateTimeOffset EnforcementExpiresAt,
    [property: JsonPropertyName("ready")]
    bool Ready,
    [property: JsonPropertyName("rdp_host")]
    string RdpHost,
    [property: JsonPropertyName("rdp_port")]
    int RdpPort,
    [property: JsonPropertyName("direct")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AccessDirectEndpointResponse? Direct = null);

/// <summary>
/// No member has an ignore condition, so serialization writes all five keys, even when a value is
/// empty.
/// </summary>
public sealed record AccessDirectEndpointResponse(
    [property: JsonPropertyName("endpoint")]
    string Endpoint,
    [property: JsonPropertyName("peer_wireguard_public_key")]
    string PeerWireguardPublicKey,
    [property: JsonPropertyName("peer_wireguard_public_key_sha256")]
    string PeerWireguardPublicKeySha256,
    [property: JsonPropertyName("device_overlay_ipv4_host_route")]
    string DeviceOverlayIpv4HostRoute,
    [property: JsonPropertyName("device_overlay_ipv6_host_route")]
    string DeviceOverlayIpv6HostRoute);
