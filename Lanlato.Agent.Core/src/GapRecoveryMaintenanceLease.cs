/*
 * Checks gap-recovery maintenance leases. ValidateHistorical examines only the lease's own fields:
 * schema version 1, a non-empty recovery ID, a lowercase hex hash, the fixed service list and a
 * UTC lifetime of at most ten minutes. Validate runs those checks, then tests the lease against
 * the current time and, when supplied, an expected recovery ID and authorization hash. Covers is a
 * separate membership test.
 */
namespace Lanlato.Agent.Core;

public sealed record GapRecoveryMaintenanceLease(
    int SchemaVersion,
    Guid RecoveryId,
    string AuthorizationSha256,
    string[] Services,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public static class GapRecoveryMaintenanceLeasePolicy
{
    private static readonly string[] ExactServices = ["LanlatoCollector", "LanlatoStore"];
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaximumFutureSkew = TimeSpan.FromSeconds(10);

    public static GapRecoveryMaintenanceLease Validate(GapRecoveryMaintenanceLease lease,
        DateTimeOffset nowUtc, Guid? expectedRecoveryId = null, string? expectedAuthorizationSha256 = null)
    {
        ValidateHistorical(lease);
        RequireUtc(nowUtc, nameof(nowUtc));
        // Example: issued 12:00:00, expires 12:10:00; now 11:59:55 passes because issue is at most
        // ten seconds ahead, while now 12:10:00 fails because expiry is exclusive.
        if (lease.IssuedAtUtc > nowUtc + MaximumFutureSkew || nowUtc >= lease.ExpiresAtUtc)
            throw new InvalidDataException("Gap recovery maintenance lease is outside its bounded validity window.");
        // Null expectations skip these comparisons; the hash compares ordinally, so case must
        // match.
        if (expectedRecoveryId is not null && lease.RecoveryId != expectedRecoveryId.Value)
            throw new UnauthorizedAccessException("Gap recovery maintenance lease recovery ID mismatch.");
        if (expectedAuthorizationSha256 is not null && !string.Equals(lease.AuthorizationSha256,
            expectedAuthorizationSha256, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Gap recovery maintenance lease authorization mismatch.");
        return lease;
    }

    public static GapRecoveryMaintenanceLease ValidateHistorical(GapRecoveryMaintenanceLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (lease.SchemaVersion != 1 || lease.RecoveryId == Guid.Empty)
            throw new InvalidDataException("Gap recovery maintenance lease identity is invalid.");
        if (!IsCanonicalHash(lease.AuthorizationSha256))
            throw new InvalidDataException("Gap recovery maintenance lease hash is invalid.");
        // Both names must appear in exactly this order; a reordered, shortened or extended array
        // is refused.
        if (lease.Services is null || !lease.Services.AsSpan().SequenceEqual(ExactServices, StringComparer.Ordinal))
            throw new UnauthorizedAccessException("Gap recovery maintenance lease has a non-fixed service set.");
        RequireUtc(lease.IssuedAtUtc, nameof(lease.IssuedAtUtc));
        RequireUtc(lease.ExpiresAtUtc, nameof(lease.ExpiresAtUtc));
        var lifetime = lease.ExpiresAtUtc - lease.IssuedAtUtc;
        // Zero or negative lifetimes fail, as does anything over ten minutes; exactly ten minutes
        // passes.
        if (lifetime <= TimeSpan.Zero || lifetime > MaximumLifetime)
            throw new InvalidDataException("Gap recovery maintenance lease lifetime is invalid.");
        return lease;
    }

    /// <summary>
    /// True for any non-null lease and either fixed service name; the lease's times and other
    /// fields are not examined.
    /// </summary>
    public static bool Covers(GapRecoveryMaintenanceLease? lease, string serviceName) =>
        lease is not null && ExactServices.AsSpan().Contains(serviceName, StringComparer.Ordinal);

    /// <summary>
    /// Exactly 64 characters of 0-9 and a-f; uppercase hex is rejected.
    /// </summary>
    private static bool IsCanonicalHash(string? value) =>
        value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void RequireUtc(DateTimeOffset value, string label)
    {
        if (value.Offset != TimeSpan.Zero) throw new InvalidDataException($"{label} must be UTC.");
    }
}
