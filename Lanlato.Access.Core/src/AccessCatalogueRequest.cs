/*
 * Immutable catalogue request under snake_case JSON keys, holding device and installation ids, the
 * request time, and a proof nonce with its signature string.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

public sealed record AccessCatalogueRequest(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("requested_at")] DateTimeOffset RequestedAt,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("proof_signature")] string ProofSignature);
