/*
 * Turns firewall leases into shard snapshots and checks how one snapshot generation relates to the
 * next. Build hashes each lease's remote address into a bucket and groups leases by scope,
 * installation, endpoint, protocol, address width and bucket. Each group goes through Create,
 * which sorts the members into a fixed order and rejects bad members, duplicates, wrong buckets
 * and groups above capacity. A snapshot is compared with its predecessor only when its generation
 * is exactly one higher, and Metadata signs the serialized snapshot with HMAC-SHA256.
 */
using System.Text.Json;

namespace Lanlato.Agent.Core;

public sealed record FirewallShardMember(
    Guid BanId,
    long BanGeneration,
    long PolicyVersion,
    long MappingVersion,
    string RemoteAddress,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// Requires a non-empty ban id, versions of at least 1, UTC offsets, and a lifetime above zero
    /// and at most 72 hours.
    /// </summary>
    public void Validate(int addressBits)
    {
        if (BanId == Guid.Empty || BanGeneration < 1 || PolicyVersion < 1 || MappingVersion < 1
            || CreatedUtc.Offset != TimeSpan.Zero || ExpiresUtc.Offset != TimeSpan.Zero || ExpiresUtc <= CreatedUtc
            || ExpiresUtc - CreatedUtc > TimeSpan.FromHours(72))
            throw new InvalidDataException("Invalid firewall shard member.");
        var address = IpPolicy.Parse(RemoteAddress);
        // The address must come back unchanged from parsing and formatting, and its width must
        // match addressBits, for example 4 bytes times 8 gives 32.
        if (address.ToString() != RemoteAddress || address.GetAddressBytes().Length * 8 != addressBits || !IpPolicy.IsEligibleSource(address))
            throw new InvalidDataException("Shard member requires one canonical eligible host.");
    }
}

public sealed record FirewallShardSnapshot(
    FirewallShardKey Key,
    long Generation,
    string LocalAddress,
    int LocalPort,
    FirewallShardMember[] Members)
{
    public const int MaximumMembers = 128;

    /// <summary>
    /// The generation is part of the name, so each generation of the same shard gets a distinct
    /// rule name.
    /// </summary>
    public string RuleName =>
        $"Lanlato3/{Key.InstallationId:D}/shard/{Key.EndpointId:D}/{Key.Protocol}/{Key.AddressBits}/{Key.Bucket}/{Generation}";

    public string RemoteAddresses => string.Join(',', Members.Select(static value => value.RemoteAddress));

    public static FirewallShardSnapshot Create(
        FirewallShardKey key,
        long generation,
        string localAddress,
        int localPort,
        IEnumerable<FirewallShardMember> members,
        ReadOnlySpan<byte> shardKey)
    {
        key.Validate();
        // The shard key must be exactly 32 bytes because it is the same key used for bucket
        // hashing below.
        if (generation < 1 || localPort is < 1 or > 65535 || shardKey.Length != 32)
            throw new InvalidDataException("Invalid firewall shard snapshot.");
        var canonicalLocal = IpPolicy.Parse(localAddress);
        if (canonicalLocal.ToString() != localAddress || canonicalLocal.GetAddressBytes().Length * 8 != key.AddressBits ||
            !IpPolicy.IsEligibleSource(canonicalLocal))
            throw new InvalidDataException("Shard requires one canonical eligible local endpoint.");
        // Members are sorted by remote address with ordinal comparison, then by ban id, so the
        // same set always gives the same array whatever order it arrives in.
        var ordered = members.OrderBy(static value => value.RemoteAddress, StringComparer.Ordinal).ThenBy(static value => value.BanId).ToArray();
        // Between 1 and 128 members are allowed, and no remote address or ban id may appear twice.
        if (ordered.Length is < 1 or > MaximumMembers || ordered.Select(static value => value.RemoteAddress).Distinct(StringComparer.Ordinal).Count() != ordered.Length ||
            ordered.Select(static value => value.BanId).Distinct().Count() != ordered.Length)
            throw new InvalidDataException("Shard membership is empty, duplicated or over capacity.");
        foreach (var member in ordered)
        {
            member.Validate(key.AddressBits);
            var address = IpPolicy.Parse(member.RemoteAddress);
            // The bucket is computed again with the given shard key, so with a different key the
            // members usually land in other buckets and the call throws.
            if (FirewallShardKey.SelectBucket(key.EndpointId, key.Protocol, address, shardKey) != key.Bucket)
                throw new InvalidDataException("Shard member hashes to another bucket.");
        }
        return new FirewallShardSnapshot(key, generation, localAddress, localPort, ordered);
    }

    public void Validate(ReadOnlySpan<byte> shardKey)
    {
        // Create runs every check again, and the rebuilt array is compared with Members using
        // record equality, so stored members that are not in sorted order are rejected.
        var expected = Create(Key, Generation, LocalAddress, LocalPort, Members, shardKey);
        if (!Members.SequenceEqual(expected.Members))
            throw new InvalidDataException("Firewall shard members are not in canonical order.");
    }

    public bool IsStrictSubsetOf(FirewallShardSnapshot predecessor, ReadOnlySpan<byte> shardKey)
    {
        Validate(shardKey);
        predecessor.Validate(shardKey);
        // Only the immediate next generation, with the same key and local endpoint and strictly
        // fewer members, can be a subset.
        if (Key != predecessor.Key || Generation != predecessor.Generation + 1 ||
            LocalAddress != predecessor.LocalAddress || LocalPort != predecessor.LocalPort ||
            Members.Length >= predecessor.Members.Length)
            return false;
        var prior = predecessor.Members.ToDictionary(static value => value.BanId);
        // Each remaining member must equal the predecessor's entry with the same ban id in every
        // field, so a member whose expiry changed makes the result false.
        return Members.All(member => prior.TryGetValue(member.BanId, out var old) && old == member);
    }

    public bool IsStrictSupersetOf(FirewallShardSnapshot predecessor, ReadOnlySpan<byte> shardKey)
    {
        Validate(shardKey);
        predecessor.Validate(shardKey);
        if (Key != predecessor.Key || Generation != predecessor.Generation + 1 ||
            LocalAddress != predecessor.LocalAddress || LocalPort != predecessor.LocalPort ||
            Members.Length <= predecessor.Members.Length)
            return false;
        // This mirrors the subset check: every predecessor member must appear unchanged in the
        // larger current set.
        var current = Members.ToDictionary(static value => value.BanId);
        return predecessor.Members.All(member => current.TryGetValue(member.BanId, out var fresh) && fresh == member);
    }

    public string Metadata(ReadOnlySpan<byte> authenticationKey)
    {
        if (authenticationKey.Length != 32) throw new ArgumentException("256-bit local authentication key required.");
        // The whole record, members included, is serialized and signed, and the result is the
        // prefix followed by 64 uppercase hex characters.
        var canonical = JsonSerializer.SerializeToUtf8Bytes(this);
        return "Lanlato3:shard:v1:" +
            Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(authenticationKey, canonical));
    }
}

/// <summary>Deterministic partition and generation planning for shard objects.</summary>
public static class FirewallShardPlanner
{
    /// <summary>
    /// nextGeneration is called once for each distinct shard key, and the generation it returns is
    /// checked by Create.
    /// </summary>
    public static FirewallShardSnapshot[] Build(
        IEnumerable<FirewallLease> leases, ReadOnlySpan<byte> shardKey, Func<FirewallShardKey, long> nextGeneration)
    {
        if (shardKey.Length != 32) throw new ArgumentException("256-bit shard key required.");
        ArgumentNullException.ThrowIfNull(leases);
        ArgumentNullException.ThrowIfNull(nextGeneration);
        var grouped = new Dictionary<FirewallShardKey, List<FirewallLease>>();
        foreach (var lease in leases)
        {
            lease.Validate();
            var address = IpPolicy.Parse(lease.RemoteAddress);
            var addressBits = address.GetAddressBytes().Length * 8;
            var bucket = FirewallShardKey.SelectBucket(lease.EndpointId, lease.Protocol, address, shardKey);
            var key = new FirewallShardKey(lease.Scope, lease.InstallationId, lease.EndpointId, lease.Protocol, addressBits, bucket);
            // Leases that produce an equal key go into one list, and that list becomes one
            // snapshot.
            if (!grouped.TryGetValue(key, out var values)) grouped.Add(key, values = []);
            values.Add(lease);
        }
        var result = new List<FirewallShardSnapshot>(grouped.Count);
        foreach (var pair in grouped)
        {
            var first = pair.Value[0];
            // The first lease supplies the local address and port, so every other lease in the
            // group must use the same ones.
            if (pair.Value.Any(value => value.LocalAddress != first.LocalAddress || value.LocalPort != first.LocalPort))
                throw new InvalidDataException("One shard key cannot target multiple local endpoints.");
            var generation = nextGeneration(pair.Key);
            var members = pair.Value.Select(value => new FirewallShardMember(
                value.BanId, value.Generation, value.PolicyVersion, value.MappingVersion,
                value.RemoteAddress, value.CreatedUtc, value.ExpiresUtc));
            result.Add(FirewallShardSnapshot.Create(pair.Key, generation, first.LocalAddress, first.LocalPort, members, shardKey));
        }
        // The output is sorted by organization, server, endpoint, address width, protocol and
        // bucket, so it does not depend on dictionary enumeration order.
        return result
            .OrderBy(static value => value.Key.Scope.OrganizationId).ThenBy(static value => value.Key.Scope.ServerId)
            .ThenBy(static value => value.Key.EndpointId).ThenBy(static value => value.Key.AddressBits)
            .ThenBy(static value => value.Key.Protocol).ThenBy(static value => value.Key.Bucket)
            .ToArray();
    }
}
