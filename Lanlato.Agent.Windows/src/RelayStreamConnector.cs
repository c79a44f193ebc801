/*
 * Opens a relay session through RelayStreamClient and wraps it as a RelayDatagramConnection.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed class RelayStreamConnector : IRelayStreamConnector
{
    public async Task<RelayDatagramConnection> ConnectAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        RenewableLeaseDeadline? authority = null)
    {
        var session = await RelayStreamClient.ConnectAsync(
            relayHost,
            relayPort,
            ticket,
            expectedRole,
            expectedSessionExpiresAt,
            now,
            cancellationToken).ConfigureAwait(false);
        // The session object serves both as the connection's datagram stream and as the source of
        // its binding.
        return new(session, session.Binding);
    }
}
