using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public interface IRelayUdpBinder
{
    Task<RelayUdpBinding> BindAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellation);
}
