/*
 * Runs one cycle that pulls Access relay sessions from the server and stages them into the local
 * Access store. The coordinator fixes the order of the steps: fetch, validate against the receipt
 * time, stop on an empty batch, stage, then compare the server time the store reports back. The
 * runtime boundary wires fetching to the API client and staging to the store's pipe client,
 * addressed by installation id, expected pipe peer and server scope.
 */
using System.Runtime.Versioning;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

internal static class AccessRelayTransportCoordinator
{
    public static async Task RunCycleAsync(
        AgentV3Credentials state,
        IAccessRelayTransportBoundary boundary,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(boundary);
        // Only a zero offset passes, so a value such as 10:00+02:00 is rejected even though it
        // names a valid instant.
        if (receivedUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "UTC Access relay receipt time required.",
                nameof(receivedUtc));
        }

        AgentV3AccessRelaySessions batch = await boundary
            .FetchAsync(state, cancellation)
            .ConfigureAwait(false);
        // Validation runs before the empty check, so an invalid batch with no sessions still
        // throws.
        AccessRelaySessionProtocol.ValidateBatch(batch, receivedUtc);
        // An empty batch ends the cycle without contacting the store.
        if (batch.Sessions.Length == 0)
        {
            return;
        }

        AccessStoreRelayStageResult staged = await boundary
            .StageAsync(batch, receivedUtc, cancellation)
            .ConfigureAwait(false);
        // This check runs after StageAsync has returned, and nothing here reverses the staging
        // when the times differ.
        if (staged.ServerTime != batch.ServerTime)
        {
            throw new InvalidDataException(
                "Staged Access relay server time mismatch.");
        }
    }
}

/// <summary>
/// Adapts the relay boundary to the real API client and store pipe; it keeps no state beyond its
/// constructor arguments.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AccessRelayTransportRuntimeBoundary(
    AgentV3ApiClient api,
    Guid installationId,
    ExpectedPipePeer storePeer,
    ServerScope scope)
    : IAccessRelayTransportBoundary
{
    public Task<AgentV3AccessRelaySessions> FetchAsync(
        AgentV3Credentials state,
        CancellationToken cancellation) => api.FetchAccessRelaySessionsAsync(
            state,
            cancellation);

    public Task<AccessStoreRelayStageResult> StageAsync(
        AgentV3AccessRelaySessions batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation) => AccessStorePipeClient.StageRelayFromTransportAsync(
            installationId,
            storePeer,
            scope,
            batch,
            receivedUtc,
            cancellation);
}
