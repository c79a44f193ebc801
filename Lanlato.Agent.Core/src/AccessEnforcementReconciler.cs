/*
 * Decides the next enforcement step for Access leases by comparing leases stored locally with
 * policies received from the server, then records that step as a two-phase transition. Next
 * returns at most one intent per call, and null when nothing needs doing; local leases that are
 * half prepared or expired are handled before any remote policy. Prepare stores the intent's lease
 * in apply_prepared or remove_prepared phase, and Complete later makes it active or drops it. A
 * privileged effect is therefore prepared first and completed afterwards with the same lease id
 * and effect.
 */
namespace Lanlato.Agent.Core;

public static class AccessEnforcementReconciler
{
        public static AccessEnforcementIntent? Next(
        IReadOnlyCollection<AccessLocalLease> local,
        IReadOnlyCollection<ValidatedAccessPolicy> remote,
        DateTimeOffset now,
        Func<AgentV3AccessPolicy, bool>? localPermission = null)
    {
        // Expiry checks below compare against now directly, so a non-UTC offset is refused rather
        // than compared; each set is capped at 256 entries.
        if (now.Offset != TimeSpan.Zero) throw new ArgumentException("UTC time required.", nameof(now));
        if (local.Count > 256 || remote.Count > 256)
            throw new InvalidDataException("Access reconciliation set exceeds bounds.");
        var localById = new Dictionary<Guid, (AccessLocalLease Lease, ValidatedAccessPolicy Policy)>();
        foreach (var lease in local)
        {
            // Only the three phases written by Prepare and Complete are accepted; any other stored
            // phase fails the whole call instead of being skipped.
            if (lease.Phase is not "active" and not "apply_prepared" and not "remove_prepared")
                throw new InvalidDataException("Access local lease phase rejected.");
            var policy = AccessEnforcementPolicy.ValidateStored(lease.Policy);
            // Leases are keyed by validated lease id, so two stored leases with one id are treated
            // as corrupt state.
            if (!localById.TryAdd(policy.LeaseId, (lease, policy)))
                throw new InvalidDataException("Duplicate local Access lease rejected.");
        }
        var remoteById = new Dictionary<Guid, ValidatedAccessPolicy>();
        foreach (var policy in remote)
            if (!remoteById.TryAdd(policy.LeaseId, policy))
                throw new InvalidDataException("Duplicate remote Access lease rejected.");

        // Local leases go first, soonest expiry first, so an interrupted prepare or an expired
        // lease is settled before any server change is considered.
        foreach (var pair in localById.Values.OrderBy(value => value.Policy.ExpiresAt))
        {
            // A denied lease already in remove_prepared keeps the resume_prepared reason, since
            // its removal was already under way.
            if (localPermission is not null && !localPermission(pair.Lease.Policy))
                return new(
                    "remove",
                    pair.Lease.Policy,
                    pair.Lease.Phase == "remove_prepared"
                        ? "resume_prepared"
                        : "local_permission_denied",
                    pair.Lease.PreviousPolicy);
            // An interrupted apply resumes only while it and, for a renewal, its predecessor are
            // unexpired; otherwise it turns into a removal.
            if (pair.Lease.Phase == "apply_prepared")
            {
                if (pair.Policy.ExpiresAt <= now)
                    return new(
                        "remove",
                        pair.Lease.Policy,
                        "local_expiry",
                        pair.Lease.PreviousPolicy);
                if (pair.Lease.PreviousPolicy is { } predecessor
                    && AccessEnforcementPolicy.ValidateStored(predecessor).ExpiresAt <= now)
                    return new(
                        "remove",
                        pair.Lease.Policy,
                        "renewal_predecessor_expired",
                        predecessor);
                return new(
                    "apply",
                    pair.Lease.Policy,
                    "resume_prepared",
                    pair.Lease.PreviousPolicy);
            }
            if (pair.Lease.Phase == "remove_prepared")
                return new(
                    "remove",
                    pair.Lease.Policy,
                    "resume_prepared",
                    pair.Lease.PreviousPolicy);
            // An active lease whose expiry equals or precedes now is removed even if the server
            // still lists it.
            if (pair.Policy.ExpiresAt <= now)
                return new("remove", pair.Lease.Policy, "local_expiry", null);
        }
        // Lease id breaks expiry ties, so the chosen intent does not depend on the order the
        // server sent the policies.
        foreach (var policy in remote.OrderBy(value => value.ExpiresAt)
            .ThenBy(value => value.LeaseId))
        {
            // A missing id leaves current as the default tuple with a null Lease, which is how the
            // checks below tell a new lease from a known one.
            localById.TryGetValue(policy.LeaseId, out var current);
            if (policy.Wire.Action == "apply" && policy.ExpiresAt <= now)
                return new("reject", policy.Wire, "lease_expired", null);
            // Server removals are checked before local permission, so a denied lease can still be
            // removed or acknowledged.
            if (policy.Wire.Action == "remove")
                return current.Lease is null
                    ? new("acknowledge_remove", policy.Wire, "already_absent", null)
                    : new("remove", current.Lease.Policy, "server_remove", null);
            if (localPermission is not null && !localPermission(policy.Wire))
                return new("reject", policy.Wire, "local_permission_denied", null);
            if (current.Lease is null) return new("apply", policy.Wire, "new_lease", null);
            // A lower epoch is a rollback; an equal epoch must carry the same digest, or the
            // server is offering two policies under one epoch.
            if (policy.Wire.LeaseEpoch < current.Lease.Policy.LeaseEpoch)
                return new("reject", policy.Wire, "lease_epoch_rollback", null);
            if (policy.Wire.LeaseEpoch == current.Lease.Policy.LeaseEpoch)
                return policy.Wire.PolicyDigest == current.Lease.Policy.PolicyDigest
                    ? new("acknowledge_apply", policy.Wire, "already_active", null)
                    : new("reject", policy.Wire, "lease_epoch_equivocation", null);
            // A higher epoch of the same scope is applied as a renewal with the old policy kept as
            // predecessor; any other higher epoch first removes the current lease, and a later
            // call, after that removal completes, reaches new_lease.
            if (AccessLeaseRenewalTransition.IsRenewal(current.Lease.Policy, policy.Wire))
                return new(
                    "apply",
                    policy.Wire,
                    "lease_renewal",
                    current.Lease.Policy);
            return new("remove", current.Lease.Policy, "lease_epoch_superseded", null);
        }
        return null;
    }

    /// <summary>
    /// Builds a new array where the intent's lease replaces any stored lease with its id, appended
    /// last in the matching prepared phase.
    /// </summary>
    public static AccessLocalLease[] Prepare(
        IReadOnlyCollection<AccessLocalLease> local,
        AccessEnforcementIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.Kind is not ("apply" or "remove"))
            throw new InvalidOperationException("Only privileged effects have a prepare transition.");
        var policy = AccessEnforcementPolicy.ValidateStored(intent.Policy);
        var matches = local.Where(
                item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId
                    == policy.LeaseId)
            .ToArray();
        if (matches.Length > 1) throw new InvalidDataException("Duplicate local Access lease rejected.");
        // With a predecessor, the intent must renew it and exactly one stored lease must match:
        // for apply that lease is still active with the predecessor as its policy, for remove its
        // stored predecessor equals the one given.
        if (intent.PreviousPolicy is { } predecessor
            && (!AccessLeaseRenewalTransition.IsRenewal(predecessor, intent.Policy)
                || matches.Length != 1
                || intent.Kind == "apply" && (matches[0].Phase != "active"
                    || matches[0].Policy != predecessor)
                || intent.Kind == "remove" && matches[0].PreviousPolicy != predecessor))
            throw new InvalidOperationException(
                "Renewal must retain its exact active predecessor.");
        // A fresh apply may not overwrite an existing lease with the same id.
        if (intent.Kind == "apply" && matches.Length != 0
            && intent.PreviousPolicy is null)
            throw new InvalidOperationException(
                "Cannot prepare apply over an existing Access lease.");
        // Removal needs exactly one stored lease with the intent's digest, so an intent built from
        // a stale policy fails.
        if (intent.Kind == "remove" && (matches.Length != 1
            || matches[0].Policy.PolicyDigest != intent.Policy.PolicyDigest))
            throw new InvalidOperationException(
                "Removal must bind the exact existing Access lease.");
        return [.. local.Where(
                item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId
                    != policy.LeaseId),
            new(
                intent.Policy,
                intent.Kind == "apply" ? "apply_prepared" : "remove_prepared",
                intent.PreviousPolicy),
        ];
    }

    /// <summary>
    /// The lease must be in the prepared phase for this effect; remove drops it, apply makes it
    /// active and clears its predecessor.
    /// </summary>
    public static AccessLocalLease[] Complete(
        IReadOnlyCollection<AccessLocalLease> local,
        Guid leaseId,
        string effect)
    {
        if (leaseId == Guid.Empty || effect is not ("apply" or "remove"))
            throw new ArgumentException("Exact Access effect completion required.");
        // SingleOrDefault also throws when more than one stored lease has this id.
        var match = local.SingleOrDefault(
            item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId == leaseId)
            ?? throw new InvalidOperationException("Prepared Access lease is missing.");
        var expected = effect == "apply" ? "apply_prepared" : "remove_prepared";
        if (match.Phase != expected) throw new InvalidOperationException("Access effect completion phase mismatch.");
        if (effect == "remove") return [.. local.Where(item => !ReferenceEquals(item, match))];
        return [.. local.Select(item => ReferenceEquals(item, match)
            ? item with { Phase = "active", PreviousPolicy = null }
            : item)];
    }
}
