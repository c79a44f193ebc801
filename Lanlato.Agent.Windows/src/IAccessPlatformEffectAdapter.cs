using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Each call applies one access policy effect and reports whether the result was verified.
/// </summary>
public interface IAccessPlatformEffectAdapter
{
    Task<bool> RenewAndVerifyAsync(AgentV3AccessPolicy previous, AgentV3AccessPolicy proposed, bool removing, CancellationToken cancellation);
    Task<bool> ApplyAndVerifyAsync(AgentV3AccessPolicy policy, CancellationToken cancellation);
    Task<bool> RemoveAndVerifyAsync(AgentV3AccessPolicy policy, bool retainWireGuardPeer, CancellationToken cancellation);
}
