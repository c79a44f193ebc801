/*
 * Defines the JSON request bodies for three access operations as immutable records. Each opens
 * with the same five fields (device id, installation id, request time, proof nonce, proof
 * signature), then adds fields of its own. The property-targeted attributes give the generated
 * properties snake_case wire names.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// Asks for a lease on one resource; the duration is a plain int of seconds, and nothing here
/// rejects zero or negative values.
/// </summary>
public sealed record AccessGrantRequest(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("requested_at")] DateTimeOffset RequestedAt,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("proof_signature")] string ProofSignature,
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("requested_duration_seconds")] int RequestedDurationSeconds);

/// <summary>
/// Names the lease only by its id and, unlike the other two records, carries no request id.
/// </summary>
public sealed record AccessGrantStateRequest(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("requested_at")] DateTimeOffset RequestedAt,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("proof_signature")] string ProofSignature,
    [property: JsonPropertyName("lease_id")] Guid LeaseId);

/// <summary>
/// Sends the expected epoch as an int alongside a fresh request id and the lease id.
/// </summary>
public sealed record AccessLeaseRenewalRequest(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("requested_at")] DateTimeOffset RequestedAt,
    [property: JsonPropertyName("proof_nonce")] string ProofNonce,
    [property: JsonPropertyName("proof_signature")] string ProofSignature,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("expected_epoch")] int ExpectedEpoch);
