/*
 * Carries WireGuard datagrams between this host and a relay over UDP and, when a direct offer is
 * supplied, can move them onto a direct path to the peer. ConnectAsync yields a socket connected
 * to the relay. ConnectForDirectAsync yields an unconnected socket bound to a wildcard address, so
 * one socket can reach both the relay and the peer. TrySelectDirectAsync waits for the offer,
 * probes the peer through a RelayUdpDirectPath and starts a background health loop. SendAsync and
 * ReceiveAsync check that path for each datagram and use the relay whenever it is not direct. The
 * lifetime token source bounds every operation, and DisposeAsync cancels it, closes the socket and
 * awaits the offer and health tasks.
 */
using System.Net;
using System.Net.Sockets;

namespace Lanlato.Access.Core;

public sealed class RelayUdpDatagramSession : IRelayDatagramStream, IAsyncDisposable
{
    /// <summary>
    /// Wait between re-probes while the direct path is down.
    /// </summary>
    private const int DirectRetryDelayMs = 5_000;
    private readonly Socket socket;
    /// <summary>
    /// Cancelled at session expiry when there is no authority, when the authority token cancels, or
    /// on dispose; every send and receive links to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly System.Threading.Tasks.Task<RelayUdpDirectOffer> directOffer;
    private readonly CancellationTokenSource directControlStop;
    /// <summary>
    /// Set only in direct-capable mode; when set, sends and receives name their endpoint on the
    /// unconnected socket.
    /// </summary>
    private readonly EndPoint receiveEndpoint;
    /// <summary>
    /// Published with Volatile.Write once an offer is accepted and read without locking by send and
    /// receive.
    /// </summary>
    private RelayUdpDirectPath? directPath;
    private System.Threading.Tasks.Task? health;
    /// <summary>
    /// Claimed by Interlocked.Exchange, so direct selection runs at most once per session.
    /// </summary>
    private int directStarted;
    private int disposed;
    /// <summary>
    /// Counts only WireGuard bytes that crossed the peer path; MaintainDirectAsync reports them to
    /// the relay.
    /// </summary>
    private long directSentBytes;
    private long directReceivedBytes;

    internal RelayUdpDatagramSession(RelayUdpBinding binding, DateTimeOffset now, RenewableLeaseDeadline? authority = null, System.Threading.Tasks.Task<RelayUdpDirectOffer>? directOffer = null, CancellationTokenSource? directControlStop = null)
    {
        // An IPv4-mapped relay address becomes plain IPv4, so the socket family and the endpoint
        // equality checks use the same form.
        if (binding.Endpoint.Address.IsIPv4MappedToIPv6) binding = binding with { Endpoint = new IPEndPoint(binding.Endpoint.Address.MapToIPv4(), binding.Endpoint.Port) };
        // Both times must be UTC, and expiry must be after now but at most six minutes ahead; for
        // example, now 12:00Z with expiry 12:07Z is rejected.
        if (binding.Role is not ("client" or "server") || now.Offset != TimeSpan.Zero || binding.SessionExpiresAt.Offset != TimeSpan.Zero || binding.SessionExpiresAt <= now || binding.SessionExpiresAt > now.AddMinutes(6) || binding.Endpoint.Port is < 1 or > 65535) throw new ArgumentException("Invalid relay UDP datagram binding.");
        // An authority lease must still be live and must expire in the same whole second as the
        // bound session.
        if (authority is not null && (authority.Token.IsCancellationRequested || authority.ExpiresAt.ToUnixTimeSeconds() != binding.SessionExpiresAt.ToUnixTimeSeconds())) throw new ArgumentException("Relay UDP authority does not match its authenticated bind.");
        Binding = binding;
        // With an authority, the session lifetime follows the authority's token instead of a fixed
        // timer.
        var cancellation = authority is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(authority.Token);
        Socket? connectedSocket = null;
        // On any failure, the socket and token source created here are disposed before the
        // exception is rethrown.
        try
        {
            connectedSocket = new Socket(binding.Endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Without an offer, the socket is connected, so plain Send and Receive only talk to
            // the relay; with one, it binds to an ephemeral wildcard port.
            if (directOffer is null) connectedSocket.Connect(binding.Endpoint);
            else
            {
                receiveEndpoint = new IPEndPoint(binding.Endpoint.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                connectedSocket.Bind(receiveEndpoint);
                if (OperatingSystem.IsWindows()) connectedSocket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            }
            // The timer gets the time remaining; an expiry five minutes away cancels the lifetime
            // after five minutes.
            if (authority is null) cancellation.CancelAfter(binding.SessionExpiresAt - now);
            socket = connectedSocket;
            lifetime = cancellation;
            // Both fields stay null in relay-only sessions, and TrySelectDirectAsync and
            // DisposeAsync test for that.
            this.directOffer = directOffer!;
            this.directControlStop = directControlStop!;
        }
        catch { connectedSocket?.Dispose(); cancellation.Dispose(); throw; }
    }

    public RelayUdpBinding Binding { get; }
    /// <summary>
    /// Reading the path's IsDirect can also reset a path whose peer replies have gone stale.
    /// </summary>
    public bool IsDirect => Volatile.Read(ref directPath)?.IsDirect == true;
    internal (long Sent, long Received) DirectTrafficCounters => (Interlocked.Read(ref directSentBytes), Interlocked.Read(ref directReceivedBytes));

    public static async System.Threading.Tasks.Task<RelayUdpDatagramSession> ConnectAsync(
        string relayHost, int relayPort, string ticket, string expectedRole,
        DateTimeOffset expectedSessionExpiresAt, DateTimeOffset now, CancellationToken cancellationToken = default, RenewableLeaseDeadline? authority = null)
    {
        var binding = await RelayUdpClient.BindAsync(
            relayHost, relayPort, ticket, expectedRole, expectedSessionExpiresAt, now, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The constructor gets the current UTC time instead of now, so its expiry checks include
        // the time spent binding.
        return new RelayUdpDatagramSession(binding, DateTimeOffset.UtcNow, authority);
    }

    public static async System.Threading.Tasks.Task<RelayUdpDatagramSession> ConnectForDirectAsync(
        string relayHost, int relayPort, string ticket, Guid sessionId, string expectedRole,
        DateTimeOffset expectedSessionExpiresAt, DateTimeOffset now, CancellationToken cancellationToken = default, RenewableLeaseDeadline? authority = null)
    {
        // controlStop keeps the direct-offer exchange running; on success the session owns it, and
        // DisposeAsync cancels it.
        var controlStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        System.Threading.Tasks.Task<RelayUdpDirectOffer>? offer = null;
        // On failure, the exchange is cancelled and its offer task is awaited with its exceptions
        // ignored, and only then is the token source disposed.
        try
        {
            var connected = await RelayUdpClient.BindWithDirectOfferAsync(
                relayHost, relayPort, ticket, sessionId, expectedRole, expectedSessionExpiresAt, now, controlStop.Token, authority).ConfigureAwait(false);
            // Item2 is the offer task, which may still be running; Item1 is the relay binding.
            offer = connected.Item2;
            cancellationToken.ThrowIfCancellationRequested();
            return new RelayUdpDatagramSession(connected.Item1, DateTimeOffset.UtcNow, authority, offer, controlStop);
        }
        catch { controlStop.Cancel(); if (offer is not null) { try { await offer.ConfigureAwait(false); } catch (Exception) { } } controlStop.Dispose(); throw; }
    }

    public async System.Threading.Tasks.Task<bool> TrySelectDirectAsync(CancellationToken cancellationToken)
    {
        // Returns false for relay-only sessions and for every call after the first.
        if (directOffer is null || Interlocked.Exchange(ref directStarted, 1) != 0) return false;
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        try
        {
            var offer = await directOffer.WaitAsync(operation.Token).ConfigureAwait(false);
            // Rejects a missing offer, a peer in another address family, or a peer equal to the
            // relay endpoint, because ReceiveDirectCapableAsync tells relay and peer traffic apart
            // by endpoint.
            if (offer is null || offer.Peer.AddressFamily != Binding.Endpoint.AddressFamily || offer.Peer.Equals(Binding.Endpoint)) return false;
            var path = new RelayUdpDirectPath(offer, Binding.Role);
            // The path is published before probing so ReceiveDirectCapableAsync can answer the
            // peer's packets during the probe.
            Volatile.Write(ref directPath, path);
            var selected = await ProbeDirectAsync(path, operation.Token).ConfigureAwait(false);
            // Maintenance starts whether or not the probe succeeded, and it uses the caller's
            // token because operation is disposed when this method returns.
            health = MaintainDirectAsync(path, cancellationToken);
            return selected;
        }
        finally { operation.Dispose(); }
    }

    private async System.Threading.Tasks.Task<bool> ProbeDirectAsync(RelayUdpDirectPath path, CancellationToken cancellationToken)
    {
        // Resends one challenge every 200 ms until Select sees a fresh reply or the offer's budget
        // runs out; a 1000 ms budget allows about five sends.
        var started = Environment.TickCount64;
        // The reset rolls a new nonce, so only replies to this probe's challenge can count.
        path.FallBack();
        var challenge = path.CreateChallenge(refresh: false);
        try
        {
            while (Environment.TickCount64 - started < path.Budget.TotalMilliseconds)
            {
                if (path.Select()) return true;
                await SendToAsync(challenge, path.Peer, cancellationToken).ConfigureAwait(false);
                await System.Threading.Tasks.Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (SocketException) { }
        // A timeout or socket error leaves the path reset, while cancellation propagates to the
        // caller.
        path.FallBack();
        return false;
    }

    private async System.Threading.Tasks.Task MaintainDirectAsync(RelayUdpDirectPath path, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        // The loop ends only through cancellation, or socket disposal during shutdown, and it
        // always leaves the path reset.
        try
        {
            // The keepalive clock is backdated so the first iteration in direct mode sends a relay
            // keepalive at once.
            var lastRelayKeepalive = Environment.TickCount64 - 5_000;
            while (!stop.IsCancellationRequested)
            {
                    // While the path is not direct, the loop waits DirectRetryDelayMs and then
                    // probes again.
                    if (!path.IsDirect) { await System.Threading.Tasks.Task.Delay(DirectRetryDelayMs, stop.Token).ConfigureAwait(false); await ProbeDirectAsync(path, stop.Token).ConfigureAwait(false); }
                    else
                    {
                        try
                        {
                            // Every 5 s a signed keepalive and a traffic report go to the relay; a
                            // failed report is ignored, but a failed keepalive triggers fallback.
                            if (Environment.TickCount64 - lastRelayKeepalive >= 5_000)
                            {
                                await SendToAsync(path.CreateRelayKeepalive(), Binding.Endpoint, stop.Token).ConfigureAwait(false);
                                lastRelayKeepalive = Environment.TickCount64;
                                try { await SendToAsync(path.CreateRelayTraffic(Interlocked.Read(ref directSentBytes), Interlocked.Read(ref directReceivedBytes)), Binding.Endpoint, stop.Token).ConfigureAwait(false); }
                                catch (Exception ex) when (ex is SocketException or IOException) { }
                            }
                            // Each second a challenge with a new nonce goes to the peer, so
                            // IsDirect can stay true within the path's 4 s freshness window.
                            await SendToAsync(path.CreateChallenge(refresh: true), path.Peer, stop.Token).ConfigureAwait(false);
                        }
                        catch (SocketException) { path.FallBack(); }
                        await System.Threading.Tasks.Task.Delay(1_000, stop.Token).ConfigureAwait(false);
                    }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
        finally { path.FallBack(); }
    }

    public async System.Threading.Tasks.Task SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Only datagrams that pass the WireGuard shape check are sent, whichever route they take.
        if (!RelayStreamFraming.IsWireGuardDatagram(datagram.Span)) throw new InvalidDataException("Invalid WireGuard UDP datagram.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        // Direct-capable sockets are unconnected, so every send names its target.
        if (receiveEndpoint is not null)
        {
            var path = Volatile.Read(ref directPath);
            if (path?.IsDirect == true)
            {
                // Only bytes sent to the peer are counted; on a socket error the path falls back
                // and the same datagram goes through the relay.
                try { await SendToAsync(datagram, path.Peer, deadline.Token).ConfigureAwait(false); Interlocked.Add(ref directSentBytes, datagram.Length); return; }
                catch (SocketException) { path.FallBack(); }
            }
            await SendToAsync(datagram, Binding.Endpoint, deadline.Token).ConfigureAwait(false);
            return;
        }
        // Relay-only sessions send on the connected socket.
        var sent = await socket.SendAsync(datagram, SocketFlags.None, deadline.Token).ConfigureAwait(false);
        if (sent != datagram.Length) throw new IOException("Incomplete relay UDP send.");
    }

    public async System.Threading.Tasks.Task<byte[]> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        // A new buffer is allocated for each call, and the result is copied out at its exact
        // length.
        var buffer = new byte[1601];
        if (receiveEndpoint is not null) return await ReceiveDirectCapableAsync(buffer, receiveEndpoint, deadline.Token).ConfigureAwait(false);
        var read = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, deadline.Token).ConfigureAwait(false);
        if (!RelayStreamFraming.IsWireGuardDatagram(buffer.AsSpan(0, read))) throw new InvalidDataException("Invalid relay UDP datagram.");
        return buffer.AsSpan(0, read).ToArray();
    }

    private async System.Threading.Tasks.Task<byte[]> ReceiveDirectCapableAsync(byte[] buffer, EndPoint any, CancellationToken cancellationToken)
    {
        // Loops until it has a datagram to return, and drops anything that comes from neither the
        // relay nor the current peer.
        while (true)
        {
            SocketReceiveFromResult result;
            // An oversized datagram raises MessageSize and is skipped.
            try { result = await socket.ReceiveFromAsync(buffer.AsMemory(), SocketFlags.None, any, cancellationToken).ConfigureAwait(false); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize) { continue; }
            var wireGuard = RelayStreamFraming.IsWireGuardDatagram(buffer.AsSpan(0, result.ReceivedBytes));
            if (result.RemoteEndPoint.Equals(Binding.Endpoint) && wireGuard) return buffer.AsSpan(0, result.ReceivedBytes).ToArray();
            var path = Volatile.Read(ref directPath);
            if (path is null || !result.RemoteEndPoint.Equals(path.Peer)) continue;
            if (wireGuard)
            {
                // Peer ciphertext is dropped until the path has a reply within the freshness
                // window.
                if (!path.AcceptsCiphertext) continue;
                Interlocked.Add(ref directReceivedBytes, result.ReceivedBytes);
                return buffer.AsSpan(0, result.ReceivedBytes).ToArray();
            }
            // Any other peer datagram is a control packet, and the path's answer, if any, goes
            // back to the peer.
            var response = path.Process(buffer.AsSpan(0, result.ReceivedBytes));
            if (response is not null)
            {
                try { await SendToAsync(response, path.Peer, cancellationToken).ConfigureAwait(false); }
                catch (SocketException) { path.FallBack(); }
            }
        }
    }

    private async System.Threading.Tasks.Task SendToAsync(ReadOnlyMemory<byte> datagram, IPEndPoint target, CancellationToken cancellationToken)
    {
        // A short write counts as failure, because a UDP datagram must go out whole.
        var sent = await socket.SendToAsync(datagram, SocketFlags.None, target, cancellationToken).ConfigureAwait(false);
        if (sent != datagram.Length) throw new IOException("Incomplete relay UDP send.");
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        directControlStop?.Cancel();
        // The socket is closed after the cancellations so that pending receives and sends end.
        socket.Dispose();
        if (directControlStop is not null)
        {
            try { if (directOffer is not null) await directOffer.ConfigureAwait(false); }
            finally { directControlStop.Dispose(); }
        }
        // The health loop handles its own shutdown exceptions, so awaiting it waits for its final
        // fallback.
        if (health is not null) await health.ConfigureAwait(false);
    }
}
