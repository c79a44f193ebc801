/*
 * Verify turns raw signed command bytes into an AgentV3VerifiedCommand, or throws
 * InvalidDataException if any check fails. It first requires an acknowledged trust bundle holding
 * one to four command keys. It then parses the bytes, demands exactly the expected root fields and
 * checks a PS256 signature against the named trusted key. Next it binds the command to this
 * organization, server, agent epoch and policy version and checks its validity window. Finally it
 * branches by type (agent update, Windows maintenance, read-only inventory or gap recovery), and
 * each branch requires its own exact payload and authorization shape.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Core;

/// <summary>Result reported after a command has executed locally.</summary>
public sealed record AgentV3CommandResult(
    Guid CommandId,
    long ResultSeq,
    string Status,
    Dictionary<string, object> Evidence,
    DateTimeOffset OccurredAt,
    string? ErrorCode = null);

/// <summary>Batch of command results reported to the server.</summary>
public sealed record AgentV3CommandResultsRequest(
    Guid MessageId,
    long Sequence,
    long AgentEpoch,
    Guid InstallationId,
    AgentV3CommandResult[] Results);

/// <summary>Parses, scopes and verifies signed server commands.</summary>
public static class AgentV3CommandVerifier
{
    /// <summary>
    /// RequireExact rejects a root that lacks any of these names or carries any extra one, so a new
    /// top-level wire field has to be added here before commands containing it are accepted.
    /// </summary>
    private static readonly string[] RootFields =
    [
        "schema_version", "command_id", "organization_id", "server_id", "agent_epoch", "type",
        "payload", "issued_at", "not_before", "expires_at", "policy_version", "authorization",
        "key_id", "signature_alg", "signature"
    ];

    /// <summary>Verifies the command and returns its canonical authorization envelope.</summary>
    public static AgentV3VerifiedCommand Verify(
        ReadOnlySpan<byte> raw,
        AgentV3Credentials state,
        DateTimeOffset now)
    {
        // Trust is active only when the bundle version is at least 1, the acknowledged version
        // equals it, and the key array is non-null with one to four entries.
        if (state.TrustedBundleVersion < 1 ||
            state.TrustAcknowledgedVersion != state.TrustedBundleVersion ||
            state.TrustedCommandKeys is not { Length: > 0 and <= 4 })
        {
            throw new InvalidDataException("Command trust is not active.");
        }

        // The JsonElement values read below are valid only while this document is alive, so what
        // Verify returns is built from strings, Guids, timestamps and deserialized records, not
        // elements.
        using var document = StrictJson.ParseCommand(raw);
        var root = document.RootElement;
        RequireExact(root, RootFields);
        if (root.GetProperty("schema_version").GetInt32() != 1)
            throw new InvalidDataException("Command schema rejected.");
        // SingleOrDefault returns null when no key matches, but throws InvalidOperationException
        // if two trusted keys share this id.
        var keyId = Text(root, "key_id", 1, 64);
        var key = state.TrustedCommandKeys.SingleOrDefault(item => item.KeyId == keyId)
            ?? throw new InvalidDataException("Command key is not trusted.");
        if (root.GetProperty("signature_alg").GetString() != "PS256")
            throw new InvalidDataException("Command signature algorithm rejected.");
        // The key must decode from base64 SubjectPublicKeyInfo and be exactly 3072 bits. A bad
        // base64 string, a bad key and a failed signature over the full raw bytes all surface as
        // the same rejection.
        using (var rsa = RSA.Create())
        {
            try
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpki), out var consumed);
                if (consumed < 1 || rsa.KeySize != 3072 || !CommandSignature.Verify(raw, rsa))
                    throw new CryptographicException();
            }
            catch (Exception error) when (error is FormatException or CryptographicException)
            {
                throw new InvalidDataException("Command signature rejected.", error);
            }
        }

        // Values of the wrong JSON kind or format here surface as the JsonElement accessors' own
        // exceptions rather than InvalidDataException.
        var commandId = root.GetProperty("command_id").GetGuid();
        if (commandId == Guid.Empty ||
            root.GetProperty("organization_id").GetGuid() != state.OrganizationId ||
            root.GetProperty("server_id").GetGuid() != state.ServerId ||
            root.GetProperty("agent_epoch").GetInt64() != state.AgentEpoch ||
            root.GetProperty("policy_version").GetInt64() != state.PolicyVersion)
        {
            throw new InvalidDataException("Command scope or policy binding rejected.");
        }
        var type = Text(root, "type", 1, 64);
        // These ten types are the only ones accepted; a type added here also needs a branch below,
        // because any type the branches don't match falls through to the gap recovery checks.
        if (type is not "agent.status" and not "collector.gap_recover" and not "agent.update.install" and not "windows.health.refresh" and not "windows.local_users.refresh" and not "windows.update.check" and not "windows.update.install" and not "windows.reboot" and not "windows.reboot.review" and not "windows.defender.quick_scan")
            throw new InvalidDataException("Unsupported command type.");
        var payload = root.GetProperty("payload");
        var authorization = root.GetProperty("authorization");
        var issuedAt = root.GetProperty("issued_at").GetDateTimeOffset();
        var notBefore = root.GetProperty("not_before").GetDateTimeOffset();
        var expiresAt = root.GetProperty("expires_at").GetDateTimeOffset();
        // These flags choose the branch below; windowsUpdate also exempts a command from the
        // general lifetime cap.
        var agentUpdate = type == "agent.update.install";
        var windowsUpdate = type is "windows.update.install" or "windows.reboot" or "windows.reboot.review" or "windows.defender.quick_scan";
        var windowsInventory = type is "windows.health.refresh" or "windows.local_users.refresh" or "windows.update.check";
        // For example, with issuedAt 12:00 the command may have been issued up to 5 minutes after
        // now, notBefore may be no earlier than 11:55 and no later than now, and expiresAt must be
        // after both now and notBefore. Unless windowsUpdate is set, expiresAt may be no later
        // than 13:05.
        if (issuedAt > now.AddMinutes(5) || notBefore < issuedAt.AddMinutes(-5) ||
            notBefore > now || expiresAt <= now || expiresAt <= notBefore ||
            (!windowsUpdate && expiresAt > issuedAt.AddHours(1).AddMinutes(5)))
        {
            throw new InvalidDataException("Command validity window rejected.");
        }
        // Agent updates additionally require all three timestamps in UTC and cap the lifetime at
        // exactly one hour, tighter than the general 65 minutes.
        if (agentUpdate)
        {
            RequireExact(authorization, "capability", "actor_id");
            RequireExact(payload, "installation_id", "package");
            if (Text(authorization, "capability", 1, 64) != type ||
                payload.GetProperty("installation_id").GetGuid() != state.InstallationId ||
                issuedAt.Offset != TimeSpan.Zero || notBefore.Offset != TimeSpan.Zero ||
                expiresAt.Offset != TimeSpan.Zero || expiresAt - issuedAt > TimeSpan.FromHours(1))
            {
                throw new InvalidDataException("Agent update authorization rejected.");
            }
            // actor_id is checked for length and control characters only; its value is not kept.
            Text(authorization, "actor_id", 1, 128);
            // A JSON null package deserializes to null and is reported as missing; EnsureValid
            // then applies the package's own checks.
            var package = JsonSerializer.Deserialize<AgentV3UpdatePackage>(
                    payload.GetProperty("package"), AgentV3Wire.Json)
                ?? throw new InvalidDataException("Agent update package is missing.");
            package.EnsureValid();
            return new AgentV3VerifiedCommand(commandId, type, issuedAt, expiresAt,
                null, null, false, null, package);
        }
        // These types skip the general lifetime cap; instead their window is anchored to
        // start_deadline.
        if (windowsUpdate)
        {
            var restart = type is "windows.reboot" or "windows.reboot.review";
            // Each type gets its own exact payload field set: the review restart adds
            // approved_session_digest, and both restart types add require_pending_update.
            if (type == "windows.reboot.review")
                RequireExact(payload, "installation_id", "start_deadline", "require_pending_update", "approved_session_digest");
            else if (restart)
                RequireExact(payload, "installation_id", "start_deadline", "require_pending_update");
            else
                RequireExact(payload, "installation_id", "start_deadline");
            RequireExact(authorization, "capability", "actor_id");
            if (Text(authorization, "capability", 1, 64) != type ||
                payload.GetProperty("installation_id").GetGuid() != state.InstallationId)
                throw new InvalidDataException("Windows Update authorization rejected.");
            Text(authorization, "actor_id", 1, 128);
            var maintenanceDeadline = payload.GetProperty("start_deadline").GetDateTimeOffset();
            // All times must be UTC. For example, with notBefore 02:00 the deadline must fall
            // after 02:00 and by 02:45; with a deadline of 02:30, expiresAt must fall after 02:30
            // and by 03:05. notBefore may be scheduled up to 30 days after issue.
            if (issuedAt.Offset != TimeSpan.Zero || notBefore.Offset != TimeSpan.Zero ||
                expiresAt.Offset != TimeSpan.Zero || maintenanceDeadline.Offset != TimeSpan.Zero ||
                notBefore > issuedAt.AddDays(30) ||
                maintenanceDeadline <= notBefore || maintenanceDeadline > notBefore.AddMinutes(45) ||
                expiresAt <= maintenanceDeadline || expiresAt > maintenanceDeadline.AddMinutes(35))
                throw new InvalidDataException("Windows Update maintenance window rejected.");
            // Only restart types read require_pending_update; for install and scan it stays false.
            var requirePendingUpdate = restart
                && payload.GetProperty("require_pending_update").GetBoolean();
            string? approvedSessionDigest = null;
            // A JSON null digest means no session approval. A present digest must be 64 lower-case
            // hex characters and cannot be combined with requirePendingUpdate set to true.
            if (type == "windows.reboot.review"
                && payload.GetProperty("approved_session_digest").ValueKind != JsonValueKind.Null)
            {
                approvedSessionDigest = Text(payload, "approved_session_digest", 64, 64);
                if (requirePendingUpdate || !IsSessionDigest(approvedSessionDigest))
                    throw new InvalidDataException("Windows restart session approval rejected.");
            }
            return new AgentV3VerifiedCommand(commandId, type, issuedAt, expiresAt,
                null, maintenanceDeadline, requirePendingUpdate, approvedSessionDigest, null);
        }
        // Read-only types must send an empty JSON object as payload, and their capability must
        // equal the type.
        if (type is "agent.status" or "windows.health.refresh" or "windows.local_users.refresh" or "windows.update.check")
        {
            if (payload.ValueKind != JsonValueKind.Object ||
                payload.EnumerateObject().Any())
                throw new InvalidDataException("Read-only command payload rejected.");
            RequireExact(authorization, "capability", "actor_id");
            if (Text(authorization, "capability", 1, 64) != type)
                throw new InvalidDataException("Command capability rejected.");
            if (windowsInventory)
            {
                // windows.update.check may live 15 minutes and the two refresh types 5 minutes,
                // while agent.status is limited only by the general 65-minute cap.
                var maxLifetime = type == "windows.update.check" ? 15 : 5;
                if (expiresAt - issuedAt > TimeSpan.FromMinutes(maxLifetime))
                    throw new InvalidDataException("Windows inventory command lifetime rejected.");
            }
            Text(authorization, "actor_id", 1, 128);
            return new AgentV3VerifiedCommand(
                commandId, type, issuedAt, expiresAt, null, null, false, null, null);
        }
        // Only collector.gap_recover reaches this point, since every other allowed type returned
        // from an earlier branch.
        RequireExact(payload, "installation_id", "boot_id", "previous", "replacement",
            "previous_database_sha256", "previous_checkpoint_sha256");
        RequireExact(authorization, "capability", "actor_id", "mfa_verified_at", "confirmation_nonce",
            "ticket", "reason");
        if (Text(authorization, "capability", 1, 64) != "collector.gap_recover")
            throw new InvalidDataException("Gap recovery capability rejected.");
        // The MFA time must be UTC and fall between 5 minutes before and 10 seconds after issue;
        // with issuedAt 12:00:00, that is 11:55:00 through 12:00:10.
        var mfaVerifiedAt = authorization.GetProperty("mfa_verified_at").GetDateTimeOffset();
        if (mfaVerifiedAt.Offset != TimeSpan.Zero ||
            mfaVerifiedAt > issuedAt.AddSeconds(10) ||
            issuedAt - mfaVerifiedAt > TimeSpan.FromMinutes(5))
        {
            throw new InvalidDataException("Gap recovery MFA proof is stale or invalid.");
        }
        if (expiresAt - issuedAt > TimeSpan.FromMinutes(10))
            throw new InvalidDataException("Gap recovery command lifetime exceeds ten minutes.");
        var installationId = payload.GetProperty("installation_id").GetGuid();
        if (installationId != state.InstallationId)
            throw new InvalidDataException("Gap recovery installation binding rejected.");
        // Field lengths are enforced here: reason 8 to 512 characters, nonce 32 to 128, and both
        // payload digests exactly 64, though not checked for hex.
        var authorizationModel = new CollectorGapRecoveryAuthorization(
            commandId, new ServerScope(state.OrganizationId, state.ServerId),
            installationId, state.AgentEpoch,
            Checkpoint(payload.GetProperty("previous")), Checkpoint(payload.GetProperty("replacement")),
            payload.GetProperty("boot_id").GetGuid(), issuedAt, notBefore, expiresAt,
            Text(authorization, "actor_id", 1, 128),
            Text(authorization, "ticket", 1, 128),
            Text(authorization, "reason", 8, 512),
            Text(authorization, "confirmation_nonce", 32, 128),
            Text(payload, "previous_database_sha256", 64, 64),
            Text(payload, "previous_checkpoint_sha256", 64, 64));
        // Verify returns the gap recovery command only if this binding call completes without
        // throwing.
        CollectorGapRecovery.BindAuthorization(
            authorizationModel, authorizationModel.Scope,
            state.InstallationId, state.AgentEpoch, now);
        return new AgentV3VerifiedCommand(commandId, type, issuedAt, expiresAt,
            authorizationModel, null, false, null, null);
    }

    /// <summary>Checks whether a string is lower-case SHA-256 grammar.</summary>
    public static bool IsSessionDigest(string value) => value is { Length: 64 }
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The property must be a JSON string, so JSON null fails. Length is counted in UTF-16 code
    /// units, and any control character, including tab or newline, rejects the whole field.
    /// </summary>
    private static string Text(JsonElement value, string name, int minimum, int maximum)
    {
        var property = value.GetProperty(name);
        if (property.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Command text field rejected.");
        var result = property.GetString() ?? "";
        if (result.Length < minimum || result.Length > maximum || result.Any(char.IsControl))
            throw new InvalidDataException("Command text field rejected.");
        return result;
    }

    /// <summary>
    /// The property must be a JSON number; TryGetInt64 fails for fractions or values beyond Int64.
    /// anchor_sha256 may be empty because its minimum length is 0.
    /// </summary>
    private static CollectorCheckpoint Checkpoint(JsonElement value)
    {
        RequireExact(value, "generation", "record_id", "anchor_sha256");
        if (!value.GetProperty("record_id").TryGetInt64(out var id))
            throw new InvalidDataException("Gap recovery record ID rejected.");
        return new CollectorCheckpoint(value.GetProperty("generation").GetGuid(),
            id, Text(value, "anchor_sha256", 0, 64));
    }

    /// <summary>
    /// Names are compared as ordinally sorted sequences, so order does not matter, but a missing,
    /// extra or repeated property name, or a value that is not an object, fails the check.
    /// </summary>
    private static void RequireExact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(item => item.Name)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidDataException("Command object shape rejected.");
        }
    }
}
