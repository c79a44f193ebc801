/*
 * Represents one access policy in two forms: a wire record of strings, numbers and flags, and a
 * record that pairs it with typed Guid, DateTimeOffset and IPAddress values.
 */
namespace Lanlato.Agent.Core;

using System;
using System.Net;
using System.Text.Json.Serialization;

/// <summary>
/// Both IPv6 host routes use JsonIgnoreCondition.Never, so System.Text.Json writes them even when
/// null, overriding any global setting that skips nulls.
/// </summary>
public sealed record AgentV3AccessPolicy(
    string GrantId,
    string LeaseId,
    string ResourceId,
    long LeaseEpoch,
    string PolicyDigest,
    string Action,
    string Status,
    string StartsAt,
    string ExpiresAt,
    long PolicyVersion,
    long RevocationVersion,
    long BindingEpoch,
    string DeviceWireguardPublicKey,
    string DeviceWireguardPublicKeySha256,
    long DeviceWireguardPeerEpoch,
    string DeviceOverlayIpv4HostRoute,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string DeviceOverlayIpv6HostRoute,
    string ServerOverlayIpv4HostRoute,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string ServerOverlayIpv6HostRoute,
    string Protocol,
    int TcpPort,
    bool UdpEnabled);

/// <summary>
/// Wire keeps fields with no typed twin, such as digests, versions and the port, reachable.
/// </summary>
public sealed record ValidatedAccessPolicy(
    AgentV3AccessPolicy Wire,
    Guid GrantId,
    Guid LeaseId,
    Guid ResourceId,
    DateTimeOffset StartsAt,
    DateTimeOffset ExpiresAt,
    IPAddress DeviceOverlayIpv4,
    IPAddress DeviceOverlayIpv6,
    IPAddress ServerOverlayIpv4,
    IPAddress ServerOverlayIpv6);
