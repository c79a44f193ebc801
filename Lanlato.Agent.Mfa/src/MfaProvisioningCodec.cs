/*
 * Checks a signed MFA provisioning document against the expected store binding and issues and
 * checks short-lived signed recovery tickets for a temporary MFA bypass. Provisioning goes from
 * raw bytes through a strict JSON parse, a duplicate-key scan, typed deserialization, binding and
 * lifetime checks, policy signature checking and a trial decryption of each secret envelope.
 * Recovery tickets are signed and checked over one canonical JSON encoding with RSA-3072, SHA-256
 * and PSS. Both paths require a UTC `now` and a trusted clock, and reject any ticket or document
 * bound to another tenant, server, agent or epoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Mfa;

public static class MfaProvisioningCodec
{
    /// <summary>
    /// Snake-case names with unknown members disallowed, so a document with any extra or misspelled
    /// property fails deserialization instead of being silently ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
    /// <summary>
    /// Throws on any rejection rather than returning false, and returns the envelopes still
    /// encrypted; secrets are only opened here to prove they decrypt to the right length.
    /// </summary>
    public static VerifiedMfaProvisioning Verify(ReadOnlySpan<byte> raw, MfaStoreBinding expected, DateTimeOffset now,
        bool clockTrusted, RSA policyVerificationKey, RSA wrappingKey)
    {
        // Inputs of 0 or 1 bytes or over 64 KiB are refused before parsing, as is a `now` with a
        // non-zero offset or an untrusted clock.
        if (raw.Length is < 2 or > 65_536 || now.Offset != TimeSpan.Zero || !clockTrusted)
            throw new InvalidDataException("MFA provisioning bounds or clock rejected.");
        // The byte span is copied to an array because the parse needs it; trailing commas,
        // comments and nesting deeper than 16 levels all fail here.
        using var document = JsonDocument.Parse(raw.ToArray(), new JsonDocumentOptions
            { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 });
        // Must run before deserialization: a key appearing twice anywhere in the tree is rejected
        // outright instead of letting the deserializer pick one of the values.
        RejectDuplicateProperties(document.RootElement);
        var parsed = JsonSerializer.Deserialize<MfaProvisioningDocument>(
            document.RootElement.GetRawText(), Json)
            ?? throw new InvalidDataException("MFA provisioning document is missing.");
        // The document lifetime must fit inside (now, IssuedAt + 30 days]: IssuedAt at or before
        // now, ExpiresAt after now and at most 30 days after IssuedAt, both in UTC, with 1 to 1024
        // subjects.
        if (parsed.SchemaVersion != 1 || parsed.ProvisioningVersion < 1 ||
            parsed.OrganizationId != expected.TenantId || parsed.ServerId != expected.ServerId ||
            parsed.AgentId != expected.AgentId || parsed.AgentEpoch != expected.AgentEpoch ||
            parsed.IssuedAt.Offset != TimeSpan.Zero || parsed.ExpiresAt.Offset != TimeSpan.Zero ||
            parsed.IssuedAt > now || parsed.ExpiresAt <= now || parsed.ExpiresAt > parsed.IssuedAt.AddDays(30) ||
            parsed.Subjects.Length is < 1 or > 1024)
            throw new InvalidDataException("MFA provisioning binding or lifetime rejected.");
        // Only the two known scenario strings map; any other string aborts the whole document.
        var scenarios = parsed.Policy.Scenarios.Select(item => item switch
        {
            "rdp_logon" => MfaScenario.RdpLogon,
            "rdp_unlock" => MfaScenario.RdpUnlock,
            _ => throw new InvalidDataException("MFA policy scenario rejected.")
        }).ToArray();
        var policy = new MfaOfflinePolicy(parsed.Policy.TenantId, parsed.Policy.ServerId, parsed.Policy.AgentId,
            parsed.Policy.AgentEpoch, parsed.Policy.PolicyVersion, parsed.Policy.IssuedAt, parsed.Policy.ExpiresAt,
            parsed.Policy.OutageMode switch
            {
                "fail_closed" => MfaOutageMode.FailClosed,
                "bounded_fail_open" => MfaOutageMode.BoundedFailOpen,
                _ => throw new InvalidDataException("MFA outage mode rejected.")
            },
            parsed.Policy.SubjectSids, scenarios, parsed.Policy.KeyId, parsed.Policy.Signature);
        // The outer version and time window must match the policy exactly, so a valid policy
        // cannot be reused inside a document with a different lifetime.
        if (parsed.ProvisioningVersion != policy.PolicyVersion || parsed.IssuedAt != policy.IssuedAt ||
            parsed.ExpiresAt != policy.ExpiresAt ||
            !MfaOfflinePolicyCodec.Verify(policy, expected, now, clockTrusted, policyVerificationKey))
            throw new CryptographicException("MFA provisioning policy rejected.");
        var secrets = parsed.Subjects.Select(item => new MfaSecretEnvelope(new MfaSecretMetadata(
            item.Metadata.KeyId, item.Metadata.SubjectSid, item.Metadata.TenantId, item.Metadata.ServerId,
            item.Metadata.AgentId, item.Metadata.AgentEpoch, item.Metadata.SecretVersion, item.Metadata.Purpose,
            item.Metadata.ExpiresAt), item.Nonce, item.Tag, item.WrappedDek, item.Ciphertext)).ToArray();
        // The envelope SIDs, sorted ordinally, must equal the policy list in order, so the policy
        // list must itself be ordinally sorted; for example policy [A, B] passes with envelopes
        // [B, A] but fails with [A, A] or [A, B, C].
        if (!secrets.Select(item => item.Metadata.SubjectSid).Order(StringComparer.Ordinal)
            .SequenceEqual(policy.SubjectSids, StringComparer.Ordinal) ||
            secrets.Select(item => item.Metadata.SubjectSid).Distinct(StringComparer.Ordinal).Count() != secrets.Length)
            throw new InvalidDataException("MFA provisioning subject set rejected.");
        foreach (var secret in secrets)
        {
            // Each envelope's expiry must equal the document's ExpiresAt exactly, not merely fall
            // before it.
            if (secret.Metadata.TenantId != expected.TenantId || secret.Metadata.ServerId != expected.ServerId ||
                secret.Metadata.AgentId != expected.AgentId || secret.Metadata.AgentEpoch != expected.AgentEpoch ||
                secret.Metadata.ExpiresAt != parsed.ExpiresAt)
                throw new InvalidDataException("MFA secret envelope binding rejected.");
            // Decryption failures from the envelope surface as exceptions and abort the whole
            // document.
            var opened = MfaSecretCryptography.Decrypt(secret, wrappingKey);
            // The plaintext is wiped in the finally even when the length check throws, so no
            // decrypted secret outlives this loop iteration.
            try { if (opened.Length != TotpVerifier.SecretBytes) throw new CryptographicException("MFA TOTP secret length rejected."); }
            finally { CryptographicOperations.ZeroMemory(opened); }
        }
        return new VerifiedMfaProvisioning(parsed.ProvisioningVersion, policy, secrets);
    }
    /// <summary>
    /// Walks objects and arrays recursively; each object gets its own ordinal name set, so the same
    /// key in sibling objects is allowed.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate MFA JSON property rejected.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }
}
/// <summary>
/// Signature holds base64url text of the RSA signature and is left empty before signing.
/// </summary>
public sealed record MfaRecoveryTicket(
    Guid TenantId,
    Guid ServerId,
    Guid AgentId,
    long AgentEpoch,
    Guid BootId,
    Guid TicketId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string SubjectSid,
    MfaScenario Scenario,
    string Action,
    string Reason,
    string KeyId,
    string Signature);
public static class MfaRecoveryTicketCodec
{
    /// <summary>
    /// Validate rejects any ticket whose ExpiresAt minus IssuedAt exceeds this: 15 minutes exactly
    /// passes, 15 minutes and one second fails.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(15);
    public const string TemporaryBypassAction = "temporary_bypass";

    /// <summary>
    /// Validation and the key-size check both run before signing, so a malformed ticket is never
    /// signed.
    /// </summary>
    internal static MfaRecoveryTicket Issue(
        MfaStoreBinding binding,
        Guid bootId,
        Guid ticketId,
        string subjectSid,
        MfaScenario scenario,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        string reason,
        string keyId,
        RSA signingKey)
    {
        var unsigned = new MfaRecoveryTicket(
            binding.TenantId, binding.ServerId, binding.AgentId, binding.AgentEpoch, bootId, ticketId,
            issuedAt, expiresAt, subjectSid, scenario, TemporaryBypassAction, reason, keyId, string.Empty);
        Validate(unsigned);
        if (signingKey.KeySize != 3_072) throw new CryptographicException("MFA recovery key must be RSA-3072.");
        var canonical = Canonical(unsigned);
        try
        {
            // Signs the canonical bytes, which leave out Signature, then wipes them in the finally
            // whether or not signing succeeded.
            var signature = signingKey.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return unsigned with { Signature = Base64Url(signature) };
        }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// Returns false instead of throwing for binding, boot, clock or window mismatches and for
    /// ArgumentException, CryptographicException and FormatException; any other exception type
    /// propagates.
    /// </summary>
    public static bool Verify(
        MfaRecoveryTicket ticket,
        MfaStoreBinding expected,
        Guid expectedBootId,
        DateTimeOffset now,
        bool clockTrusted,
        RSA verificationKey)
    {
        byte[]? decoded = null;
        byte[]? canonical = null;
        try
        {
            // Cheap checks run first; the window is half-open, so now equal to IssuedAt passes and
            // now equal to ExpiresAt fails.
            if (!clockTrusted || verificationKey.KeySize != 3_072 || ticket.TenantId != expected.TenantId ||
                ticket.ServerId != expected.ServerId || ticket.AgentId != expected.AgentId ||
                ticket.AgentEpoch != expected.AgentEpoch || ticket.BootId != expectedBootId ||
                now.Offset != TimeSpan.Zero || now < ticket.IssuedAt || now >= ticket.ExpiresAt)
                return false;
            // Throws ArgumentException for a malformed ticket, which the catch below turns into
            // false.
            Validate(ticket);
            decoded = DecodeSignature(ticket.Signature);
            // Rebuilds the same bytes Issue signed; Canonical never writes Signature, so only the
            // other fields are covered.
            canonical = Canonical(ticket with { Signature = string.Empty });
            return verificationKey.VerifyData(canonical, decoded, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException or FormatException)
        {
            return false;
        }
        finally
        {
            // Both buffers are null if a check failed before they were made, hence the guards.
            if (decoded is not null) CryptographicOperations.ZeroMemory(decoded);
            if (canonical is not null) CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Hex SHA-256 of the canonical form, which omits Signature, so a ticket and its unsigned copy
    /// give the same digest.
    /// </summary>
    internal static string Digest(MfaRecoveryTicket ticket)
    {
        var canonical = Canonical(ticket);
        try { return Convert.ToHexString(SHA256.HashData(canonical)); }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// SubjectSid must start with "S-1-" and be 7 to 184 characters; Reason must be 1 to 512
    /// characters with no control characters; KeyId must be 1 to 128 ASCII non-control characters.
    /// </summary>
    private static void Validate(MfaRecoveryTicket value)
    {
        var invalid = value.TenantId == Guid.Empty || value.ServerId == Guid.Empty ||
            value.AgentId == Guid.Empty || value.AgentEpoch < 1 || value.BootId == Guid.Empty ||
            value.TicketId == Guid.Empty || value.IssuedAt.Offset != TimeSpan.Zero ||
            value.ExpiresAt.Offset != TimeSpan.Zero || value.ExpiresAt <= value.IssuedAt ||
            value.ExpiresAt - value.IssuedAt > MaximumLifetime || value.Action != TemporaryBypassAction ||
            value.SubjectSid.Length is < 7 or > 184 || !value.SubjectSid.StartsWith("S-1-", StringComparison.Ordinal) ||
            value.Reason.Length is < 1 or > 512 || value.Reason.Any(char.IsControl) || value.KeyId.Length is < 1 or > 128 ||
            value.KeyId.Any(c => char.IsControl(c) || !char.IsAscii(c));
        if (invalid) throw new ArgumentException("Invalid MFA recovery ticket.");
    }

    /// <summary>
    /// Keys are written in a fixed alphabetical order so Issue and Verify hash identical bytes for
    /// identical field values.
    /// </summary>
    private static byte[] Canonical(MfaRecoveryTicket value)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions()))
        {
            writer.WriteStartObject();
            writer.WriteString("action", value.Action);
            writer.WriteString("agent_id", value.AgentId);
            writer.WriteNumber("agent_epoch", value.AgentEpoch);
            writer.WriteString("boot_id", value.BootId);
            // Round-trip "O" format keeps full precision, so any change to a timestamp, even a
            // sub-second one, changes the signed bytes.
            writer.WriteString("expires_at", value.ExpiresAt.ToString("O"));
            writer.WriteString("issued_at", value.IssuedAt.ToString("O"));
            writer.WriteString("key_id", value.KeyId);
            writer.WriteString("reason", value.Reason);
            // RdpLogon is written as "rdp_logon" and any other scenario value as "rdp_unlock".
            writer.WriteString("scenario", value.Scenario == MfaScenario.RdpLogon ? "rdp_logon" : "rdp_unlock");
            writer.WriteString("server_id", value.ServerId);
            writer.WriteString("subject_sid", value.SubjectSid);
            writer.WriteString("tenant_id", value.TenantId);
            writer.WriteString("ticket_id", value.TicketId);
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Standard base64 with padding removed and '+' and '/' swapped for '-' and '_', giving
    /// URL-safe text.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] DecodeSignature(string value)
    {
        // A 384-byte RSA-3072 signature encodes to exactly 128 four-character groups, that is 512
        // characters with no padding, so any other length or character is rejected up front.
        if (value.Length != 512 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
            throw new FormatException("Invalid MFA recovery signature encoding.");
        // Reverses the URL-safe alphabet; with 512 characters no padding needs to be restored
        // before decoding.
        var decoded = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/'));
        // Guards the decoded length directly so only a full 384-byte signature reaches the verify
        // call.
        if (decoded.Length != 384) throw new FormatException("Invalid MFA recovery signature length.");
        return decoded;
    }
}
