using Lanlato.Agent.Core;
using Lanlato.Agent.Store;

namespace Lanlato.Agent.Supervisor;

/// <summary>
/// Record equality compares TrustRoots by array reference, not by element contents.
/// </summary>
internal sealed record SupervisorWindowsUpdateConfig(
    StoreBinding Binding,
    long AgentEpoch,
    AgentV3PinnedRoot[] TrustRoots);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PortalAgentUpdate
{
}
