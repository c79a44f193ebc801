/*
 * Decides whether a proposed Access policy may replace a previous one as a renewal of the same
 * grant.
 */
namespace Lanlato.Agent.Core;

public static class AccessLeaseRenewalTransition
{
    public static bool IsSameScope(AgentV3AccessPolicy previous, AgentV3AccessPolicy proposed)
    {
        _ = AccessEnforcementPolicy.ValidateStored(previous);
        _ = AccessEnforcementPolicy.ValidateStored(proposed);
        // Both must be apply policies that are pending or active; the lease-specific fields of
        // previous are copied onto proposed, so equality holds only when every other field
        // matches.
        if (previous.Action == "apply" && proposed.Action == "apply"
            && previous.Status is "pending_enforcement" or "active"
            && proposed.Status is "pending_enforcement" or "active")
            return proposed with
            {
                LeaseEpoch = previous.LeaseEpoch,
                PolicyDigest = previous.PolicyDigest,
                StartsAt = previous.StartsAt,
                ExpiresAt = previous.ExpiresAt,
                Status = previous.Status,
            } == previous;
        return false;
    }

    public static bool IsRenewal(AgentV3AccessPolicy previous, AgentV3AccessPolicy proposed)
    {
        var old = AccessEnforcementPolicy.ValidateStored(previous);
        var next = AccessEnforcementPolicy.ValidateStored(proposed);
        // A renewal also needs a higher epoch, a start no earlier and a strictly later expiry,
        // e.g. epoch 3 to 4 with the expiry moved later.
        return IsSameScope(previous, proposed)
            && proposed.LeaseEpoch > previous.LeaseEpoch
            && next.StartsAt >= old.StartsAt
            && next.ExpiresAt > old.ExpiresAt;
    }
}
