/*
 * Decides whether one Windows Security audit failure record becomes a counted credential failure
 * for a server. Evaluate runs its gates in a fixed order: source trust, duplicate and historical
 * flags, clock health, a time window, source IP parsing, eligibility and allowlist, then endpoint
 * topology. It returns the first failing gate's reason with no failure. A record that passes every
 * gate goes to RdpFailureClassifier, and only a CountCredentialFailure disposition produces an
 * AdmittedFailure. VerifyNlaFlow supplies the classifier's evidence flag by matching an earlier
 * flow record against the failure and the verified endpoint.
 */
namespace Lanlato.Agent.Core;

public sealed record RdpAdmissionContext(ServerScope Scope, string ExpectedComputer, Guid LogGeneration, bool TrustedLocalSource, bool Duplicate, bool HistoricalImport, bool ClockTrusted, bool SourceGap, bool SharedGateway, Guid VerifiedEndpointId, bool UnambiguousListener, DateTimeOffset NowUtc, DateTimeOffset CounterCutoffUtc, IReadOnlyCollection<string> Allowlist, string VerifiedEndpointAddress = "", int VerifiedEndpointPort = 0);

public sealed record AdmittedFailure(FailedLogon Event, Guid EndpointId, string XmlSha256, string ParserVersion, string ClassifierVersion);

public sealed record AdmissionResult(string Reason, AdmittedFailure? Failure, bool OperationalAlert = false);

public static class RdpAdmission
{
    /// <summary>
    /// Upper bound on how much earlier the flow record may be than the failure. With a flow at
    /// 12:00:00, a failure at 12:00:20 passes and one at 12:00:21 does not.
    /// </summary>
    public static readonly TimeSpan MaximumNlaFlowAge = TimeSpan.FromSeconds(20);

    public static AdmissionResult Evaluate(AuditFailure source, RdpAdmissionContext context)
    {
        if (context.Scope.OrganizationId == Guid.Empty || context.Scope.ServerId == Guid.Empty ||
            !context.TrustedLocalSource || context.LogGeneration == Guid.Empty || source.Provider != "Microsoft-Windows-Security-Auditing" ||
            source.Channel != "Security" ||
            !string.Equals(source.Computer, context.ExpectedComputer, StringComparison.OrdinalIgnoreCase))
            return new("untrusted_source", null);
        if (context.Duplicate) return new("duplicate", null);
        if (context.HistoricalImport) return new("historical_import", null);
        if (!context.ClockTrusted || context.SourceGap) return new("source_or_clock_degraded", null);
        // Accepts only the half-open window (now minus 10 minutes, now], strictly after the
        // cutoff. With now at 12:00, an event at 11:50:00 is rejected and one at 11:50:01 passes,
        // unless the cutoff is at or after it.
        if (source.SourceUtc <= context.NowUtc.AddMinutes(-10) || source.SourceUtc > context.NowUtc || source.SourceUtc <= context.CounterCutoffUtc)
            return new("outside_counter_window", null);
        System.Net.IPAddress sourceAddress;
        try { sourceAddress = IpPolicy.Parse(source.SourceIp); }
        catch (FormatException) { return new("invalid_source_ip", null); }
        if (!IpPolicy.IsEligibleSource(sourceAddress))
            return new("ineligible_source_ip", null);
        // The source address already parsed above, so a FormatException here is reported as a bad
        // allowlist policy. An allowlisted source is never counted.
        try { if (IpPolicy.IsAllowed(sourceAddress, context.Allowlist)) return new("server_allowlist", null); }
        catch (FormatException) { return new("invalid_allowlist_policy", null); }
        if (context.SharedGateway || context.VerifiedEndpointId == Guid.Empty || !context.UnambiguousListener)
            return new("unverified_topology", null);

        // Flow evidence is sought only for logon type 3; for any other type nlaFlow stays false
        // and the strict classifier version is recorded.
        bool nlaFlow = source.LogonType == 3 && VerifyNlaFlow(source, context);
        var classification = RdpFailureClassifier.Classify(source.EventId, source.LogonType, source.Status, source.SubStatus, nlaFlow);
        // Records that are not counted carry no failure, and the alert flag is set only for the
        // OperationalAlert disposition.
        if (classification.Disposition != FailureDisposition.CountCredentialFailure)
            return new(classification.Reason, null, classification.Disposition == FailureDisposition.OperationalAlert);
        // The log generation is part of the key, so the same record id under another generation
        // yields a distinct key. For example, record 42 gives ".../Security/{generation}/42".
        string sourceKey = $"{source.Provider}/Security/{context.LogGeneration:D}/{source.RecordId}";
        return new(classification.Reason, new AdmittedFailure(
            new FailedLogon(context.Scope, sourceKey, sourceAddress.ToString(), source.SourceUtc),
            context.VerifiedEndpointId,
            source.XmlSha256,
            "rdp-xml-1",
            nlaFlow ? "RDP_NLA_FLOW_V1" : "RDP_STRICT_V1"));
    }

    /// <summary>
    /// Every check must hold or the flow is unverified. A failure SourcePort of 0 skips the port
    /// match, while a nonzero one must equal the flow's port. The flow's record id must be strictly
    /// smaller than the failure's.
    /// </summary>
    private static bool VerifyNlaFlow(AuditFailure source, RdpAdmissionContext context)
    {
        var flow = source.NlaFlow;
        if (flow is null ||
            flow.RecordId <= 0 ||
            flow.RecordId >= source.RecordId ||
            flow.SourceUtc > source.SourceUtc ||
            source.SourceUtc - flow.SourceUtc > MaximumNlaFlowAge ||
            flow.Protocol != 6 ||
            flow.SourcePort is < 1 or > 65535 ||
            source.SourcePort is < 0 or > 65535 ||
            (source.SourcePort > 0 && source.SourcePort != flow.SourcePort) ||
            flow.DestinationPort != context.VerifiedEndpointPort ||
            context.VerifiedEndpointPort is < 1 or > 65535 ||
            !flow.Application.EndsWith("\\windows\\system32\\svchost.exe", StringComparison.OrdinalIgnoreCase) ||
            flow.ProcessId <= 0)
            return false;
        // Addresses are compared as parsed IPAddress values. Any FormatException makes the flow
        // unverified instead of escaping from Evaluate.
        try
        {
            var expectedSource = IpPolicy.Parse(source.SourceIp);
            var actualSource = IpPolicy.Parse(flow.SourceIp);
            var actualDestination = IpPolicy.Parse(flow.DestinationIp);
            return expectedSource.Equals(actualSource) &&
                   IpPolicy.Parse(context.VerifiedEndpointAddress).Equals(actualDestination);
        }
        catch (FormatException) { return false; }
    }
}
