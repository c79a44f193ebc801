/*
 * Builds an immutable Windows Filtering Platform plan from an access broker lease binding. It
 * first validates lease timing, identity and the subject SID, and resolves the mstsc path. It then
 * derives two filters for TCP traffic to the RDP endpoint: a block filter, and a higher-weight
 * permit filter that also requires the mstsc application and the user SID. Filter keys are hashed
 * from the lease ID, so rebuilding a plan for the same lease reproduces the same keys.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Lanlato.Agent.Windows;

public sealed record AccessWfpBrokerPlan(
    Guid LeaseId,
    Guid GrantId,
    Guid ResourceId,
    int WindowsSessionId,
    string SubjectSid,
    string MstscPath,
    DateTimeOffset ExpiresAt,
    DateTimeOffset ActivationDeadline,
    string OwnershipTag,
    AccessWfpFilterSpec BlockFilter,
    AccessWfpFilterSpec PermitFilter)
{
    public static readonly Guid ProviderKey = new("7b261f52-655d-47e6-bd9f-9e34fd79c5d8");
    public static readonly Guid SubLayerKey = new("a6b6a795-5927-48b8-9428-f69bfc5f78ea");
    public static readonly TimeSpan MaximumActivationWindow = TimeSpan.FromSeconds(30);
    public const ushort SubLayerWeight = 0x7F00;
    /// <summary>
    /// Permit outweighs block within the sublayer, so matching mstsc traffic from the subject user
    /// is allowed while other traffic to the endpoint hits the block filter.
    /// </summary>
    public const byte PermitWeight = 15;
    public const byte BlockWeight = 14;

    [SupportedOSPlatform("windows")]
    public static AccessWfpBrokerPlan Create(Lanlato.Access.Core.AccessBrokerLeaseBinding binding, string windowsDirectory,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Both timestamps must carry a zero UTC offset, and a lease already expired at now is
        // rejected; session 0 passes.
        if (now.Offset != TimeSpan.Zero || binding.ExpiresAt.Offset != TimeSpan.Zero ||
            binding.ExpiresAt <= now || binding.LeaseId == Guid.Empty || binding.GrantId == Guid.Empty ||
            binding.ResourceId == Guid.Empty || binding.WindowsSessionId < 0)
            throw new InvalidDataException("Invalid WFP broker lease timing or identity.");
        var sid = ParseInteractiveSid(binding.SubjectSid);
        // The path comes from the launcher's own start info and is normalized, so the AppId
        // condition names the executable that is actually launched.
        var mstsc = Path.GetFullPath(SafeMstscLauncher.CreateStartInfo(binding.RdpEndpoint, windowsDirectory).FileName);
        var family = binding.RdpEndpoint.Address.AddressFamily switch
        {
            AddressFamily.InterNetwork => AccessWfpAddressFamily.Ipv4,
            AddressFamily.InterNetworkV6 => AccessWfpAddressFamily.Ipv6,
            _ => throw new InvalidDataException("Unsupported WFP endpoint address family.")
        };
        // Protocol 6 is TCP; these three conditions are shared by both filters.
        var remoteConditions = new[]
        {
            new AccessWfpCondition(AccessWfpConditionKind.Protocol, "6"),
            new AccessWfpCondition(AccessWfpConditionKind.RemoteAddress, binding.RdpEndpoint.Address.ToString()),
            new AccessWfpCondition(AccessWfpConditionKind.RemotePort,
                binding.RdpEndpoint.Port.ToString(CultureInfo.InvariantCulture))
        };
        var tag = $"Lanlato3/access-wfp/v1/{binding.LeaseId:N}/{binding.GrantId:N}";
        var block = new AccessWfpFilterSpec(DeterministicKey(binding.LeaseId, "block"), family,
            AccessWfpAction.Block, BlockWeight, true, false, remoteConditions);
        var conditions = remoteConditions.Concat([
            new AccessWfpCondition(AccessWfpConditionKind.AppId, mstsc),
            new AccessWfpCondition(AccessWfpConditionKind.UserSid, sid.Value)
        ]).ToArray();
        var permit = new AccessWfpFilterSpec(DeterministicKey(binding.LeaseId, "permit"), family,
            AccessWfpAction.Permit, PermitWeight, false, false, conditions);
        // Deadline is now plus 30 seconds, capped at expiry: now 12:00:00 with expiry 12:00:20
        // gives 12:00:20, with expiry 12:05:00 gives 12:00:30.
        var deadline = now.Add(MaximumActivationWindow);
        if (deadline > binding.ExpiresAt) deadline = binding.ExpiresAt;
        return new AccessWfpBrokerPlan(binding.LeaseId, binding.GrantId, binding.ResourceId,
            binding.WindowsSessionId, sid.Value, mstsc, binding.ExpiresAt, deadline, tag, block, permit);
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier ParseInteractiveSid(string value)
    {
        SecurityIdentifier sid;
        try { sid = new SecurityIdentifier(value); }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("Invalid WFP broker subject SID.", exception);
        }
        // The round-trip comparison rejects non-canonical SID text; LocalSystem, LocalService,
        // NetworkService and service SIDs are refused.
        if (!string.Equals(sid.Value, value, StringComparison.Ordinal) || value is "S-1-5-18"
            or "S-1-5-19" or "S-1-5-20" || value.StartsWith("S-1-5-80-", StringComparison.Ordinal))
            throw new InvalidDataException("WFP broker requires an interactive user SID.");
        return sid;
    }

    private static Guid DeterministicKey(Guid leaseId, string role)
    {
        var data = $"Lanlato3/access-wfp/v1/{leaseId:N}/{role}";
        // Takes the first 16 bytes of the SHA-256 hash; the role string keeps the block and permit
        // keys distinct.
        return new Guid(SHA256.HashData(Encoding.ASCII.GetBytes(data)).AsSpan(0, 16));
    }
}
