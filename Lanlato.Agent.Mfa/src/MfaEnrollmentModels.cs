/*
 * Signs and checks offline MFA policies with RSA-3072 PSS over SHA-256, and declares the
 * provisioning records. Issue normalizes the inputs, validates them and signs a canonical JSON
 * form. Verify first checks the clock, key size, store binding and validity window. It then
 * rebuilds that same canonical form with an empty signature and checks the decoded signature
 * against it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Lanlato.Agent.Mfa;

public sealed record MfaProvisioningMetadata(string KeyId, string SubjectSid, Guid TenantId, Guid ServerId, Guid AgentId, long AgentEpoch, long SecretVersion, string Purpose, DateTimeOffset ExpiresAt);
public sealed record MfaProvisioningEnvelope(MfaProvisioningMetadata Metadata, string Nonce, string Tag, string WrappedDek, string Ciphertext);

public static class MfaOfflinePolicyCodec
{
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(30);
    internal static MfaOfflinePolicy Issue(Guid tenantId, Guid serverId, Guid agentId, long agentEpoch, long policyVersion, DateTimeOffset issuedAt, DateTimeOffset expiresAt, MfaOutageMode mode, IEnumerable<string> subjectSids, IEnumerable<MfaScenario> scenarios, string keyId, RSA signingKey)
    {
        // Subject SIDs are de-duplicated and sorted ordinally, and scenarios the same way, so
        // Validate's ordering checks pass and equal inputs give identical canonical bytes.
        var policy = new MfaOfflinePolicy(tenantId, serverId, agentId, agentEpoch, policyVersion, issuedAt, expiresAt, mode, [.. subjectSids.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)], [.. scenarios.Distinct().Order()], keyId, string.Empty);
        Validate(policy);
        if (signingKey.KeySize != 3072) throw new CryptographicException("MFA policy key must be RSA-3072.");
        var canonical = Canonical(policy);
        // The signature is computed over a policy whose Signature is empty, which is why Verify
        // clears it before rebuilding the canonical bytes.
        try { var value = signingKey.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss); return policy with { Signature = Base64Url(value) }; }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }
    public static bool Verify(MfaOfflinePolicy policy, MfaStoreBinding expected, DateTimeOffset now, bool clockTrusted, RSA verificationKey)
    {
        byte[]? signature = null, canonical = null;
        try {
            // Any binding mismatch, untrusted clock, non-UTC time or time outside the half-open
            // range from IssuedAt to ExpiresAt returns false before any crypto work is done.
            if (!clockTrusted || verificationKey.KeySize != 3072 || policy.TenantId != expected.TenantId || policy.ServerId != expected.ServerId || policy.AgentId != expected.AgentId || policy.AgentEpoch != expected.AgentEpoch || now.Offset != TimeSpan.Zero || now < policy.IssuedAt || now >= policy.ExpiresAt) return false;
            Validate(policy); signature = DecodeSignature(policy.Signature);
            canonical = Canonical(policy with { Signature = string.Empty });
            return verificationKey.VerifyData(canonical, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        } catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException) { return false; }
        finally { if (signature is not null) CryptographicOperations.ZeroMemory(signature); if (canonical is not null) CryptographicOperations.ZeroMemory(canonical); }
    }
    private static void Validate(MfaOfflinePolicy value)
    {
        // Both timestamps must be UTC. The lifetime may be at most 30 days, so a policy issued at
        // midnight UTC on one day may expire no later than midnight 30 days on.
        if (value.TenantId == Guid.Empty || value.ServerId == Guid.Empty || value.AgentId == Guid.Empty || value.AgentEpoch < 1 || value.PolicyVersion < 1
            || value.IssuedAt.Offset != TimeSpan.Zero || value.ExpiresAt.Offset != TimeSpan.Zero || value.ExpiresAt <= value.IssuedAt || value.ExpiresAt - value.IssuedAt > MaximumLifetime
            || value.KeyId.Length is < 1 or > 128 || value.KeyId.Any(c => char.IsControl(c) || !char.IsAscii(c))
            || value.SubjectSids.Length is < 1 or > 1024 || value.Scenarios.Length is < 1 or > 2
            || !value.SubjectSids.SequenceEqual(value.SubjectSids.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal), StringComparer.Ordinal)
            || !value.Scenarios.SequenceEqual(value.Scenarios.Distinct().Order())
            || value.SubjectSids.Any(sid => sid.Length is < 7 or > 184 || !sid.StartsWith("S-1-", StringComparison.Ordinal)))
            throw new ArgumentException("Invalid MFA offline policy.");
    }
    /// <summary>
    /// Properties are written in alphabetical order and Signature is never written, so issuer and
    /// verifier produce the same bytes from the same field values.
    /// </summary>
    internal static byte[] Canonical(MfaOfflinePolicy value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject(); writer.WriteNumber("agent_epoch", value.AgentEpoch); writer.WriteString("agent_id", value.AgentId); writer.WriteString("expires_at", value.ExpiresAt.ToString("O")); writer.WriteString("issued_at", value.IssuedAt.ToString("O")); writer.WriteString("key_id", value.KeyId);
            // Any outage mode other than FailClosed is written as bounded_fail_open, and any
            // scenario other than RdpLogon as rdp_unlock.
            writer.WriteString("outage_mode", value.OutageMode == MfaOutageMode.FailClosed ? "fail_closed" : "bounded_fail_open"); writer.WriteNumber("policy_version", value.PolicyVersion); writer.WritePropertyName("scenarios"); writer.WriteStartArray();
            foreach (var scenario in value.Scenarios) writer.WriteStringValue(scenario == MfaScenario.RdpLogon ? "rdp_logon" : "rdp_unlock"); writer.WriteEndArray(); writer.WriteString("server_id", value.ServerId);
            writer.WritePropertyName("subject_sids"); writer.WriteStartArray(); foreach (var sid in value.SubjectSids) writer.WriteStringValue(sid); writer.WriteEndArray(); writer.WriteString("tenant_id", value.TenantId); writer.WriteEndObject();
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Standard Base64 is converted to the URL-safe alphabet and its trailing padding is dropped.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] DecodeSignature(string value)
    {
        // A 384-byte RSA-3072 signature encodes to exactly 512 characters with no padding, since
        // 384 / 3 × 4 = 512. Any other length is therefore rejected before decoding.
        if (value.Length != 512 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new FormatException("Invalid MFA policy signature encoding.");
        var decoded = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/'));
        if (decoded.Length != 384) throw new FormatException("Invalid MFA policy signature length.");
        return decoded;
    }
}
