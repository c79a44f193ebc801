/*
 * Moves one WireGuard peer's endpoint onto a loopback shim and back through an injected endpoint
 * tool. Activation takes a baseline and points the peer at the shim with a 1-second keepalive. It
 * then nudges a handshake and polls until one newer than the baseline appears, after which it
 * raises the keepalive. Any activation failure restores and re-checks the baseline endpoint.
 * RestoreAsync later undoes a returned activation, but only while the peer still sits on the shim
 * that activation set.
 */
using System.Net;
using System.Net.Sockets;

namespace Lanlato.Agent.Windows;

public sealed class WireGuardRelayEndpointCoordinator : IWireGuardRelayEndpointCoordinator
{
    readonly IWireGuardEndpointTool tool;
    readonly Func<DateTimeOffset> clock;
    readonly Func<TimeSpan, CancellationToken, Task> wait;

    public WireGuardRelayEndpointCoordinator(
        IWireGuardEndpointTool tool,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.tool = tool;
        // The clock and delay can be injected so the deadline and polling run without real time;
        // they default to UTC now and Task.Delay.
        clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        wait = delay ?? Task.Delay;
    }

    /// <summary>
    /// A null read means the tunnel has no such peer, so it is raised as an error and no caller
    /// holds a null baseline.
    /// </summary>
    public async Task<WireGuardEndpointObservation> ReadBaselineAsync(string tunnelName, string peerPublicKey, CancellationToken cancellation)
        => await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation).ConfigureAwait(false)
            ?? throw new InvalidDataException("WireGuard peer is absent.");

    public async Task<WireGuardRelayEndpointActivation> ActivateLoopbackShimAsync(
        string tunnelName,
        string peerPublicKey,
        IPEndPoint shimEndpoint,
        int rollbackKeepaliveSeconds,
        TimeSpan handshakeTimeout,
        TimeSpan pollInterval,
        CancellationToken cancellation = default,
        WireGuardEndpointObservation? baseline = null)
    {
        // Accepts only an IPv4 loopback shim with a valid port, a keepalive of 0 to 65535, a
        // handshake timeout of 1 to 10 seconds and a poll interval of 50 ms to 1 second.
        if (!IPAddress.IsLoopback(shimEndpoint.Address) || shimEndpoint.AddressFamily != AddressFamily.InterNetwork
            || shimEndpoint.Port is < 1 or > 65535
            || rollbackKeepaliveSeconds is < 0 or > 65535
            || handshakeTimeout < TimeSpan.FromSeconds(1) || handshakeTimeout > TimeSpan.FromSeconds(10)
            || pollInterval < TimeSpan.FromMilliseconds(50) || pollInterval > TimeSpan.FromSeconds(1))
            throw new ArgumentException("Invalid WireGuard shim transition.");
        var original = baseline ?? await ReadBaselineAsync(tunnelName, peerPublicKey, cancellation).ConfigureAwait(false);
        // A caller-supplied baseline must belong to this peer, or rollback would write another
        // peer's endpoint onto this one.
        if (original.PublicKey != peerPublicKey) throw new InvalidDataException("WireGuard baseline peer was substituted.");
        // Activating twice would record the shim itself as the original, leaving rollback and
        // restore nothing real to return to.
        if (original.Endpoint.Equals(shimEndpoint)) throw new InvalidDataException("WireGuard peer is already bound to the shim.");
        try
        {
            // A 1-second keepalive keeps traffic moving through the shim while a handshake is
            // awaited.
            await tool.SetPeerEndpointAsync(tunnelName, peerPublicKey, shimEndpoint, 1, cancellation).ConfigureAwait(false);
            await StimulateHandshakeAsync(tool, tunnelName, peerPublicKey, cancellation).ConfigureAwait(false);
            var deadline = clock().Add(handshakeTimeout);
            while (true)
            {
                var observed = await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation).ConfigureAwait(false)
                    ?? throw new InvalidDataException("WireGuard peer disappeared.");
                // If anything moves the peer off the shim while polling, activation fails and
                // rolls back.
                if (!observed.Endpoint.Equals(shimEndpoint)) throw new InvalidDataException("WireGuard shim endpoint verification failed.");
                // Needs a handshake newer than the baseline's. With no baseline handshake, any
                // handshake counts. A baseline at T passes once one at T plus 3 seconds is seen,
                // while an unchanged T keeps polling.
                if (observed.LatestHandshake is { } obtained
                    && (original.LatestHandshake is not { } previous || obtained > previous))
                {
                    // Once the shim carries a fresh handshake, the keepalive rises to 25 seconds
                    // and a new read confirms the peer is still on the shim.
                    await tool.SetPeerEndpointAsync(tunnelName, peerPublicKey, shimEndpoint, 25, cancellation).ConfigureAwait(false);
                    var active = await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation).ConfigureAwait(false);
                    if (active is null || !active.Endpoint.Equals(shimEndpoint)
                        || active.LatestHandshake < observed.LatestHandshake)
                        throw new InvalidDataException("WireGuard active relay endpoint verification failed.");
                    return new WireGuardRelayEndpointActivation(original, active);
                }
                var now = clock();
                if (now >= deadline) throw new TimeoutException("WireGuard shim handshake timed out.");
                // Never sleeps past the deadline. With a 200 ms interval and 120 ms left, it waits
                // 120 ms, and the next pass times out if no handshake came.
                await wait(TimeSpan.FromTicks(Math.Min(pollInterval.Ticks, (deadline - now).Ticks)), cancellation)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception transitionError)
        {
            try
            {
                await tool.SetPeerEndpointAsync(tunnelName, peerPublicKey, original.Endpoint,
                    rollbackKeepaliveSeconds, CancellationToken.None).ConfigureAwait(false);
                var restored = await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, CancellationToken.None)
                    .ConfigureAwait(false);
                if (restored is null || !restored.Endpoint.Equals(original.Endpoint))
                    throw new InvalidDataException("WireGuard endpoint rollback verification failed.");
            }
            catch (Exception rollbackError)
            {
                // When rollback also fails, both errors are raised together so neither is lost.
                throw new AggregateException("WireGuard shim activation and rollback failed.",
                    transitionError, rollbackError);
            }
            // After a verified rollback, the original activation error is rethrown unchanged.
            throw;
        }
    }

    // After an endpoint change, send one inert datagram to the discard port of the peer's
    // single allowed host route so that traffic for the tunnel starts a handshake.
    internal static async Task StimulateHandshakeAsync(
        IWireGuardEndpointTool endpointTool,
        string tunnelName,
        string peerPublicKey,
        CancellationToken cancellation)
    {
        // Without peer listing, no stimulus is sent and activation just waits for a handshake.
        if (endpointTool is not IWireGuardPeerTool peers) return;
        var peer = (await peers.ReadAllowedIpsAsync(tunnelName, cancellation).ConfigureAwait(false))
            .SingleOrDefault(value => value.PublicKey == peerPublicKey);
        // Only a peer with exactly one allowed host route gives an unambiguous target; otherwise
        // nothing is sent.
        if (peer is null || peer.AllowedHostRoutes.Length != 1) return;
        var route = peer.AllowedHostRoutes[0];
        var separator = route.LastIndexOf('/');
        if (separator < 1 || !IPAddress.TryParse(route[..separator], out var target)) return;
        using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        await socket.SendToAsync(new byte[] { 0 }, SocketFlags.None, new IPEndPoint(target, 9), cancellation)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Undoes an activation. It returns quietly when the peer is already back on its original
    /// endpoint, so repeated cleanup is harmless.
    /// </summary>
    public async Task RestoreAsync(string tunnelName, string peerPublicKey,
        WireGuardRelayEndpointActivation activation, int keepaliveSeconds)
    {
        ArgumentNullException.ThrowIfNull(activation);
        if (keepaliveSeconds is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(keepaliveSeconds));
        var current = await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, CancellationToken.None)
            .ConfigureAwait(false) ?? throw new InvalidDataException("WireGuard peer disappeared before relay cleanup.");
        if (current.Endpoint.Equals(activation.Original.Endpoint)) return;
        // An endpoint that is neither the original nor the shim means something else took over the
        // peer, so it is left alone and an error is raised.
        if (!current.Endpoint.Equals(activation.Active.Endpoint))
            throw new InvalidDataException("WireGuard relay endpoint ownership was lost.");
        // Writes and re-reads without cancellation so cleanup runs to completion and is confirmed.
        await tool.SetPeerEndpointAsync(tunnelName, peerPublicKey, activation.Original.Endpoint,
            keepaliveSeconds, CancellationToken.None).ConfigureAwait(false);
        var restored = await tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, CancellationToken.None)
            .ConfigureAwait(false);
        if (restored is null || !restored.Endpoint.Equals(activation.Original.Endpoint))
            throw new InvalidDataException("WireGuard relay endpoint restoration failed.");
    }
}
