/*
 * Bridges a local WireGuard UDP listener and a relay datagram stream. A loopback socket connected
 * to the WireGuard port forwards each datagram it receives to the relay, and writes each relay
 * datagram back to that port. Each instance can run only once, through either RunAsync overload.
 * Both overloads build a linked cancellation source and hand it to RunPumpAsync, which runs the
 * two forwarding loops until one ends, cancels the other, then disposes the socket and relay. An
 * interlocked flag lets a direct DisposeAsync and the end of a run release those resources only
 * once.
 */
namespace Lanlato.Access.Core;

/// <summary>
/// Runs a relay connector for a caller-supplied WireGuard session lifetime.
/// The loopback socket belongs to this object; caller-supplied streams do too.
/// </summary>
public interface IRelayLoopbackDatagramPump : IAsyncDisposable
{
    System.Net.IPEndPoint LocalEndpoint { get; }

    Task RunAsync(
        DateTimeOffset sessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs with a lease authority that can be replaced at a fenced renewal
    /// boundary without restarting established relay forwarding.
    /// </summary>
    Task RunAsync(
        RenewableLeaseDeadline authority,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This relay pump does not support renewed authority.");
}

public sealed class RelayLoopbackDatagramPump
    : IRelayLoopbackDatagramPump
{
    private readonly System.Net.Sockets.Socket socket;
    private readonly IRelayDatagramStream relay;
    /// <summary>
    /// Cancelled on disposal, so disposing the pump also stops a run in progress through the linked
    /// deadline source.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set to 1 by the first RunAsync call of either overload, which makes the pump one-shot.
    /// </summary>
    private int started;
    private int disposed;

    public RelayLoopbackDatagramPump(
        int wireGuardListenPort,
        IRelayDatagramStream relay)
    {
        if (wireGuardListenPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(wireGuardListenPort));
        }

        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
        socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Dgram,
            System.Net.Sockets.ProtocolType.Udp);
        try
        {
            // Port 0 lets the OS pick an ephemeral loopback port. Connecting fixes the send
            // destination and limits receives to datagrams from the WireGuard port.
            socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            socket.Connect(new System.Net.IPEndPoint(
                System.Net.IPAddress.Loopback,
                wireGuardListenPort));
        }
        catch
        {
            // The caller gets no object to dispose if the constructor throws, so the socket is
            // released here.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Exposes the OS-assigned port chosen at Bind; a null endpoint is reported as disposal.
    /// </summary>
    public System.Net.IPEndPoint LocalEndpoint =>
        (System.Net.IPEndPoint)(socket.LocalEndPoint
            ?? throw new ObjectDisposedException(nameof(socket)));

    public async Task RunAsync(
        DateTimeOffset sessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // The flag is claimed before the arguments are checked, so a call that fails validation
        // still uses up the single run.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException("Relay loopback pump is one-shot.");
        }
        // Both times must carry a zero offset, and the expiry must be after now and at most six
        // minutes later. For example, now plus five minutes passes, while now plus seven minutes
        // throws.
        if (sessionExpiresAt.Offset != TimeSpan.Zero
            || now.Offset != TimeSpan.Zero
            || sessionExpiresAt <= now
            || sessionExpiresAt > now.AddMinutes(6))
        {
            throw new ArgumentException("Invalid relay session lifetime.");
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lifetime.Token);
        // The timer span is computed from the supplied now, not the current clock.
        deadline.CancelAfter(sessionExpiresAt - now);
        await RunPumpAsync(deadline).ConfigureAwait(false);
    }

    public async Task RunAsync(
        RenewableLeaseDeadline authority,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authority);
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException("Relay loopback pump is one-shot.");
        }
        // No timer here; the run ends only when the caller, disposal or the authority token
        // cancels.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            [cancellationToken, lifetime.Token, authority.Token]);
        await RunPumpAsync(deadline).ConfigureAwait(false);
    }

    private async Task RunPumpAsync(CancellationTokenSource deadline)
    {
        var udpToRelay = ForwardUdpToRelayAsync(deadline.Token);
        var relayToUdp = ForwardRelayToUdpAsync(deadline.Token);
        try
        {
            // Neither loop returns normally, so first has faulted or been cancelled, and the run
            // always ends with an exception.
            var first = await Task.WhenAny(udpToRelay, relayToUdp)
                .ConfigureAwait(false);
            // Stops the other loop so both finish before resources are disposed.
            deadline.Cancel();
            try
            {
                // Only cancellation caused by the deadline is swallowed; any other fault
                // propagates.
                await Task.WhenAll(udpToRelay, relayToUdp).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
            }
            // Rethrows the outcome of the loop that ended first, for example InvalidDataException
            // or OperationCanceledException on expiry.
            await first.ConfigureAwait(false);
        }
        finally
        {
            await DisposeOwnedAsync().ConfigureAwait(false);
        }
    }

    private async Task ForwardUdpToRelayAsync(CancellationToken cancellationToken)
    {
        // Reused for every receive; each send is awaited before the next receive overwrites it.
        var datagram = new byte[1601];
        while (true)
        {
            var received = await socket.ReceiveAsync(
                datagram,
                System.Net.Sockets.SocketFlags.None,
                cancellationToken).ConfigureAwait(false);
            // Any oversized or non-WireGuard datagram ends the whole pump rather than being
            // dropped.
            if (received > RelayStreamFraming.MaximumDatagramLength
                || !RelayStreamFraming.IsWireGuardDatagram(datagram.AsSpan(0, received)))
            {
                throw new InvalidDataException(
                    "Local relay datagram is invalid.");
            }
            await relay.SendAsync(
                datagram.AsMemory(0, received),
                cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ForwardRelayToUdpAsync(
        CancellationToken cancellationToken)
    {
        while (true)
        {
            var datagram = await relay.ReceiveAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!RelayStreamFraming.IsWireGuardDatagram(datagram))
            {
                throw new InvalidDataException(
                    "Remote relay datagram is invalid.");
            }
            var sent = await socket.SendAsync(
                datagram,
                System.Net.Sockets.SocketFlags.None,
                cancellationToken).ConfigureAwait(false);
            // A short UDP send is treated as a failure that ends the pump.
            if (sent != datagram.Length)
            {
                throw new IOException("Incomplete local relay datagram send.");
            }
        }
    }

    public async ValueTask DisposeAsync()
        => await DisposeOwnedAsync().ConfigureAwait(false);

    private async ValueTask DisposeOwnedAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Cancelling first stops the running loops before the socket and relay they use are
        // disposed.
        lifetime.Cancel();
        socket.Dispose();
        await relay.DisposeAsync().ConfigureAwait(false);
        lifetime.Dispose();
    }
}
