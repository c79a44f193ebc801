/*
 * Defines immutable records that System.Text.Json maps to snake_case JSON fields through
 * JsonPropertyName attributes on their properties. One request asks for a device's status, one
 * record holds the status reply, and one request binds a WireGuard public key to a device. Both
 * requests carry the device and installation identifiers together with a proof nonce and a
 * signature.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// The nonce and signature travel as plain strings, so whatever encoding they use has to be applied
/// before this record is built.
/// </summary>
public sealed record DeviceStatusRequest(
    [property: JsonPropertyName("device_id")]
    Guid DeviceId,
    [property: JsonPropertyName("installation_id")]
    Guid InstallationId,
    [property: JsonPropertyName("proof_nonce")]
    string ProofNonce,
    [property: JsonPropertyName("proof_signature")]
    string ProofSignature);

/// <summary>
/// The four trailing WireGuard and overlay fields have defaults, so a reply that omits them still
/// deserializes, with null strings and a peer epoch of 0.
/// </summary>
public sealed record DeviceStatusResponse(
    [property: JsonPropertyName("device_id")]
    Guid DeviceId,
    [property: JsonPropertyName("installation_id")]
    Guid InstallationId,
    [property: JsonPropertyName("display_name")]
    string DisplayName,
    [property: JsonPropertyName("platform")]
    string Platform,
    [property: JsonPropertyName("identity_key_sha256")]
    string IdentityKeySha256,
    [property: JsonPropertyName("identity_epoch")]
    int IdentityEpoch,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("organization_id")]
    long OrganizationId,
    [property: JsonPropertyName("user_id")]
    long UserId,
    [property: JsonPropertyName("wireguard_public_key_sha256")]
    string? WireguardPublicKeySha256 = null,
    [property: JsonPropertyName("wireguard_peer_epoch")]
    int WireguardPeerEpoch = 0,
    [property: JsonPropertyName("overlay_ipv4_host_route")]
    string? OverlayIpv4HostRoute = null,
    [property: JsonPropertyName("overlay_ipv6_host_route")]
    string? OverlayIpv6HostRoute = null);

/// <summary>
/// RequestedAt is written in System.Text.Json's default ISO 8601 form, which includes the offset.
/// </summary>
public sealed record AccessDeviceWireGuardBindRequest(
    [property: JsonPropertyName("device_id")]
    Guid DeviceId,
    [property: JsonPropertyName("installation_id")]
    Guid InstallationId,
    [property: JsonPropertyName("expected_peer_epoch")]
    int ExpectedPeerEpoch,
    [property: JsonPropertyName("wireguard_public_key")]
    string WireguardPublicKey,
    [property: JsonPropertyName("requested_at")]
    DateTimeOffset RequestedAt,
    [property: JsonPropertyName("proof_nonce")]
    string ProofNonce,
    [property: JsonPropertyName("proof_signature")]
    string ProofSignature);
