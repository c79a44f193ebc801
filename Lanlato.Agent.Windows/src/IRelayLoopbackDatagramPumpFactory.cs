using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The pump returned owns the stream it is given.
/// </summary>
public interface IRelayLoopbackDatagramPumpFactory
{
    IRelayLoopbackDatagramPump Create(int wireGuardListenPort, IRelayDatagramStream stream);
}
