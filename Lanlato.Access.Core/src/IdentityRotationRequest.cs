/*
 * Immutable identity rotation request under snake_case JSON keys, holding device and installation
 * ids, the current epoch, a proof nonce, the new public key as an SPKI string, and separate
 * old-key and new-key signature strings.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

public sealed record IdentityRotationRequest(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("current_epoch")] int CurrentEpoch,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("new_identity_public_key_spki")] string NewIdentityPublicKeySpki,
    [property: JsonPropertyName("old_key_signature")] string OldKeySignature,
    [property: JsonPropertyName("new_key_signature")] string NewKeySignature);
