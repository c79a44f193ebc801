/*
 * Describes the JSON reply to a relay renewal: lease id, request id, lease epoch, expiry, process
 * id and a status string.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

/// <summary>
/// ExpiresAt is a DateTimeOffset, so its JSON form keeps the UTC offset.
/// </summary>
public sealed record AccessClientRelayRenewResult(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("lease_epoch")] int LeaseEpoch,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("process_id")] int ProcessId,
    [property: JsonPropertyName("status")] string Status);
