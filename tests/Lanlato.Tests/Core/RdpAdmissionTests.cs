/*
 * Drives RdpAdmission.Evaluate with one parsed audit failure and one admission context per case.
 * Each case checks three results: the reason string, whether a counted failure comes back, and
 * whether an operational alert is raised. Context builds a context with every trust flag set
 * favourably, so each case isolates only the event fields or the allowlist it changes. A failure
 * carries flow evidence only when a case passes one, and that decides whether a network logon can
 * count.
 */
using Lanlato.Agent.Core;

namespace Lanlato.Tests.Core;

public sealed class RdpAdmissionTests
{
    /// <summary>
    /// Fixed instant that every timestamp below is offset from, so each run sees the same relative
    /// times.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly ServerScope Scope = new(Guid.NewGuid(), Guid.NewGuid());
    private static readonly Guid EndpointId = Guid.NewGuid();

    /// <summary>
    /// The allowlist is the only argument that varies. With none given, the params array is empty
    /// and no source is exempt.
    /// </summary>
    private static RdpAdmissionContext Context(params string[] allowlist) => new(
        Scope, "HOST01", Guid.NewGuid(), TrustedLocalSource: true, Duplicate: false, HistoricalImport: false,
        ClockTrusted: true, SourceGap: false, SharedGateway: false, EndpointId, UnambiguousListener: true,
        Now, Now.AddMinutes(-5), allowlist, "192.0.2.10", 3389);

    /// <summary>
    /// Only the event id, logon type, status, sub-status and optional flow vary. SourcePort matches
    /// the remote port that Flow records.
    /// </summary>
    private static AuditFailure Failure(int eventId, int logonType, uint status, uint subStatus, NlaFlowEvidence? flow = null) => new(
        AuditEventParser.SecurityProvider, "Security", "host01", 1000, Now.AddSeconds(-30), eventId, logonType,
        "203.0.113.9", status, subStatus, new string('a', 64), flow, SourcePort: 50000);

    /// <summary>
    /// By default Flow uses the same destination address and port as the context's listener, so
    /// only the destination parameter can break the match.
    /// </summary>
    private static NlaFlowEvidence Flow(string destination = "192.0.2.10") => new(
        990, Now.AddSeconds(-35), "203.0.113.9", 50000, destination, 3389, 6, @"C:\Windows\System32\svchost.exe", 1234);

    [Theory]
    // Remote interactive (type 10) failures count by their sub-status, or the status when it is 0.
    [InlineData(4625, 10, 0xC000006Du, 0xC000006Au, "bad_password", true, false)]
    [InlineData(4625, 10, 0xC000006Du, 0xC0000064u, "unknown_user", true, false)]
    [InlineData(4625, 10, 0xC000006Du, 0u, "invalid_credentials", true, false)]
    // Locked, restricted and expiring accounts are only monitored.
    [InlineData(4625, 10, 0xC000006Du, 0xC0000234u, "account_locked_or_disabled", false, false)]
    [InlineData(4625, 10, 0xC000006Eu, 0xC000006Fu, "logon_restriction", false, false)]
    [InlineData(4625, 10, 0xC000006Du, 0xC0000071u, "credential_expiry_or_change", false, false)]
    [InlineData(4625, 10, 0xC000006Du, 0xC0000099u, "unrecognized_status", false, false)]
    // Infrastructure faults alert for any logon type.
    [InlineData(4625, 2, 0xC000005Eu, 0u, "authentication_infrastructure", false, true)]
    // Only failure event 4625 from RDP logon types is classified.
    [InlineData(4624, 10, 0xC000006Du, 0xC000006Au, "not_primary_failure_event", false, false)]
    [InlineData(4625, 2, 0xC000006Du, 0xC000006Au, "not_remote_interactive", false, false)]
    [InlineData(4625, 3, 0xC000006Du, 0xC000006Au, "nla_flow_adapter_not_accepted", false, false)]
    public void ClassifiesFailuresThroughAdmission(int eventId, int logonType, uint status, uint subStatus,
        string reason, bool counted, bool alert)
    {
        // No allowlist is passed, so the reason comes purely from the event fields. For example,
        // the first row yields bad_password with a counted failure.
        var result = RdpAdmission.Evaluate(Failure(eventId, logonType, status, subStatus), Context());

        Assert.Equal(reason, result.Reason);
        Assert.Equal(counted, result.Failure is not null);
        Assert.Equal(alert, result.OperationalAlert);
        // ClassifierVersion tells type-10 admission (RDP_STRICT_V1) apart from flow-backed type-3
        // admission. The counted failure keeps the context's endpoint and the event's source.
        if (counted)
        {
            Assert.Equal("RDP_STRICT_V1", result.Failure!.ClassifierVersion);
            Assert.Equal(EndpointId, result.Failure.EndpointId);
            Assert.Equal("203.0.113.9", result.Failure.Event.SourceIp);
        }
    }

    [Fact]
    public void NetworkLogonCountsOnlyWithAMatchingNlaFlow()
    {
        // This is the same status pair as the first theory row, but with logon type 3. It counts
        // only because matching flow evidence is attached.
        var counted = RdpAdmission.Evaluate(Failure(4625, 3, 0xC000006D, 0xC000006A, Flow()), Context());
        Assert.Equal("bad_password", counted.Reason);
        Assert.Equal("RDP_NLA_FLOW_V1", counted.Failure!.ClassifierVersion);

        // A flow to another destination is not evidence for this listener.
        var other = RdpAdmission.Evaluate(Failure(4625, 3, 0xC000006D, 0xC000006A, Flow("192.0.2.11")), Context());
        Assert.Equal("nla_flow_adapter_not_accepted", other.Reason);
        Assert.Null(other.Failure);
    }

    [Fact]
    public void AllowlistedSourcesAreNeverCounted()
    {
        // The range contains the event's source, so the allowlist reason wins even though the
        // status pair alone would give bad_password.
        var result = RdpAdmission.Evaluate(Failure(4625, 10, 0xC000006D, 0xC000006A), Context("203.0.113.0/24"));
        Assert.Equal("server_allowlist", result.Reason);
        Assert.Null(result.Failure);
    }
}
