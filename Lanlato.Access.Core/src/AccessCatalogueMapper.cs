/*
 * Immutable records that map catalogue entries to snake_case JSON keys through JsonPropertyName
 * attributes, with a resource optionally nesting its group.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

public sealed record AccessCatalogueGroupResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Group defaults to null, both when the constructor call omits it and when the JSON has no "group"
/// key.
/// </summary>
public sealed record AccessCatalogueResourceResponse(
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("tcp_port")] int TcpPort,
    [property: JsonPropertyName("udp_enabled")] bool UdpEnabled,
    [property: JsonPropertyName("policy_version")] int PolicyVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("group")] AccessCatalogueGroupResponse? Group = null);
