using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The ids of one connect attempt that LanlatoCore is asked to authorize.
/// </summary>
public sealed record AccessBrokerAuthorizationRequest(Guid ResourceId, Guid RequestId, Guid GrantId, Guid LeaseId);

/// <summary>
/// The broker's authority query as it travels to LanlatoCore. JsonPropertyName fixes the wire
/// names, so they stay snake_case whatever naming policy the serializer options set.
/// </summary>
public sealed record AccessBrokerAuthorityWireRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("grant_id")] Guid GrantId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("windows_session_id")] int WindowsSessionId,
    [property: JsonPropertyName("subject_sid")] string SubjectSid
);
