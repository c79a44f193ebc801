/*
 * Lets the relay coordinator fetch the relay sessions with the current credentials, then stage
 * that batch with its receipt time.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

internal interface IAccessRelayTransportBoundary
{
    Task<AgentV3AccessRelaySessions> FetchAsync(
        AgentV3Credentials state,
        CancellationToken cancellation);

    Task<AccessStoreRelayStageResult> StageAsync(
        AgentV3AccessRelaySessions batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation);
}
