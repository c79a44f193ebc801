/*
 * Installs and removes inbound block firewall rules tied to a lease, and writes each step to a
 * cleanup journal so that an interrupted change can be found and undone later. Before any add,
 * enable or delete, a rule must match the lease on every attribute and on a metadata string
 * computed with the workflow's key. Apply goes through Prepared, then a disabled rule, then an
 * enabled rule, then Applied, reading the rule back after each change. Guard sweeps the journal
 * for entries that are due for removal. The shard-key helpers derive separate keys from one
 * 32-byte local key and use one of them to spread remote addresses over 32 buckets.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace Lanlato.Agent.Core;
public sealed record FirewallDispatchRequest(Guid FenceTransactionId, Guid ReceiptTransactionId, string Operation, Guid BanId, FirewallLease[] Leases);
public sealed record FirewallDispatchReceipt(Guid TransactionId, string Operation, Guid BanId, string[] RuleIds, string Status, DateTimeOffset CompletedUtc);
public sealed record GuardResult(int RemovedRules, string[] FailedRuleIds);
public interface ICleanupJournal
{
    IReadOnlyDictionary<string, CleanupEntry> Read();
    void Append(FirewallLease lease, CleanupState state);
    /// <summary>
    /// The default appends in list order, one call per mutation; an implementation may override it
    /// to write the batch at once.
    /// </summary>
    void AppendBatch(IReadOnlyList<CleanupMutation> mutations)
    {
        foreach (var mutation in mutations) Append(mutation.Lease, mutation.State);
    }
}
public static class FirewallOwnership
{
    /// <summary>
    /// Any difference means the rule is not treated as ours, and callers throw rather than
    /// overwrite or delete it. This includes a profile mask other than 7, an application or
    /// service, non-"*" remote ports or edge traversal.
    /// </summary>
    public static bool Matches(FirewallObservation rule, FirewallLease lease, string metadata)
    {
        return rule.Name == lease.RuleName && rule.Metadata == metadata && rule.Protocol == lease.Protocol && ExactHost(rule.LocalAddress, lease.LocalAddress) && rule.LocalPort == lease.LocalPort && ExactHost(rule.RemoteAddress, lease.RemoteAddress) && rule.Inbound && rule.Block && rule.Profiles == 7 && string.IsNullOrEmpty(rule.Application) && string.IsNullOrEmpty(rule.Service) && rule.InterfaceTypes == "All" && rule.RemotePorts == "*" && !rule.EdgeTraversal;
    }
    static bool ExactHost(string actual, string expected)
    {
        var parts = actual.Split('/');
        if (parts.Length > 2) return false;
        try
        {
            var address = IpPolicy.Parse(parts[0]);
            int bits = address.GetAddressBytes().Length * 8;
            if (parts.Length == 2 && parts[1] != bits.ToString(System.Globalization.CultureInfo.InvariantCulture) && !(bits == 32 && parts[1] == "255.255.255.255")) return false;
            return address.ToString() == expected;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
public sealed class FirewallWorkflow
{
    /// <summary>
    /// The key only feeds lease.Metadata, so rules written under one key fail the ownership match
    /// under another.
    /// </summary>
    IFirewallAdapter firewall; ICleanupJournal journal; byte[] authenticationKey;
    public FirewallWorkflow(IFirewallAdapter firewall, ICleanupJournal journal, byte[] authenticationKey){this.firewall=firewall;this.journal=journal;this.authenticationKey=authenticationKey;}
    public string Apply(FirewallLease lease,Func<FirewallLease,bool> safetyAllows,Func<DateTimeOffset> utcNow)
    {
        // The scope, if the adapter offers one, stays open for the whole method; otherwise it is
        // null and the using does nothing.
        using var operation = (firewall as IFirewallOperationScope)?.BeginOperation(lease.RuleName);
        lease.Validate();
        // A journaled name must carry an equal lease. Once removal has been requested or done,
        // Apply never reinstalls the rule.
        var last=journal.Read(); if(last.TryGetValue(lease.RuleName,out var entry)){if(entry.Lease!=lease)throw new InvalidDataException("Rule identity cannot be reused."); if(entry.State is CleanupState.RemoveRequested or CleanupState.Removed) return "cancelled";}
        if(lease.ExpiresUtc<=utcNow()||!safetyAllows(lease))return "rejected_by_safety";
        // Prepared is written before the firewall is touched, so a crash after this point leaves
        // an entry that Guard can clean up.
        journal.Append(lease,CleanupState.Prepared);
        string metadata=lease.Metadata(authenticationKey); var existing=firewall.Read(lease.RuleName);
        // A rule that already matches, for example from a retried Apply, is reused; a mismatching
        // one is never replaced.
        if(existing!=null && !FirewallOwnership.Matches(existing,lease,metadata))throw new InvalidDataException("Conflicting firewall object; no overwrite permitted.");
        if(existing==null)firewall.AddDisabled(lease,metadata);
        existing=firewall.Read(lease.RuleName);
        if(existing==null || !FirewallOwnership.Matches(existing,lease,metadata))throw new InvalidDataException("Disabled rule readback mismatch.");
        // Expiry and safety are checked again after the disabled rule exists, so a lease that
        // lapsed during setup is removed rather than enabled.
        if(lease.ExpiresUtc<=utcNow()||!safetyAllows(lease)){journal.Append(lease,CleanupState.RemoveRequested);Remove(lease);return "cancelled";}
        if(!existing.Enabled)firewall.Enable(lease.RuleName); existing=firewall.Read(lease.RuleName);
        if(existing==null||!existing.Enabled||!FirewallOwnership.Matches(existing,lease,metadata))throw new InvalidDataException("Enabled rule readback mismatch.");
        journal.Append(lease,CleanupState.Applied); return "local_rule_verified";
    }
    /// <summary>
    /// Removal needs a journal entry with an equal lease. RemoveRequested is recorded before the
    /// delete and Removed after it.
    /// </summary>
    public void RequestRemoval(FirewallLease lease){lease.Validate();if(!journal.Read().TryGetValue(lease.RuleName,out var e)||e.Lease!=lease)throw new InvalidDataException("No authenticated lease for removal.");journal.Append(lease,CleanupState.RemoveRequested);Remove(lease);}
    public GuardResult Guard(DateTimeOffset now,bool clockTrusted)
    {
        int removed=0; var failed=new List<string>();
        // With an untrusted clock, every entry is swept, including ones already Removed;
        // RemoveRule returns false for a rule that is absent.
        var entries=journal.Read().Values.Where(entry=>!clockTrusted || entry.Lease.ExpiresUtc<=now || entry.State is CleanupState.RemoveRequested or CleanupState.Removed).ToArray();
        if(entries.Length==0)return new(0,Array.Empty<string>());
        // All selected entries are marked RemoveRequested before any delete, so an interrupted
        // sweep is picked up again on the next call.
        journal.AppendBatch(entries.Select(entry=>new CleanupMutation(entry.Lease,CleanupState.RemoveRequested)).ToArray());
        var removals=new List<CleanupMutation>(entries.Length);
        foreach(var entry in entries)
        {
            // The count covers only rules that were present, yet Removed is recorded either way. A
            // failed entry keeps RemoveRequested and matches the filter next time. Exceptions of
            // other types escape, and the Removed batch is then not written.
            try { if(RemoveRule(entry.Lease)) removed++; removals.Add(new(entry.Lease,CleanupState.Removed)); }
            catch(Exception exception) when(exception is IOException or InvalidDataException or InvalidOperationException or COMException) { failed.Add(entry.Lease.RuleName); }
        }
        journal.AppendBatch(removals); return new(removed,failed.ToArray());
    }
    /// <summary>
    /// Removed is journaled only if RemoveRule returns without throwing.
    /// </summary>
    bool Remove(FirewallLease lease){var removed=RemoveRule(lease);journal.Append(lease,CleanupState.Removed);return removed;}
    bool RemoveRule(FirewallLease lease)
    {
        using var operation=(firewall as IFirewallOperationScope)?.BeginOperation(lease.RuleName);
        var rule=firewall.Read(lease.RuleName);
        if(rule!=null){if(!FirewallOwnership.Matches(rule,lease,lease.Metadata(authenticationKey)))throw new InvalidDataException("Cleanup ownership mismatch; no prefix-based deletion.");firewall.Delete(lease.RuleName);}
        // Deletion is confirmed by reading the rule back; a rule that is still present throws, and
        // the journal is not advanced.
        if(firewall.Read(lease.RuleName)!=null)throw new IOException("Firewall removal not confirmed.");
        return rule!=null;
    }
}
public static class FirewallShardKeys
{
    /// <summary>
    /// The two methods use different labels, so the bucket and ownership keys are independent HMAC
    /// outputs of the same local key.
    /// </summary>
    public static byte[] DeriveBucketKey(ReadOnlySpan<byte> localKey)
    {
        if (localKey.Length != 32) throw new ArgumentException("256-bit local key required.");
        return HMACSHA256.HashData(localKey, "Lanlato3-shard-bucket-v1"u8);
    }

    public static byte[] DeriveOwnershipKey(ReadOnlySpan<byte> localKey)
    {
        if (localKey.Length != 32) throw new ArgumentException("256-bit local key required.");
        return HMACSHA256.HashData(localKey, "Lanlato3-shard-ownership-v1"u8);
    }
}

public sealed record FirewallShardKey(
    ServerScope Scope,
    Guid InstallationId,
    Guid EndpointId,
    int Protocol,
    int AddressBits,
    int Bucket)
{
    public const int BucketCount = 32;

    /// <summary>
    /// Picks the bucket for one remote address as HMAC-SHA256 under the derived bucket key over
    /// the endpoint id (16 bytes, RFC 4122 order), the protocol byte and the address bytes; the
    /// first four digest bytes, big-endian, modulo 32. Without the key the bucket of an address
    /// cannot be predicted, so a sender cannot crowd one shard.
    /// </summary>
    public static int SelectBucket(Guid endpointId, int protocol, IPAddress address, ReadOnlySpan<byte> shardKey)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (shardKey.Length != 32) throw new ArgumentException("256-bit shard key required.", nameof(shardKey));
        // Sized for an IPv6 address; an IPv4 address writes 4 bytes, so the HMAC covers 21 bytes
        // instead of 33.
        Span<byte> data = stackalloc byte[16 + 1 + 16];
        endpointId.TryWriteBytes(data, bigEndian: true, out _);
        // Only the low byte of the protocol is used.
        data[16] = (byte)protocol;
        if (!address.TryWriteBytes(data[17..], out var written))
            throw new InvalidDataException("Invalid firewall shard bucket address.");
        Span<byte> digest = stackalloc byte[32];
        HMACSHA256.HashData(shardKey, data[..(17 + written)], digest);
        // For example, leading digest bytes 00 00 01 05 give 261, and 261 % 32 gives bucket 5.
        return (int)(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(digest) % BucketCount);
    }

    public void Validate()
    {
        // Protocol must be 6 or 17 (TCP or UDP), AddressBits must be 32 or 128, and Bucket must be
        // 0–31.
        if (Scope.OrganizationId == Guid.Empty || Scope.ServerId == Guid.Empty ||
            InstallationId == Guid.Empty || EndpointId == Guid.Empty ||
            Protocol is not (6 or 17) || AddressBits is not (BucketCount or 128) ||
            Bucket is < 0 or >= BucketCount)
            throw new InvalidDataException("Invalid firewall shard key.");
    }
}
