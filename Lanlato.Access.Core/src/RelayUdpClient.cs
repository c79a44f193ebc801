using System.Net;
using System.Text.Json;

namespace Lanlato.Access.Core;

/// <summary>
/// Authenticates a relay UDP session over the relay's TLS control port (the same hello as a stream
/// session, with transport "udp"). The answer adds "udp_port"; datagrams then go to that port on the
/// address the TLS connection reached, so no second name lookup can redirect them.
/// </summary>
public static class RelayUdpClient
{
    public static async Task<RelayUdpBinding> BindAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var control = await RelayStreamClient.OpenAsync(relayHost, relayPort, "udp", ticket, null, expectedRole, expectedSessionExpiresAt, now, cancellationToken).ConfigureAwait(false);
        try { return Binding(control, expectedRole, expectedSessionExpiresAt); }
        finally { await control.Stream.DisposeAsync().ConfigureAwait(false); control.Owner.Dispose(); }
    }

    /// <summary>
    /// Same bind, naming the rendezvous session. The control connection then stays open and the
    /// second task reads the relay's control bodies from it: pending statuses are waited through,
    /// and the first final answer gives the offer, or null when no direct path is offered. The task
    /// never faults: cancellation, the authority ending, a closed connection or a rejected body all
    /// give null, since the session awaits it unguarded on disposal and the relay path serves alone.
    /// </summary>
    public static async Task<(RelayUdpBinding, Task<RelayUdpDirectOffer>)> BindWithDirectOfferAsync(
        string relayHost, int relayPort, string ticket, Guid sessionId, string expectedRole,
        DateTimeOffset expectedSessionExpiresAt, DateTimeOffset now, CancellationToken cancellationToken = default,
        RenewableLeaseDeadline? authority = null)
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("Invalid direct rendezvous session.", nameof(sessionId));
        var control = await RelayStreamClient.OpenAsync(relayHost, relayPort, "udp", ticket, sessionId, expectedRole, expectedSessionExpiresAt, now, cancellationToken).ConfigureAwait(false);
        RelayUdpBinding binding;
        try { binding = Binding(control, expectedRole, expectedSessionExpiresAt); }
        catch { await control.Stream.DisposeAsync().ConfigureAwait(false); control.Owner.Dispose(); throw; }
        return (binding, ReadOfferAsync(control, sessionId, expectedRole, expectedSessionExpiresAt, cancellationToken, authority));
    }

    private static RelayUdpBinding Binding(RelayStreamClient.RelayControl control, string role, DateTimeOffset expiresAt)
    {
        if (!control.Answer.TryGetProperty("udp_port", out var port) || port.ValueKind != JsonValueKind.Number ||
            !port.TryGetInt32(out var udpPort) || udpPort is < 1 or > 65535)
            throw new InvalidDataException("Invalid relay UDP bind answer.");
        return new RelayUdpBinding(role, expiresAt, new IPEndPoint(control.RelayAddress, udpPort));
    }

    private static async Task<RelayUdpDirectOffer> ReadOfferAsync(RelayStreamClient.RelayControl control, Guid sessionId, string role,
        DateTimeOffset expiresAt, CancellationToken cancellationToken, RenewableLeaseDeadline? authority)
    {
        using var stop = authority is null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, authority.Token);
        try
        {
            while (true)
            {
                var body = await RelayStreamFraming.ReadDatagramAsync(control.Stream, stop.Token).ConfigureAwait(false);
                var answer = RelayUdpDirectOffer.ParseControl(body, sessionId, role, expiresAt, DateTimeOffset.UtcNow);
                if (!answer.Pending) return answer.Offer!;
            }
        }
        catch (Exception) { return null!; }
        finally { await control.Stream.DisposeAsync().ConfigureAwait(false); control.Owner.Dispose(); }
    }
}
