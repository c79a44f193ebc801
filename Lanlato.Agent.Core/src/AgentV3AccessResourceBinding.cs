/*
 * Record for an Access resource binding reply, carrying status, ports, overlay host routes,
 * identity digests and versions.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

public sealed record AgentV3AccessResourceBinding(
    int SchemaVersion,
    bool Accepted,
    bool Replayed,
    Guid ResourceId,
    long BindingEpoch,
    string Status,
    string Protocol,
    int TcpPort,
    bool UdpEnabled,
    string OverlayIpv4HostRoute,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string OverlayIpv6HostRoute,
    string ServerIdentitySha256,
    string WireguardPublicKeySha256,
    long PolicyVersion,
    long RevocationVersion);
