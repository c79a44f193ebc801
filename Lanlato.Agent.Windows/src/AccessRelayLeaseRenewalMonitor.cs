/*
 * Keeps a relay session's lease deadline in step with the store. Every 5 s it reads the store's
 * leases and finds the record for the original lease. It cancels the deadline when that record is
 * gone, duplicated, being removed, changed in fields other than epoch, digest, start, expiry and
 * status, or moved back in epoch. A higher confirmed epoch advances the deadline instead. Read
 * timeouts and I/O errors are skipped, and any other failure cancels the deadline and is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public static class AccessRelayLeaseRenewalMonitor
{
    public static async Task RunAsync(
        AgentV3AccessPolicy original,
        RenewableLeaseDeadline authority,
        Func<CancellationToken, Task<AccessStoreSnapshot>> readState,
        CancellationToken cancellation,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        // When supplied, delay replaces Task.Delay for the 5 s wait.
        Func<TimeSpan, CancellationToken, Task> wait = delay ?? Task.Delay;
        // The loop ends on caller cancellation or on the deadline's own token, including
        // cancellation made by this method.
        using var linked = CancellationTokenSource
            .CreateLinkedTokenSource(cancellation, authority.Token);
        try
        {
            while (!linked.IsCancellationRequested)
            {
                await wait(
                    TimeSpan.FromSeconds(5),
                    linked.Token).ConfigureAwait(false);
                AccessStoreSnapshot snapshot;
                try
                {
                    snapshot = await readState(linked.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception value) when (value is
                    IOException or TimeoutException)
                {
                    // A failed read leaves the deadline unchanged until the next poll.
                    continue;
                }
                var matches = snapshot.LocalLeases
                    .Where(value => value.Policy.LeaseId == original.LeaseId)
                    .ToArray();
                // Zero or several records for the lease cannot be matched, so the session is
                // ended.
                if (matches.Length != 1)
                {
                    authority.Cancel();
                    return;
                }
                var current = matches[0];
                var policy = AccessEnforcementPolicy
                    .ValidateStored(current.Policy);
                // Copying the five renewable fields from the original makes the record comparison
                // equal only if every other field matches.
                var unchanged = current.Policy with
                {
                    LeaseEpoch = original.LeaseEpoch,
                    PolicyDigest = original.PolicyDigest,
                    StartsAt = original.StartsAt,
                    ExpiresAt = original.ExpiresAt,
                    Status = original.Status
                } == original;
                if (!unchanged ||
                    current.Phase == "remove_prepared" ||
                    current.Policy.LeaseEpoch < authority.Epoch)
                {
                    authority.Cancel();
                    return;
                }
                // Phases other than active and remove_prepared are waited out without changing the
                // deadline.
                if (current.Phase != "active")
                    continue;
                if (current.Policy.LeaseEpoch == authority.Epoch)
                {
                    // At the same epoch, a different expiry means the lease changed without an
                    // epoch bump.
                    if (policy.ExpiresAt != authority.ExpiresAt)
                    {
                        authority.Cancel();
                        return;
                    }
                    continue;
                }
                // A higher epoch advances the deadline. For example, deadline epoch 3 and store
                // epoch 4 call TryAdvanceConfirmed(lease, 3, 4, expiry); a false result cancels.
                if (current.Policy.LeaseEpoch > int.MaxValue ||
                    !authority.TryAdvanceConfirmed(
                        policy.LeaseId,
                        authority.Epoch,
                        (int)current.Policy.LeaseEpoch,
                        policy.ExpiresAt))
                {
                    authority.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
        }
        catch
        {
            // Cancelling first ends the session before the error reaches the awaiting finally
            // block.
            authority.Cancel();
            throw;
        }
    }
}
