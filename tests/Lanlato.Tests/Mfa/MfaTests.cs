/*
 * Exercises the MFA agent through MfaTestBed in three ways: wire messages sent to the processor
 * over a store, provisioning bundles verified and applied to that store, and the TOTP verifier on
 * its own. Each test builds a fresh bed, sends messages, then reads both the reply's decision and
 * the processor's last diagnostic or begin denial. This ties each refusal to its cause, not just
 * to "deny". The stored counter per subject keeps every TOTP time step usable once across
 * attempts.
 */
using System.Security.Cryptography;
using System.Text;
using Lanlato.Agent.Mfa;

namespace Lanlato.Tests.Mfa;

public sealed class MfaTests
{
    [Fact]
    public void LogonChallenge_BeginVerifyConsume_OnSqliteStore()
    {
        using var bed = new MfaTestBed();
        var verify = bed.Challenge(MfaTestBed.Code());
        var decision = bed.Send(verify);
        Assert.Equal("allow", decision.GetProperty("decision").GetString());
        // After an allow, the stored counter is the current 30-second step, that is, Now in Unix
        // seconds divided by 30.
        Assert.Equal(MfaTestBed.Now.ToUnixTimeSeconds() / 30, bed.Store.ReadCounter(MfaTestBed.Sid));
        // Consume echoes the attempt id and nonce from the verify message and the grant id from
        // the decision.
        var consume = new Dictionary<string, object> { ["type"] = "consume", ["attempt_id"] = verify["attempt_id"],
            ["connection_nonce"] = verify["connection_nonce"], ["grant_id"] = decision.GetProperty("grant_id").GetGuid() };
        Assert.True(bed.Send(consume).GetProperty("consumed").GetBoolean());
        // A grant is spent once.
        Assert.False(bed.Send(consume).GetProperty("consumed").GetBoolean());
        Assert.Equal(MfaProcessingDiagnostic.ConsumeDenied, bed.Processor.LastDiagnostic);
    }

    [Fact]
    public void ProvisioningBundle_NewerVersionAppliesOnce_OlderIsRefused()
    {
        using var bed = new MfaTestBed();
        var second = bed.Verify(bed.Bundle(2));
        Assert.Equal(2, second.ProvisioningVersion);
        // Version 2 applies and returns true. Applying it again returns false. A later, older
        // version 1 throws.
        Assert.True(bed.Store.ApplyProvisioning(second, MfaTestBed.Now, true, MfaTestBed.PolicyKey, MfaTestBed.MachineKey));
        Assert.False(bed.Store.ApplyProvisioning(second, MfaTestBed.Now, true, MfaTestBed.PolicyKey, MfaTestBed.MachineKey));
        Assert.Throws<InvalidOperationException>(() => bed.Store.ApplyProvisioning(bed.Verify(bed.Bundle(1)), MfaTestBed.Now, true, MfaTestBed.PolicyKey, MfaTestBed.MachineKey));
    }

    [Theory]
    [InlineData("duplicate", typeof(InvalidDataException))]
    [InlineData("other_epoch", typeof(InvalidDataException))]
    [InlineData("unsigned_change", typeof(CryptographicException))]
    public void ProvisioningBundle_Refusals(string change, Type expected)
    {
        using var bed = new MfaTestBed();
        var json = Encoding.UTF8.GetString(bed.Bundle(2));
        // A binding with AgentEpoch 4 replaces the bed's own. Null keeps the bed's binding.
        var binding = change == "other_epoch" ? bed.Binding with { AgentEpoch = 4 } : null;
        // Writes the same name twice into the bundle JSON.
        if (change == "duplicate") json = json.Replace("\"schema_version\":1,", "\"schema_version\":1,\"schema_version\":1,");
        // The outage mode sits inside the signed policy, so the signature no longer verifies.
        if (change == "unsigned_change") json = json.Replace("\"fail_closed\"", "\"bounded_fail_open\"");
        Assert.Throws(expected, () => bed.Verify(Encoding.UTF8.GetBytes(json), binding));
    }

    [Theory]
    [InlineData(59L, "287082")]
    [InlineData(20000000000L, "353130")]
    public void Totp_MatchesRfc6238Vectors_AndNeverAcceptsAStepTwice(long unixSeconds, string code)
    {
        // RFC 6238 appendix B, SHA-1: the six low digits of the eight-digit values.
        var at = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        // A last counter of -1 lets any step pass. The counter returned is unixSeconds / 30; for
        // example, 59 gives 1.
        Assert.True(TotpVerifier.TryVerify(MfaTestBed.Secret, code, at, -1, out var counter));
        Assert.Equal(unixSeconds / 30, counter);
        // Passing back the step just used refuses the same code.
        Assert.False(TotpVerifier.TryVerify(MfaTestBed.Secret, code, at, counter, out _));
    }

    [Theory]
    [InlineData("boot_id", MfaBeginDenial.BootMismatch)]
    [InlineData("windows_session_id", MfaBeginDenial.SessionMismatch)]
    [InlineData("subject_sid", MfaBeginDenial.SubjectOutsidePolicy)]
    [InlineData("scenario", MfaBeginDenial.ScenarioOutsidePolicy)]
    [InlineData("envelope", MfaBeginDenial.SubjectEnvelopeMissing)]
    public void Begin_Denials(string change, MfaBeginDenial expected)
    {
        using var bed = new MfaTestBed();
        const string other = "S-1-5-21-1000-2000-3000-1002";
        // Each case changes one field of an otherwise valid begin message.
        var begin = bed.Begin(Guid.NewGuid(), MfaTestBed.Nonce());
        // A policy naming a subject whose secret was never provisioned.
        if (change == "envelope") bed.Store.PutVerifiedPolicy(bed.Policy(2, MfaTestBed.Sid, other), MfaTestBed.Now, true, MfaTestBed.PolicyKey);
        begin[change == "envelope" ? "subject_sid" : change] = change switch
        {
            "boot_id" => MfaBootIdentity.Derive(bed.Binding.InstallationId, 8),
            "windows_session_id" => 3,
            "scenario" => "rdp_unlock",
            _ => other
        };
        Assert.Equal("deny", bed.Send(begin).GetProperty("decision").GetString());
        Assert.Equal(expected, bed.Processor.LastBeginDenial);
    }

    [Theory]
    [InlineData("wrong_code", "deny", MfaProcessingDiagnostic.VerifyFactorDenied)]
    [InlineData("replayed_code", "deny", MfaProcessingDiagnostic.VerifyFactorDenied)]
    [InlineData("other_peer", "deny", MfaProcessingDiagnostic.VerifyBindingDenied)]
    [InlineData("sixth_try", "rate_limited", MfaProcessingDiagnostic.VerifyRateLimited)]
    public void Verify_Denials(string change, string decision, MfaProcessingDiagnostic expected)
    {
        using var bed = new MfaTestBed();
        var code = MfaTestBed.Code();
        // Adds one to the first digit, wrapping 9 to 0, so the result always differs from the
        // code; for example, 287082 becomes 387082.
        var wrong = (char)('0' + (code[0] - '0' + 1) % 10) + code[1..];
        // The same code in a new attempt: its time step is already used.
        if (change == "replayed_code") Assert.Equal("allow", bed.Send(bed.Challenge(code)).GetProperty("decision").GetString());
        var verify = bed.Challenge(code);
        if (change == "sixth_try")
        {
            verify["code"] = wrong;
            // Five wrong codes are each denied. The sixth try, with the correct code, is then rate
            // limited.
            for (var i = 0; i < 5; i++) Assert.Equal("deny", bed.Send(verify).GetProperty("decision").GetString());
            verify["code"] = code;
        }
        if (change == "wrong_code") verify["code"] = wrong;
        // The same message from a peer with a different process id fails the binding check.
        var reply = bed.Send(verify, change == "other_peer" ? bed.Peer with { ProcessId = 4243 } : null);
        Assert.Equal(decision, reply.GetProperty("decision").GetString());
        Assert.Equal(expected, bed.Processor.LastDiagnostic);
    }

    [Fact]
    public void NoPolicyOrNoProcessor_RepliesPolicyExpiredOrUnavailable()
    {
        using var bed = new MfaTestBed();
        var begin = bed.Begin(Guid.NewGuid(), MfaTestBed.Nonce());
        // Without a trusted clock the stored policy does not verify.
        Assert.Equal("policy_expired", bed.Send(begin, clockTrusted: false).GetProperty("decision").GetString());
        Assert.Equal(MfaProcessingDiagnostic.PolicyUnavailable, bed.Processor.LastDiagnostic);
        // The reply the service sends while activation is off.
        var inactive = MfaWireProtocol.Decision((Guid)begin["attempt_id"], (string)begin["connection_nonce"], MfaDecisionKind.Unavailable, 1);
        Assert.Contains("\"decision\":\"unavailable\"", Encoding.UTF8.GetString(inactive));
    }
}
