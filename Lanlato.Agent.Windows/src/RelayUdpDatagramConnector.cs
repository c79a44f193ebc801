/*
 * Opens relay sessions over UDP through RelayUdpDatagramSession and wraps each one as a
 * RelayDatagramConnection. Both connect paths rebuild the session's binding as a
 * RelayStreamBinding from its role and expiry. This keeps callers of the stream connector
 * interface unaware that the transport is UDP.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed class RelayUdpDatagramConnector : IRelayStreamConnector
{
    /// <summary>
    /// Variant for a rendezvous session: it forwards the rendezvous session id and needs a lease
    /// authority, which is not optional here.
    /// </summary>
    public async Task<RelayDatagramConnection> ConnectForDirectAsync(
        string relayHost, int relayPort, string ticket, Guid rendezvousSessionId,
        string expectedRole, DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now, CancellationToken cancellationToken, RenewableLeaseDeadline authority)
    {
        var session = await RelayUdpDatagramSession.ConnectForDirectAsync(relayHost, relayPort, ticket,
            rendezvousSessionId, expectedRole, expectedSessionExpiresAt, now, cancellationToken, authority)
            .ConfigureAwait(false);
        // Copies only role and session expiry into a new RelayStreamBinding, so the connection
        // carries the same binding type as the stream connector returns.
        return new(session,
            new RelayStreamBinding(session.Binding.Role, session.Binding.SessionExpiresAt));
    }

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
        // The optional lease authority is passed through to the UDP session unchanged.
        var session = await RelayUdpDatagramSession.ConnectAsync(
            relayHost,
            relayPort,
            ticket,
            expectedRole,
            expectedSessionExpiresAt,
            now,
            cancellationToken,
            authority).ConfigureAwait(false);
        return new(session,
            new RelayStreamBinding(session.Binding.Role, session.Binding.SessionExpiresAt));
    }
}
