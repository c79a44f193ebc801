/*
 * Turns incoming MFA JSON requests into MfaWireRequest records and writes outgoing challenge,
 * decision and consumed messages as UTF-8 JSON. ParseRequest picks a parser from the "type"
 * string. Each parser first demands an exact field set, then checks each field, and throws
 * InvalidDataException on any failure. Every outgoing message echoes the attempt id and connection
 * nonce. Decision also checks that the grant matches the decision before it writes anything.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Mfa;

/// <summary>
/// Kind decides which optional members a parser fills: Begin sets subject, boot, session and
/// scenario; Verify sets challenge nonce, method and code; Consume sets only the grant id.
/// </summary>
public sealed record MfaWireRequest(
        MfaWireRequestKind Kind,
        Guid AttemptId,
        string ConnectionNonce,
        string? SubjectSid = null,
        Guid? BootId = null,
        int? WindowsSessionId = null,
        MfaScenario? Scenario = null,
        string? ChallengeNonce = null,
        string? Method = null,
        string? Code = null,
        Guid? GrantId = null);

public static class MfaWireProtocol
{
    /// <summary>
    /// A missing or non-string type throws before any other field is read, and an unrecognised type
    /// value throws too.
    /// </summary>
    public static MfaWireRequest ParseRequest(JsonElement root)
    {
        if (!root.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Missing MFA request type.");
        }

        return typeElement.GetString() switch
        {
            "begin" => ParseBegin(root),
            "verify" => ParseVerify(root),
            "consume" => ParseConsume(root),
            _ => throw new InvalidDataException("Unknown MFA request type.")
        };
    }

    /// <summary>
    /// Field names come from the anonymous type's member names, and expires_at goes through WireUtc
    /// so that the offset is normalised to UTC.
    /// </summary>
    public static byte[] Challenge(Guid attemptId, string connectionNonce, MfaChallenge challenge)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "challenge",
            attempt_id = attemptId,
            connection_nonce = connectionNonce,
            challenge_nonce = challenge.ChallengeNonce,
            expires_at = WireUtc(challenge.ExpiresAt),
            policy_version = challenge.PolicyVersion
        });

    public static byte[] Decision(
        Guid attemptId,
        string connectionNonce,
        MfaDecisionKind decision,
        long policyVersion,
        MfaGrant? grant = null)
    {
        // A grant must be present exactly when the decision is Allow, so Allow with no grant and
        // Deny with a grant both throw. A present grant must carry this attempt id and connection
        // nonce.
        if (attemptId == Guid.Empty || policyVersion < 1
            || (decision == MfaDecisionKind.Allow) != (grant is not null)
            || grant is not null && (grant.AttemptId != attemptId
                || grant.ConnectionNonce != connectionNonce))
        {
            throw new ArgumentException("Invalid MFA decision binding.");
        }
        // The binding check runs first, so a mismatch raises ArgumentException even when the nonce
        // is also malformed; a malformed nonce alone raises InvalidDataException.
        ValidateNonce(connectionNonce);
        // WhenWritingNull leaves grant_id and expires_at out of non-Allow decisions instead of
        // writing JSON nulls.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "decision",
            attempt_id = attemptId,
            connection_nonce = connectionNonce,
            decision = DecisionName(decision),
            grant_id = grant?.GrantId,
            expires_at = grant is null ? null : WireUtc(grant.ExpiresAt),
            policy_version = policyVersion
        }, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
    }

    public static byte[] Consumed(Guid attemptId, string connectionNonce, Guid grantId, bool consumed)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "consumed",
            attempt_id = attemptId,
            connection_nonce = connectionNonce,
            grant_id = grantId,
            consumed
        });

    /// <summary>
    /// Converts to UTC before formatting, so 10:00:00 at +02:00 is written as 08:00:00.0000000Z.
    /// The invariant culture keeps the digits and separators fixed.
    /// </summary>
    private static string WireUtc(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                System.Globalization.CultureInfo.InvariantCulture);

    private static MfaWireRequest ParseBegin(JsonElement root)
    {
        // The field set is checked before any value, so an extra or absent field fails even when
        // every other value is valid.
        Exact(root, "type", "attempt_id", "connection_nonce", "subject_sid", "boot_id",
                "windows_session_id", "scenario");
        var scenario = RequiredString(root, "scenario") switch
        {
            "rdp_logon" => MfaScenario.RdpLogon,
            "rdp_unlock" => MfaScenario.RdpUnlock,
            _ => throw new InvalidDataException("Unknown MFA scenario.")
        };
        // GetProperty cannot miss here because Exact has confirmed the field. TryGetInt32 rejects
        // strings, fractions and values outside the int range, and a check rejects negatives while
        // zero is allowed.
        var sessionElement = root.GetProperty("windows_session_id");
        if (!sessionElement.TryGetInt32(out var session) || session < 0)
        {
            throw new InvalidDataException("Invalid MFA Windows session.");
        }
        var sid = RequiredString(root, "subject_sid");
        ValidateSid(sid);
        return new(MfaWireRequestKind.Begin, RequiredGuid(root, "attempt_id"),
                RequiredNonce(root, "connection_nonce"), sid, RequiredGuid(root, "boot_id"),
                session, scenario);
    }

    private static MfaWireRequest ParseVerify(JsonElement root)
    {
        Exact(root, "type", "attempt_id", "connection_nonce", "challenge_nonce", "method", "code");
        var method = RequiredString(root, "method");
        if (method is not ("totp" or "recovery_code")) throw new InvalidDataException("Unknown MFA method.");
        var code = RequiredString(root, "code");
        // Bounds are inclusive, so a six-digit code passes and a five-character one fails; any
        // control character fails regardless of length.
        if (code.Length is < 6 or > 64 || code.Any(char.IsControl))
            throw new InvalidDataException("Invalid MFA code bounds.");
        return new(MfaWireRequestKind.Verify, RequiredGuid(root, "attempt_id"),
                RequiredNonce(root, "connection_nonce"), ChallengeNonce: RequiredNonce(root, "challenge_nonce"),
                Method: method, Code: code);
    }

    private static MfaWireRequest ParseConsume(JsonElement root)
    {
        Exact(root, "type", "attempt_id", "connection_nonce", "grant_id");
        return new(MfaWireRequestKind.Consume, RequiredGuid(root, "attempt_id"),
                RequiredNonce(root, "connection_nonce"), GrantId: RequiredGuid(root, "grant_id"));
    }

    /// <summary>
    /// Names are compared ordinally, so "Type" does not match "type". The count check catches both
    /// absent and surplus fields.
    /// </summary>
    private static void Exact(JsonElement root, params string[] fields)
    {
        var expected = new HashSet<string>(fields, StringComparer.Ordinal);
        var actual = root.EnumerateObject().Select(property => property.Name).ToArray();
        if (actual.Length != expected.Count || actual.Any(name => !expected.Contains(name)))
        {
            throw new InvalidDataException("MFA request fields mismatch.");
        }
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        // Format "D" accepts only the 36-character hyphenated form without braces, and the
        // all-zero GUID is rejected.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(value.GetString(), "D", out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("Invalid MFA UUID.");
        }
        return id;
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Invalid MFA string.");
        }
        // The null-forgiving operator holds because the value kind was just confirmed as String.
        return value.GetString()!;
    }

    private static string RequiredNonce(JsonElement root, string name)
    {
        var value = RequiredString(root, name);
        ValidateNonce(value);
        return value;
    }

    private static void ValidateNonce(string value)
    {
        // Exactly 43 characters drawn from ASCII letters, digits, '-' and '_', which is the
        // unpadded base64url length of 32 bytes. Non-ASCII letters fail.
        if (value.Length != 43 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new InvalidDataException("Invalid MFA nonce.");
        }
    }

    private static void ValidateSid(string value)
    {
        // "S-1-5-18" is 8 characters and splits into S, 1, 5 and 18, so it passes. Doubled hyphens
        // leave an empty part, which fails the ulong parse.
        var parts = value.Split('-');
        if (value.Length is < 7 or > 184 || parts.Length < 4 || parts[0] != "S" || parts[1] != "1"
                || parts.Skip(2).Any(part => !ulong.TryParse(part, out _)))
        {
            throw new InvalidDataException("Invalid MFA SID.");
        }
    }

    /// <summary>
    /// These strings are the wire names of the decisions, and an unlisted enum value throws rather
    /// than being written.
    /// </summary>
    private static string DecisionName(MfaDecisionKind value)
        => value switch
        {
            MfaDecisionKind.Allow => "allow",
            MfaDecisionKind.Deny => "deny",
            MfaDecisionKind.RateLimited => "rate_limited",
            MfaDecisionKind.PolicyExpired => "policy_expired",
            MfaDecisionKind.Unavailable => "unavailable",
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
}
