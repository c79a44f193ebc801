/*
 * Runs one Access policy cycle between the server and the local Access store. It first drains a
 * bounded batch of store acknowledgements, sending each to the server, persisting the returned
 * credentials and marking it complete in the store. New policies are fetched and staged only when
 * that batch was not full, the store has no pending batch and no further acknowledgement is
 * waiting. The runtime boundary maps each step to the API client, the store's pipe client or a
 * persistence callback, and the updated credentials are returned to the caller.
 */
using System.Runtime.Versioning;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

internal static class AccessTransportCoordinator
{
    /// <summary>
    /// This limits both the acknowledgements requested and the count that is accepted from the
    /// store.
    /// </summary>
    internal const int MaximumAcknowledgementsPerCycle = 16;

    public static async Task<AgentV3Credentials> RunCycleAsync(
        AgentV3Credentials state,
        IAccessTransportBoundary boundary,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(boundary);
        AccessStoreAcknowledgement[] acknowledgements = await boundary
            .ReadAcknowledgementsAsync(
                MaximumAcknowledgementsPerCycle,
                cancellation)
            .ConfigureAwait(false);
        // The store is asked for at most the bound, but a longer reply is still rejected here
        // instead of being processed.
        if (acknowledgements.Length > MaximumAcknowledgementsPerCycle)
        {
            throw new InvalidDataException(
                "Access acknowledgement batch exceeds its bound.");
        }

        foreach (AccessStoreAcknowledgement acknowledgement in acknowledgements)
        {
            // Each send returns new credentials that are threaded into the next send and into the
            // return value.
            state = await boundary.SendAcknowledgementAsync(
                state,
                acknowledgement,
                cancellation).ConfigureAwait(false);
            // Credentials are saved before the store completes the acknowledgement, so a failed
            // completion cannot lose credentials the server has already issued.
            boundary.PersistCredentials(state);
            // A false result stops the cycle with an exception, leaving any later acknowledgements
            // in the batch unsent.
            if (!await boundary.CompleteAcknowledgementAsync(
                acknowledgement,
                cancellation).ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "Delivered Access acknowledgement was not completed exactly.");
            }
        }

        // A full batch means more may be waiting; for example, 16 returned ends the cycle here,
        // while 5 falls through to policy fetching.
        if (acknowledgements.Length == MaximumAcknowledgementsPerCycle)
        {
            return state;
        }

        AccessStoreSnapshot snapshot = await boundary
            .ReadSnapshotAsync(cancellation)
            .ConfigureAwait(false);
        // Fetching is skipped while a staged batch is still pending in the store.
        if (snapshot.PendingBatch is not null)
        {
            return state;
        }

        // Acknowledgements that appeared after the first read also postpone fetching; a limit of 1
        // is enough to detect them.
        AccessStoreAcknowledgement[] remaining = await boundary
            .ReadAcknowledgementsAsync(1, cancellation)
            .ConfigureAwait(false);
        if (remaining.Length != 0)
        {
            return state;
        }

        // The fetch resumes from the store's last server sequence.
        AgentV3AccessPolicies batch = await boundary.FetchPoliciesAsync(
            state,
            snapshot.LastServerSequence,
            cancellation).ConfigureAwait(false);
        // The receipt time is taken just before staging.
        AccessStoreStageResult staged = await boundary.StagePoliciesAsync(
            batch,
            DateTimeOffset.UtcNow,
            cancellation).ConfigureAwait(false);
        // The store must report the same sequence it was given; a mismatch throws after staging
        // has already run.
        if (staged.Sequence != batch.Sequence)
        {
            throw new InvalidDataException(
                "Staged Access policy sequence mismatch.");
        }

        return state;
    }
}

/// <summary>
/// Delegates each coordinator step to the API client, the store pipe client or the persist
/// callback.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AccessTransportRuntimeBoundary(
    AgentV3ApiClient api,
    Guid installationId,
    ExpectedPipePeer storePeer,
    ServerScope scope,
    Action<AgentV3Credentials> persist) : IAccessTransportBoundary
{
    public Task<AccessStoreAcknowledgement[]> ReadAcknowledgementsAsync(
        int maximum,
        CancellationToken cancellation) => AccessStorePipeClient.ReadAcknowledgementsForTransportAsync(
            installationId,
            storePeer,
            scope,
            maximum,
            cancellation);

    public Task<AgentV3Credentials> SendAcknowledgementAsync(
        AgentV3Credentials state,
        AccessStoreAcknowledgement acknowledgement,
        CancellationToken cancellation) => api.AcknowledgeAccessPolicyAsync(
            state,
            acknowledgement.Policy,
            acknowledgement.Status,
            acknowledgement.ErrorCode,
            cancellation);

    public void PersistCredentials(AgentV3Credentials state)
    {
        persist(state);
    }

    /// <summary>
    /// The store is sent the acknowledgement id and policy digest.
    /// </summary>
    public Task<bool> CompleteAcknowledgementAsync(
        AccessStoreAcknowledgement acknowledgement,
        CancellationToken cancellation) => AccessStorePipeClient.CompleteAcknowledgementFromTransportAsync(
            installationId,
            storePeer,
            scope,
            acknowledgement.Id,
            acknowledgement.Policy.PolicyDigest,
            cancellation);

    public Task<AccessStoreSnapshot> ReadSnapshotAsync(
        CancellationToken cancellation) => AccessStorePipeClient.ReadForTransportAsync(
            installationId,
            storePeer,
            scope,
            cancellation);

    public Task<AgentV3AccessPolicies> FetchPoliciesAsync(
        AgentV3Credentials state,
        long lastServerSequence,
        CancellationToken cancellation) => api.FetchAccessPoliciesAsync(
            state,
            lastServerSequence,
            cancellation);

    public Task<AccessStoreStageResult> StagePoliciesAsync(
        AgentV3AccessPolicies batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation) => AccessStorePipeClient.StageFromTransportAsync(
            installationId,
            storePeer,
            scope,
            batch,
            receivedUtc,
            cancellation);
}
