/*
 * Describes a relay disconnect request as an immutable record that System.Text.Json reads and
 * writes.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Each JsonPropertyName fixes the wire name, so renaming a parameter leaves the JSON unchanged.
/// </summary>
public sealed record AccessClientRelayDisconnectRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("grant_id")] Guid GrantId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId);
