/*
 * Defines JSON message records for registering and revoking an access broker lease and for
 * requesting a platform effect. Each record carries a schema version and a correlation id, and its
 * properties are bound to snake_case names through JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Names the lease by its own id plus the resource, request and grant ids. It also names the target
/// Windows session, subject SID, RDP endpoint and expiry time, and the record itself does no
/// validation.
/// </summary>
public sealed record AccessBrokerLeaseRegisterRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("grant_id")] Guid GrantId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("windows_session_id")] int WindowsSessionId,
    [property: JsonPropertyName("subject_sid")] string SubjectSid,
    [property: JsonPropertyName("rdp_host")] string RdpHost,
    [property: JsonPropertyName("rdp_port")] int RdpPort,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt
);

/// <summary>
/// Revocation identifies the lease by its id alone.
/// </summary>
public sealed record AccessBrokerLeaseRevokeRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId
);

/// <summary>
/// PreviousPolicy defaults to null and is left out of serialized output while null.
/// </summary>
public sealed record AccessBrokerPlatformEffectRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("effect")] string Effect,
    [property: JsonPropertyName("retain_wireguard_peer")] bool RetainWireGuardPeer,
    [property: JsonPropertyName("policy")] AgentV3AccessPolicy Policy,
    [property: JsonPropertyName("previous_policy"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AgentV3AccessPolicy? PreviousPolicy = null
);
