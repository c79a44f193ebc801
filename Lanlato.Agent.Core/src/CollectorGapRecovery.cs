/*
 * Checks a server-issued collector gap recovery authorization against this agent's identity and a
 * bounded time window, then turns it into a lowercase SHA-256 digest of its canonicalized JSON
 * fields. Local preconditions are then gated, and the authorization's checkpoints and hashes are
 * copied into a plan. The expected call order is PrepareArchive before the evidence archive
 * exists, then ConfirmArchive once a receipt returns. ConfirmArchive reruns every check with a
 * fresh observation and requires the archive plan and receipt digests to match the recomputed
 * values. The authorization must still be inside its window, at most ten minutes from issue to
 * expiry, on each call.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Core;

/// <summary>
/// Binds a server-issued gap recovery to persisted local collector state.
/// The recovery session (one per agent boot) clears the gap while retaining append-only evidence.
/// </summary>
public sealed record CollectorGapRecoveryPlan(
    Guid RecoveryId,
    CollectorCheckpoint Previous,
    CollectorCheckpoint Replacement,
    Guid BootId,
    string AuthorizationSha256,
    string PreviousDatabaseSha256,
    string PreviousCheckpointSha256);

/// <summary>
/// Durably links explicit operator intent to a bounded phase, without granting collector access.
/// The plan is recomputed from current on-device preconditions; this binding only detects changes in that authorization.
/// </summary>
public sealed record CollectorGapRecoveryAuthorizationBinding(
    Guid RecoveryId,
    string AuthorizationSha256,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// An externally archived checkpoint/database snapshot required before a checkpoint gap may be cleared.
/// This prevents an on-device forge from self-authorizing SQLite deletion.
/// </summary>
public sealed record CollectorGapRecoveryArchivePlan(
    Guid RecoveryId,
    CollectorCheckpoint Previous,
    CollectorCheckpoint Replacement,
    Guid BootId,
    string AuthorizationSha256,
    string PreviousDatabaseSha256,
    string PreviousCheckpointSha256);

/// <summary>
/// Builds the authorized plan only after every precondition agrees with the local durable state.
/// No SQLite handle or file path is exposed to an untrusted caller.
/// </summary>
public static class CollectorGapRecovery
{
    /// <summary>
    /// Measured from IssuedAtUtc to ExpiresAtUtc, not from now: issued 12:00 and expiring 12:10
    /// passes, while expiring 12:10:01 is rejected even if now is 12:05.
    /// </summary>
    private static readonly TimeSpan MaximumAuthorizationLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Limits how old the preconditions snapshot may be: observed at 12:00 is accepted up to
    /// exactly 12:02, and rejected at 12:02:01.
    /// </summary>
    private static readonly TimeSpan MaximumObservationAge = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Runs only the authorization checks, with no device preconditions, and returns the recovery
    /// id, digest and expiry so a later authorization carrying the same id but a different digest
    /// can be noticed.
    /// </summary>
    public static CollectorGapRecoveryAuthorizationBinding BindAuthorization(
        CollectorGapRecoveryAuthorization authorization,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc)
    {
        // Identity and lifetime checks must succeed before using a signed nonce as a replay key.
        var hash = ValidateAuthorization(authorization, expectedScope, expectedInstallationId, expectedAgentEpoch, nowUtc);
        return new CollectorGapRecoveryAuthorizationBinding(
            authorization.RecoveryId,
            hash,
            authorization.ExpiresAtUtc);
    }

    /// <summary>
    /// Applies every gate except EvidenceArchiveDurable, because the archive this plan describes
    /// has not been written yet; the fields are copied unchanged into the archive plan type.
    /// </summary>
    public static CollectorGapRecoveryArchivePlan PrepareArchive(
        CollectorGapRecoveryAuthorization authorization,
        CollectorGapRecoveryPreconditions preconditions,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc)
    {
        var validated = ValidateAndCreate(
            authorization,
            preconditions,
            expectedScope,
            expectedInstallationId,
            expectedAgentEpoch,
            nowUtc,
            requireDurableArchive: false);
        return new CollectorGapRecoveryArchivePlan(
            validated.RecoveryId,
            validated.Previous,
            validated.Replacement,
            validated.BootId,
            validated.AuthorizationSha256,
            validated.PreviousDatabaseSha256,
            validated.PreviousCheckpointSha256);
    }

    /// <summary>
    /// Same gates as PrepareArchive, but the evidence archive must already be reported durable.
    /// </summary>
    public static CollectorGapRecoveryPlan Authorize(
        CollectorGapRecoveryAuthorization authorization,
        CollectorGapRecoveryPreconditions preconditions,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc)
        => ValidateAndCreate(
            authorization,
            preconditions,
            expectedScope,
            expectedInstallationId,
            expectedAgentEpoch,
            nowUtc,
            requireDurableArchive: true);

    public static CollectorGapRecoveryPlan ConfirmArchive(
        CollectorGapRecoveryAuthorization authorization,
        CollectorGapRecoveryPreconditions preconditions,
        CollectorGapRecoveryArchivePlan archivePlan,
        string receiptAuthorizationSha256,
        string receiptDatabaseSha256,
        string receiptCheckpointSha256,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc)
    {
        // Rejects a null archive plan before any authorization or device check runs.
        ArgumentNullException.ThrowIfNull(archivePlan);

        // Re-evaluate current device state and evidence, then compare the immutable fields that
        // define what was archived. The receipt contains the final authorization/checkpoint/DB digests.
        var authorized = Authorize(
            authorization,
            preconditions,
            expectedScope,
            expectedInstallationId,
            expectedAgentEpoch,
            nowUtc);
        // Previous and Replacement use their type's own equality operator, and every digest is
        // compared ordinally, so a receipt giving the same hash in uppercase hex fails.
        if (archivePlan.RecoveryId != authorized.RecoveryId
            || archivePlan.Previous != authorized.Previous
            || archivePlan.Replacement != authorized.Replacement
            || archivePlan.BootId != authorized.BootId
            || !string.Equals(archivePlan.AuthorizationSha256, authorized.AuthorizationSha256, StringComparison.Ordinal)
            || !string.Equals(archivePlan.PreviousDatabaseSha256, authorized.PreviousDatabaseSha256, StringComparison.Ordinal)
            || !string.Equals(archivePlan.PreviousCheckpointSha256, authorized.PreviousCheckpointSha256, StringComparison.Ordinal)
            || !string.Equals(receiptAuthorizationSha256, authorized.AuthorizationSha256, StringComparison.Ordinal)
            || !string.Equals(receiptDatabaseSha256, authorized.PreviousDatabaseSha256, StringComparison.Ordinal)
            || !string.Equals(receiptCheckpointSha256, authorized.PreviousCheckpointSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Gap recovery archive receipt is not bound to the final authorization.");
        }

        return authorized;
    }

    /// <summary>
    /// Gates run in a fixed order: authorization, observation freshness, stopped writers, pending
    /// work, then integrity and archive; the first failure throws and no plan is built.
    /// </summary>
    private static CollectorGapRecoveryPlan ValidateAndCreate(
        CollectorGapRecoveryAuthorization authorization,
        CollectorGapRecoveryPreconditions preconditions,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc,
        bool requireDurableArchive)
    {
        ArgumentNullException.ThrowIfNull(preconditions);
        var hash = ValidateAuthorization(
            authorization,
            expectedScope,
            expectedInstallationId,
            expectedAgentEpoch,
            nowUtc);
        // A non-UTC observation throws before the freshness test, so an offset timestamp is never
        // compared against nowUtc.
        RequireUtc(preconditions.ObservedAtUtc, nameof(preconditions.ObservedAtUtc));
        // An observation stamped later than nowUtc is refused just like a stale one, as is any
        // snapshot taken while the clock was not trusted.
        if (!preconditions.ClockTrusted
            || preconditions.ObservedAtUtc > nowUtc
            || nowUtc - preconditions.ObservedAtUtc > MaximumObservationAge)
        {
            throw new InvalidDataException("Gap recovery observation is stale or the clock is untrusted.");
        }
        if (!preconditions.CollectorStopped || !preconditions.StoreWriterStopped)
        {
            throw new InvalidOperationException("Collector and Store writer must be stopped before recovery.");
        }
        // Any single nonzero counter, a pending collector transaction or even one byte of Store
        // WAL blocks recovery.
        if (preconditions.PendingCollectorTransaction
            || preconditions.ActiveProtectionCount != 0
            || preconditions.UnresolvedEffectCount != 0
            || preconditions.PendingOutboxCount != 0
            || preconditions.PendingTransportSpoolCount != 0
            || preconditions.StoreWalBytes != 0)
        {
            throw new InvalidOperationException("Gap recovery cannot discard unresolved durable work.");
        }
        // StoreIntegrity must be exactly "ok" by ordinal, case-sensitive comparison, so "OK"
        // fails.
        if (!string.Equals(preconditions.StoreIntegrity, "ok", StringComparison.Ordinal)
            || (requireDurableArchive && !preconditions.EvidenceArchiveDurable)
            || !preconditions.ManagementPathVerified)
        {
            throw new InvalidOperationException("Gap recovery evidence, integrity or management-path gate failed.");
        }

        // Every plan field except the digest comes from the authorization; preconditions only
        // decide whether a plan is produced at all.
        return new CollectorGapRecoveryPlan(
            authorization.RecoveryId,
            authorization.Previous,
            authorization.Replacement,
            authorization.BootId,
            hash,
            authorization.PreviousDatabaseSha256,
            authorization.PreviousCheckpointSha256);
    }

    /// <summary>
    /// Malformed identity throws InvalidDataException, while a well-formed identity belonging to
    /// another scope, installation or epoch throws UnauthorizedAccessException, so callers can tell
    /// the two apart.
    /// </summary>
    private static string ValidateAuthorization(
        CollectorGapRecoveryAuthorization authorization,
        ServerScope expectedScope,
        Guid expectedInstallationId,
        long expectedAgentEpoch,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        RequireUtc(nowUtc, nameof(nowUtc));
        if (authorization.RecoveryId == Guid.Empty
            || authorization.InstallationId == Guid.Empty
            || authorization.BootId == Guid.Empty
            || authorization.AgentEpoch <= 0)
        {
            throw new InvalidDataException("Gap recovery identity is invalid.");
        }
        if (authorization.Scope != expectedScope
            || authorization.InstallationId != expectedInstallationId
            || authorization.AgentEpoch != expectedAgentEpoch)
        {
            throw new UnauthorizedAccessException("Gap recovery scope is not bound to this agent.");
        }
        ValidateCheckpoint(authorization.Previous);
        ValidateCheckpoint(authorization.Replacement);
        // Both checkpoints have already passed ValidateCheckpoint; equal generations are refused
        // even when the record ids differ.
        if (authorization.Previous.Generation == authorization.Replacement.Generation)
        {
            throw new InvalidDataException("Gap recovery must create a new source generation.");
        }
        RequireUtc(authorization.IssuedAtUtc, nameof(authorization.IssuedAtUtc));
        RequireUtc(authorization.NotBeforeUtc, nameof(authorization.NotBeforeUtc));
        RequireUtc(authorization.ExpiresAtUtc, nameof(authorization.ExpiresAtUtc));
        // Rejected when lifetime is zero or negative, longer than ten minutes, or NotBeforeUtc
        // falls outside issue to expiry; now must lie within NotBeforeUtc to ExpiresAtUtc
        // inclusive, so now equal to expiry still passes.
        var lifetime = authorization.ExpiresAtUtc - authorization.IssuedAtUtc;
        if (lifetime <= TimeSpan.Zero
            || lifetime > MaximumAuthorizationLifetime
            || authorization.NotBeforeUtc < authorization.IssuedAtUtc
            || authorization.NotBeforeUtc > authorization.ExpiresAtUtc
            || nowUtc < authorization.NotBeforeUtc
            || nowUtc > authorization.ExpiresAtUtc)
        {
            throw new InvalidDataException("Gap recovery authorization is outside its bounded validity window.");
        }
        // Lengths are counted in UTF-16 chars; reason must be at least 8 chars, while the other
        // two fields need only one.
        ValidateText(authorization.ActorId, 1, 128, "actor");
        ValidateText(authorization.Ticket, 1, 128, "ticket");
        ValidateText(authorization.Reason, 8, 512, "reason");
        // Nonce must be 32 to 128 chars of ASCII letters, digits, '-' or '_'; any other char,
        // including non-ASCII letters, is rejected.
        if (authorization.ConfirmationNonce.Length is < 32 or > 128
            || authorization.ConfirmationNonce.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new InvalidDataException("Gap recovery confirmation nonce is invalid.");
        }
        ValidateHash(authorization.PreviousDatabaseSha256, "database");
        ValidateHash(authorization.PreviousCheckpointSha256, "checkpoint");

        // The anonymous object fixes which fields are signed and their order; changing any listed
        // field changes the digest, and every stored binding or plan digest must then match the
        // new value.
        var canonical = CommandSignature.Canonicalize(JsonSerializer.SerializeToUtf8Bytes(new
        {
            authorization.RecoveryId,
            authorization.Scope,
            authorization.InstallationId,
            authorization.AgentEpoch,
            authorization.Previous,
            authorization.Replacement,
            authorization.BootId,
            authorization.IssuedAtUtc,
            authorization.NotBeforeUtc,
            authorization.ExpiresAtUtc,
            authorization.ActorId,
            authorization.Ticket,
            authorization.Reason,
            authorization.ConfirmationNonce,
            authorization.PreviousDatabaseSha256,
            authorization.PreviousCheckpointSha256,
        }));
        // Lowercase hex output matches the format IsHash demands for every other digest in this
        // class.
        return Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
    }

    private static void ValidateCheckpoint(CollectorCheckpoint checkpoint)
    {
        // A checkpoint at record 0 must have an empty anchor, and any positive record must have a
        // valid anchor hash; negative records and an empty generation fail.
        if (checkpoint.Generation == Guid.Empty
            || checkpoint.RecordId < 0
            || (checkpoint.RecordId == 0 ? checkpoint.AnchorSha256 != "" : !IsHash(checkpoint.AnchorSha256)))
        {
            throw new InvalidDataException("Gap recovery checkpoint is invalid.");
        }
    }

    private static void ValidateHash(string value, string label)
    {
        if (!IsHash(value)) throw new InvalidDataException($"Gap recovery {label} hash is invalid.");
    }

    /// <summary>
    /// True only for exactly 64 chars of 0-9 and a-f; null gives false through the
    /// null-conditional, and uppercase hex is rejected.
    /// </summary>
    private static bool IsHash(string? value)
        => value?.Length == 64 && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void ValidateText(string? value, int minimum, int maximum, string label)
    {
        // Whitespace-only values fail, and so does any control character, including a newline or
        // tab.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length < minimum
            || value.Length > maximum
            || value.Any(char.IsControl))
        {
            throw new InvalidDataException($"Gap recovery {label} is invalid.");
        }
    }

    private static void RequireUtc(DateTimeOffset value, string label)
    {
        // Only a zero offset passes: the same instant written with a +02:00 offset is rejected.
        if (value.Offset != TimeSpan.Zero) throw new InvalidDataException($"{label} must be UTC.");
    }
}
