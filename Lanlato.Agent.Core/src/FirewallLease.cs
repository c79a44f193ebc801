/*
 * Defines a time-limited firewall lease tying one remote address to a local endpoint and protocol,
 * plus a record of an observed firewall rule's settings. Validate checks identifiers, versions,
 * protocol, port, UTC lifetime and canonical same-family addresses. Metadata runs it first and
 * then tags the lease's JSON form with a keyed HMAC.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Core;
public sealed record FirewallLease(
    ServerScope Scope,
    Guid InstallationId,
    Guid BanId,
    Guid EndpointId,
    long Generation,
    long PolicyVersion,
    long MappingVersion,
    int Protocol,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// Built without validation. GUIDs use the hyphenated D format, so generation 3 over TCP ends
    /// in "/3/6".
    /// </summary>
    public string RuleName => $"Lanlato3/{InstallationId:D}/{BanId:D}/{Generation}/{Protocol}";

    public void Validate()
    {
        // Protocol must be 6 or 17 (TCP or UDP). The lifetime must lie in (0, 72 h] with zero
        // offsets: expiring exactly 72 hours after creation passes, one tick later throws.
        if (Scope.OrganizationId == Guid.Empty ||
            Scope.ServerId == Guid.Empty ||
            InstallationId == Guid.Empty ||
            BanId == Guid.Empty ||
            EndpointId == Guid.Empty ||
            Generation < 1 ||
            PolicyVersion < 1 ||
            MappingVersion < 1 ||
            Protocol is not 6 and not 17 ||
            LocalPort is < 1 or > 65535 ||
            CreatedUtc.Offset != TimeSpan.Zero ||
            ExpiresUtc.Offset != TimeSpan.Zero ||
            ExpiresUtc <= CreatedUtc ||
            ExpiresUtc - CreatedUtc > TimeSpan.FromHours(72))
        {
            throw new InvalidDataException("Invalid firewall lease.");
        }
        var local = IpPolicy.Parse(LocalAddress);
        var remote = IpPolicy.Parse(RemoteAddress);
        // Address text must equal the parsed value's ToString exactly, so any other spelling of
        // the same address is rejected.
        if (local.ToString() != LocalAddress || remote.ToString() != RemoteAddress || !IpPolicy.IsEligibleSource(local) || !IpPolicy.IsEligibleSource(remote) || local.AddressFamily != remote.AddressFamily)
        {
            throw new InvalidDataException("Firewall lease requires exact canonical unicast endpoints.");
        }
    }

    public string Metadata(ReadOnlySpan<byte> key)
    {
        Validate();
        if (key.Length != 32) throw new ArgumentException("256-bit local authentication key required.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        // The hash covers every public property, including the computed RuleName, so any field
        // change alters the 64 uppercase hex digits after the prefix.
        return "Lanlato3:v1:" + Convert.ToHexString(HMACSHA256.HashData(key, bytes));
    }
}

public sealed record FirewallObservation(
    string Name,
    string Metadata,
    int Protocol,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    bool Enabled,
    bool Inbound,
    bool Block,
    int Profiles,
    string Application,
    string Service,
    string InterfaceTypes,
    string RemotePorts,
    bool EdgeTraversal);
