/*
 * Describes the JSON reply to a relay disconnect: schema version, correlation id, lease id and a
 * status string.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Status is plain text; this record accepts any value.
/// </summary>
public sealed record AccessClientRelayDisconnectResult(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("status")] string Status);
