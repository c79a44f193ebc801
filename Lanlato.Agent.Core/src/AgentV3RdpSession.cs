/*
 * Positional record describing one RDP session, read and written with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

/// <summary>
/// State defaults to an empty string, but JsonRequired makes deserialization throw when the JSON
/// omits it. Protocol falls back to "rdp" when absent.
/// </summary>
public sealed record AgentV3RdpSession(
    int SessionId,
    string Username,
    string? Domain = null,
    [property: JsonRequired] string State = "",
    string? StationName = null,
    string? ClientIp = null,
    string? ClientName = null,
    string Protocol = "rdp",
    DateTimeOffset? ConnectedAt = null,
    DateTimeOffset? DisconnectedAt = null
);
