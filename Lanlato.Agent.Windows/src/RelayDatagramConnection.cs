/*
 * Pairs a relay datagram stream with the binding its relay session reported.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed record RelayDatagramConnection(
    IRelayDatagramStream Stream,
    RelayStreamBinding Binding);
