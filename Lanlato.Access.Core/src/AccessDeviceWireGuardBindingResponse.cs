/*
 * Immutable record of a device's WireGuard binding under snake_case JSON keys, holding a
 * public-key SHA-256 value, a peer epoch, IPv4 and IPv6 overlay host routes and a status, with the
 * routes and status kept as unparsed strings.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

public sealed record AccessDeviceWireGuardBindingResponse(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("wireguard_public_key_sha256")] string WireguardPublicKeySha256,
    [property: JsonPropertyName("wireguard_peer_epoch")] int WireguardPeerEpoch,
    [property: JsonPropertyName("overlay_ipv4_host_route")] string OverlayIpv4HostRoute,
    [property: JsonPropertyName("overlay_ipv6_host_route")] string OverlayIpv6HostRoute,
    [property: JsonPropertyName("status")] string Status);
