namespace Lanlato.Access.Core;

public sealed partial class AccessConnectionCoordinator
{
    /// <summary>
    /// True only when the server answers for this grant and lease that it is revoked or expired and
    /// no longer ready. A session without grant ids was never granted remotely, so nothing can be
    /// confirmed. Any request or data failure is unconfirmed cleanup; only the caller's
    /// cancellation propagates. The entry is left in place: the callers remove it.
    /// </summary>
    private async Task<bool> TryRevokeAsync(AccessConnectionSession session, CancellationToken cancellationToken)
    {
        if (session.GrantId is not { } grantId || session.LeaseId is not { } leaseId) return false;
        try
        {
            var request = AccessOperationProof.PrepareGrantState(identity, "revoke", grantId, leaseId, CanonicalNow());
            var response = await api.RevokeGrantAsync(grantId, session.ResourceId, request, cancellationToken).ConfigureAwait(false);
            // RevokeGrantAsync has already refused an answer for another grant, lease or resource.
            return !response.Ready && response.Status is "revoked" or "expired";
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested) { return false; }
    }
}
