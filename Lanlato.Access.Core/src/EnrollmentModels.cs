/*
 * Defines the JSON records for device enrollment: a request that redeems an invitation and
 * registers a device identity key, and a response that describes the enrolled device. Each
 * property is mapped to a snake_case JSON name, so System.Text.Json reads and writes these exact
 * names whatever the C# casing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// The key, nonce and signature fields are plain strings and the record checks nothing, so the code
/// that builds it decides their format and encoding.
/// </summary>
public sealed record EnrollmentRedeemRequest(
    [property: JsonPropertyName("invitation_id")] Guid InvitationId,
    [property: JsonPropertyName("invitation_secret")] string InvitationSecret,
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("identity_key_algorithm")] string IdentityKeyAlgorithm,
    [property: JsonPropertyName("identity_public_key_spki")] string IdentityPublicKeySpki,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("proof_signature")] string ProofSignature);

/// <summary>
/// Gives the identity key only as a SHA-256 digest string, along with an integer epoch and a
/// free-form status string.
/// </summary>
public sealed record AccessDeviceResponse(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("identity_key_sha256")] string IdentityKeySha256,
    [property: JsonPropertyName("identity_epoch")] int IdentityEpoch,
    [property: JsonPropertyName("status")] string Status);
