/*
 * Builds a new loopback datagram pump on each call, joining the given WireGuard listen port to a
 * relay datagram stream.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed class RelayLoopbackDatagramPumpFactory : IRelayLoopbackDatagramPumpFactory
{
    public IRelayLoopbackDatagramPump Create(int wireGuardListenPort, IRelayDatagramStream stream)
        => new RelayLoopbackDatagramPump(wireGuardListenPort, stream);
}
