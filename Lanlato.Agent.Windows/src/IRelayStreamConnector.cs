using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Opens one relay datagram connection for a session. The authority is passed on by connectors
/// that can follow a renewable lease and ignored by the others.
/// </summary>
public interface IRelayStreamConnector
{
    Task<RelayDatagramConnection> ConnectAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        RenewableLeaseDeadline? authority = null);
}
