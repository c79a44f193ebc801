using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

/// <summary>
/// The Store and portal calls of one access policy cycle; AccessTransportRuntimeBoundary binds them
/// to the Store pipe and the agent API.
/// </summary>
internal interface IAccessTransportBoundary
{
    Task<AccessStoreAcknowledgement[]> ReadAcknowledgementsAsync(
        int maximum,
        CancellationToken cancellation);

    Task<AgentV3Credentials> SendAcknowledgementAsync(
        AgentV3Credentials state,
        AccessStoreAcknowledgement acknowledgement,
        CancellationToken cancellation);

    void PersistCredentials(AgentV3Credentials state);

    Task<bool> CompleteAcknowledgementAsync(
        AccessStoreAcknowledgement acknowledgement,
        CancellationToken cancellation);

    Task<AccessStoreSnapshot> ReadSnapshotAsync(CancellationToken cancellation);

    Task<AgentV3AccessPolicies> FetchPoliciesAsync(
        AgentV3Credentials state,
        long lastServerSequence,
        CancellationToken cancellation);

    Task<AccessStoreStageResult> StagePoliciesAsync(
        AgentV3AccessPolicies batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation);
}
