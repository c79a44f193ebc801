/*
 * Issues and checks signed leases that let an agent keep offering MFA during an outage for at most
 * fifteen minutes. Issue refuses unless the outage mode is BoundedFailOpen and the clock, store
 * and replay state are all reported healthy. It then deduplicates and sorts the subjects and
 * scenarios, caps the expiry, and signs a canonical JSON form with RSA-3072 PSS over SHA-256.
 * Verify rebuilds the same canonical bytes with an empty signature and checks them against the
 * caller's expected agent, epoch, boot, policy, subject, scenario and time. Both paths share
 * ValidateBindings and Canonical, so a change to either alters every lease that is issued or
 * checked.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Mfa;
/// <summary>
/// Signature holds the Base64 RSA signature. The other fields are what it covers, with the arrays
/// in the order Issue stored them.
/// </summary>
public sealed record MfaAvailabilityLease(
    Guid AgentId,
    long AgentEpoch,
    Guid BootId,
    long PolicyVersion,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string[] SubjectSids,
    MfaScenario[] Scenarios,
    string Signature)
{
}

public static class MfaAvailabilityLeaseCodec
{
    /// <summary>
    /// Upper bound on ExpiresAt minus IssuedAt, enforced when issuing, in ValidateBindings and
    /// again in Verify.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(15);

    public static MfaAvailabilityLease Issue(
        Guid agentId, long agentEpoch, Guid bootId, long policyVersion,
        DateTimeOffset now, DateTimeOffset offlineValidUntil,
        IEnumerable<string> subjectSids, IEnumerable<MfaScenario> scenarios,
        MfaOutageMode mode, bool clockTrusted, bool storeHealthy,
        bool replayStateHealthy, RSA signingKey)
    {
        // Any unhealthy flag, or an offline deadline at or before now, denies renewal with an
        // exception instead of returning a lease.
        if (mode != MfaOutageMode.BoundedFailOpen || !clockTrusted ||
            !storeHealthy || !replayStateHealthy || now >= offlineValidUntil)
        {
            throw new InvalidOperationException("MFA availability lease renewal denied.");
        }
        if (signingKey.KeySize != 3072)
        {
            throw new CryptographicException("MFA availability key must be RSA-3072.");
        }
        // Ordinal dedupe and sort make the signed bytes independent of input order and duplicates;
        // for example, SIDs B, A, B become A, B.
        var sids = subjectSids.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var normalizedScenarios = scenarios.Distinct().Order().ToArray();
        // Bindings are checked against the full fifteen-minute window. The stored expiry below can
        // only be earlier, and it stays after now because now is before offlineValidUntil.
        ValidateBindings(agentId, agentEpoch, bootId, policyVersion, now,
            now.Add(MaximumLifetime), sids, normalizedScenarios);
        // Expiry is the earlier of now plus fifteen minutes and offlineValidUntil. Issued at 10:00
        // with an offline limit of 10:05 it gives 10:05; with a limit of 11:00 it gives 10:15. The
        // signature is left empty so Canonical sees the same shape Verify rebuilds.
        var unsigned = new MfaAvailabilityLease(agentId, agentEpoch, bootId, policyVersion,
            now, Min(now.Add(MaximumLifetime), offlineValidUntil), sids, normalizedScenarios,
            string.Empty);
        var canonicalBytes = Canonical(unsigned);
        try
        {
            var signature = signingKey.SignData(canonicalBytes, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
            return unsigned with { Signature = Convert.ToBase64String(signature) };
        }
        finally
        {
            // The canonical buffer is wiped whether signing succeeds or throws.
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    public static bool Verify(
        MfaAvailabilityLease lease, Guid expectedAgentId, long expectedAgentEpoch, Guid expectedBootId,
        long expectedPolicyVersion, string subjectSid, MfaScenario scenario, DateTimeOffset now,
        bool clockTrusted, RSA verificationKey)
    {
        try
        {
            // Cheap field and time comparisons run before any decoding or RSA work. The lease
            // counts from IssuedAt inclusive up to ExpiresAt exclusive.
            if (!clockTrusted || verificationKey.KeySize != 3072 ||
                lease.AgentId != expectedAgentId || lease.AgentEpoch != expectedAgentEpoch ||
                lease.BootId != expectedBootId || lease.PolicyVersion != expectedPolicyVersion ||
                now < lease.IssuedAt || now >= lease.ExpiresAt ||
                lease.ExpiresAt - lease.IssuedAt > MaximumLifetime ||
                !((ReadOnlySpan<string>)lease.SubjectSids).Contains(subjectSid, StringComparer.Ordinal) ||
                !((ReadOnlySpan<MfaScenario>)lease.Scenarios).Contains(scenario))
            {
                return false;
            }
            // A malformed lease throws ArgumentException here, which the catch below turns into
            // false.
            ValidateBindings(lease.AgentId, lease.AgentEpoch, lease.BootId, lease.PolicyVersion,
                lease.IssuedAt, lease.ExpiresAt, lease.SubjectSids, lease.Scenarios);
            var signature = Convert.FromBase64String(lease.Signature);
            // An RSA-3072 signature is exactly 384 bytes (3072 / 8).
            if (signature.Length != 384)
            {
                return false;
            }
            // The signature covers the arrays in their stored order, so a lease whose SIDs or
            // scenarios were reordered after issuing fails here.
            var canonicalBytes = Canonical(lease with { Signature = string.Empty });
            try
            {
                return verificationKey.VerifyData(canonicalBytes, signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonicalBytes);
                CryptographicOperations.ZeroMemory(signature);
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static void ValidateBindings(Guid agentId, long epoch, Guid bootId, long policyVersion,
        DateTimeOffset issued, DateTimeOffset expires, string[] sids, MfaScenario[] scenarios)
    {
        // Requires non-empty ids and an epoch and policy version of at least 1. The window must be
        // positive and no longer than MaximumLifetime. It also needs 1 to 1024 SIDs, each 5 to 184
        // characters and starting with S-1-, and 1 or 2 scenarios.
        if (agentId == Guid.Empty || bootId == Guid.Empty || epoch < 1 || policyVersion < 1 ||
            expires <= issued || expires - issued > MaximumLifetime || sids.Length is < 1 or > 1024 ||
            scenarios.Length is < 1 or > 2 || sids.Any(static x => x.Length is < 5 or > 184 ||
                !x.StartsWith("S-1-", StringComparison.Ordinal)))
        {
            throw new ArgumentException("Invalid MFA availability lease binding.");
        }
    }

    /// <summary>
    /// Keys are written in alphabetical order and times as UTC round-trip strings, so the same
    /// instant gives the same bytes whatever offset it was passed with.
    /// </summary>
    private static byte[] Canonical(MfaAvailabilityLease value)
    {
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WriteString("agent_id", value.AgentId);
            writer.WriteNumber("agent_epoch", value.AgentEpoch);
            writer.WriteString("boot_id", value.BootId);
            writer.WriteString("expires_at", value.ExpiresAt.ToUniversalTime().ToString("O"));
            writer.WriteString("issued_at", value.IssuedAt.ToUniversalTime().ToString("O"));
            writer.WriteNumber("policy_version", value.PolicyVersion);
            writer.WritePropertyName("scenarios");
            writer.WriteStartArray();
            foreach (var scenario in value.Scenarios)
            {
                // Only RdpLogon maps to rdp_logon; every other scenario value is written as
                // rdp_unlock.
                writer.WriteStringValue(scenario == MfaScenario.RdpLogon ? "rdp_logon" : "rdp_unlock");
            }
            writer.WriteEndArray();
            writer.WritePropertyName("subject_sids");
            writer.WriteStartArray();
            foreach (var sid in value.SubjectSids)
            {
                writer.WriteStringValue(sid);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed first so that its buffered output is flushed into the stream
        // before the copy.
        return output.ToArray();
    }

    /// <summary>
    /// On a tie the left value is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right)
    {
        return left <= right ? left : right;
    }
}
