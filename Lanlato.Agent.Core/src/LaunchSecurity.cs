/*
 * Describes a fixed set of seven services and checks that a proposed service configuration matches
 * their identity and capability rules. Baseline builds the expected configuration, and Validate
 * rejects any set that differs from the rules in membership, account, pipe role, dependencies or
 * capabilities. Validate proves membership first, so its later lookups by name always find exactly
 * one entry. Structural mismatches throw InvalidDataException, while capability-boundary breaches
 * throw UnauthorizedAccessException. WorkerDefinition and ServiceIdentity are plain records with
 * no behavior of their own.
 */
namespace Lanlato.Agent.Core;
public sealed record WorkerDefinition(string Operation,string Executable,string Sha256,int MaxArguments,ulong MemoryLimitBytes,uint ActiveProcessLimit,TimeSpan Deadline);
public sealed record ServiceIdentity(string Name,string Account,string[] Dependencies,string[] Capabilities,string PipeRole);

public static class ServiceIdentityPlan
{
    /// <summary>
    /// A valid set holds exactly these seven names, compared ordinally, and Validate accepts
    /// dependency targets only from this list.
    /// </summary>
    private static readonly string[] Names={"LanlatoSupervisor","LanlatoCore","LanlatoStore","LanlatoCollector","LanlatoTransport","LanlatoMfa","LanlatoAccessBroker"};
    /// <summary>
    /// Capability whitelist; a value that differs only in letter case is still unknown and fails
    /// validation.
    /// </summary>
    private static readonly string[] Capabilities={"health","launch_workers","core_ipc","store_db","security_log_read","outbound_transport","mfa_verifier","access_broker"};
    /// <summary>
    /// Expression-bodied, so each read builds a new list. This set passes Validate as written.
    /// </summary>
    public static IReadOnlyList<ServiceIdentity> Baseline=>
    [
        new("LanlatoSupervisor","LocalSystem",[],["health","launch_workers"],"supervisor"),
        new("LanlatoCore","NT SERVICE\\LanlatoCore",["LanlatoSupervisor"],["core_ipc"],"core"),
        new("LanlatoStore","NT SERVICE\\LanlatoStore",["LanlatoSupervisor"],["store_db"],"store"),
        new("LanlatoCollector","NT SERVICE\\LanlatoCollector",["LanlatoSupervisor"],["security_log_read"],"collector"),
        new("LanlatoTransport","NT SERVICE\\LanlatoTransport",["LanlatoSupervisor"],["outbound_transport"],"transport"),
        new("LanlatoMfa","NT SERVICE\\LanlatoMfa",["LanlatoSupervisor"],["mfa_verifier"],"mfa"),
        new("LanlatoAccessBroker","LocalSystem",["LanlatoSupervisor"],["access_broker"],"access-broker")
    ];
    public static void Validate(IEnumerable<ServiceIdentity> services)
    {
        var all=services.ToArray();
        // Together these three checks require exactly one entry per known name: eight entries fail
        // on the count, and seven entries containing a duplicate fail on the distinct count.
        if(all.Length!=Names.Length||all.Select(s=>s.Name).Distinct(StringComparer.Ordinal).Count()!=Names.Length||all.Any(s=>!Names.Contains(s.Name,StringComparer.Ordinal)))throw new InvalidDataException("SCM service set is incomplete or contains an unknown service.");
        foreach(var service in all)
        {
            // Only Supervisor and AccessBroker run as LocalSystem; every other service must use
            // the virtual account named after itself, such as NT SERVICE\LanlatoStore.
            var expected=service.Name is "LanlatoSupervisor" or "LanlatoAccessBroker"?"LocalSystem":"NT SERVICE\\"+service.Name;
            if(service.Account!=expected)throw new InvalidDataException("Service account does not match the fixed virtual identity.");
            // Drops the seven-character Lanlato prefix and lowercases the rest, so LanlatoMfa must
            // use pipe role mfa. The broker's hyphenated role can't be derived that way, so it is
            // spelled out.
            var role=service.Name=="LanlatoAccessBroker"?"access-broker":service.Name[7..].ToLowerInvariant();
            // Supervisor's pipe role is not checked.
            if(service.PipeRole!=role&&service.Name!="LanlatoSupervisor")throw new InvalidDataException("Service pipe role mismatch.");
            // Dependencies must be unique, known and not self-referencing. Under this check alone,
            // Supervisor may list any of the other services.
            if(service.Dependencies.Distinct(StringComparer.Ordinal).Count()!=service.Dependencies.Length||service.Dependencies.Any(d=>!Names.Contains(d,StringComparer.Ordinal)||d==service.Name))throw new InvalidDataException("Invalid service dependency.");
            if(service.Name!="LanlatoSupervisor"&&!service.Dependencies.SequenceEqual(["LanlatoSupervisor"],StringComparer.Ordinal))throw new InvalidDataException("Component services must depend only on Supervisor.");
            if(service.Capabilities.Length==0||service.Capabilities.Any(c=>!Capabilities.Contains(c,StringComparer.Ordinal))||service.Capabilities.Distinct(StringComparer.Ordinal).Count()!=service.Capabilities.Length)throw new InvalidDataException("Unknown or duplicate service capability.");
            // Any component service that claims launch_workers fails here, before the per-service
            // boundary checks below.
            if(service.Name!="LanlatoSupervisor"&&service.Capabilities.Contains("launch_workers",StringComparer.Ordinal))throw new UnauthorizedAccessException("Only Supervisor may launch privileged workers.");
        }
        // Single can't throw here because the membership check above guarantees one entry per
        // name.
        var supervisor=all.Single(s=>s.Name=="LanlatoSupervisor");
        if(!supervisor.Capabilities.Contains("launch_workers",StringComparer.Ordinal)||supervisor.Capabilities.Contains("store_db",StringComparer.Ordinal)||supervisor.Capabilities.Contains("security_log_read",StringComparer.Ordinal))throw new UnauthorizedAccessException("Supervisor capability boundary violated.");
        var collector=all.Single(s=>s.Name=="LanlatoCollector");
        if(collector.Capabilities.Contains("store_db",StringComparer.Ordinal)||collector.Capabilities.Contains("core_ipc",StringComparer.Ordinal))throw new UnauthorizedAccessException("Collector capability boundary violated.");
        var transport=all.Single(s=>s.Name=="LanlatoTransport");
        if(transport.Capabilities.Contains("store_db",StringComparer.Ordinal)||transport.Capabilities.Contains("security_log_read",StringComparer.Ordinal))throw new UnauthorizedAccessException("Transport capability boundary violated.");
        // MFA and the broker must each hold exactly one capability, so adding any second
        // capability fails.
        if(!all.Single(s=>s.Name=="LanlatoMfa").Capabilities.SequenceEqual(["mfa_verifier"],StringComparer.Ordinal))throw new UnauthorizedAccessException("MFA capability boundary violated.");
        var broker=all.Single(s=>s.Name=="LanlatoAccessBroker");
        if(!broker.Capabilities.SequenceEqual(["access_broker"],StringComparer.Ordinal)||broker.Capabilities.Contains("launch_workers",StringComparer.Ordinal))throw new UnauthorizedAccessException("Access broker capability boundary violated.");
    }
}
