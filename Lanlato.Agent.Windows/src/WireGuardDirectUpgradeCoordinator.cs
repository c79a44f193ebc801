/*
 * Tries to move a WireGuard peer from a relay endpoint to a direct endpoint, keeping the switch
 * only when the peer proves reachable there. TryUpgradeAsync confirms the peer is still on the
 * relay, points it at the direct endpoint, then polls until a newer handshake appears and, when
 * transfer counters are reported, both counters have grown. Success returns a new activation that
 * keeps the original; timeout restores the relay and returns the input activation; any error after
 * the switch also restores the relay and rethrows. The clock and delay are injectable, so polling
 * does not have to depend on real time.
 */
using System.Net;
using System.Net.Sockets;

namespace Lanlato.Agent.Windows;

public sealed class WireGuardDirectUpgradeCoordinator
    : IWireGuardDirectUpgradeCoordinator
{
    private readonly IWireGuardEndpointTool tool;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<TimeSpan, CancellationToken, Task> wait;

    public WireGuardDirectUpgradeCoordinator(
        IWireGuardEndpointTool tool,
        Func<DateTimeOffset> utcNow = null,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        this.tool = tool;
        // Defaults are the UTC system clock and Task.Delay.
        clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        wait = delay ?? Task.Delay;
    }

    public async Task<WireGuardRelayEndpointActivation> TryUpgradeAsync(
        string tunnelName,
        string peerPublicKey,
        WireGuardRelayEndpointActivation relayActivation,
        IPEndPoint directEndpoint,
        TimeSpan handshakeTimeout,
        TimeSpan pollInterval,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(relayActivation);
        // Timeout must be 250 ms–3 s and poll interval 50 ms–1 s; a direct endpoint equal to the
        // relay endpoint is rejected because nothing would change.
        if (!ValidRemote(directEndpoint) ||
            directEndpoint.Equals(relayActivation.Active.Endpoint) ||
            handshakeTimeout < TimeSpan.FromMilliseconds(250) ||
            handshakeTimeout > TimeSpan.FromSeconds(3) ||
            pollInterval < TimeSpan.FromMilliseconds(50) ||
            pollInterval > TimeSpan.FromSeconds(1))
        {
            throw new ArgumentException("Invalid WireGuard direct-upgrade probe.");
        }

        WireGuardEndpointObservation current = await tool.ReadPeerEndpointAsync(
            tunnelName, peerPublicKey, cancellation).ConfigureAwait(false) ??
            throw new InvalidDataException("WireGuard peer is absent.");
        // Received and transmitted counters must be both present or both absent.
        if (current.PublicKey != peerPublicKey ||
            current.ReceivedBytes.HasValue != current.TransmittedBytes.HasValue)
        {
            throw new InvalidDataException("WireGuard peer observation binding rejected.");
        }
        bool countersAvailable = current.ReceivedBytes.HasValue;
        // The peer must still be on the relay endpoint; only when counters are available is a peer
        // already on the direct endpoint also accepted.
        if (!current.Endpoint.Equals(relayActivation.Active.Endpoint) &&
            (!countersAvailable || !current.Endpoint.Equals(directEndpoint)))
        {
            throw new InvalidDataException(
                "WireGuard relay endpoint ownership was lost.");
        }

        // Set only after the endpoint has been written, so the catch filter rolls back only when
        // there is something to undo.
        bool changed = false;
        try
        {
            // A 1 s keepalive keeps packets flowing so both counters can rise within the short
            // timeout; without counters the standard 25 s is used.
            await tool.SetPeerEndpointAsync(
                tunnelName, peerPublicKey, directEndpoint,
                persistentKeepaliveSeconds: countersAvailable ? 1 : 25, cancellation)
                .ConfigureAwait(false);
            changed = true;
            // Without any prior handshake a handshake is prompted explicitly, since no earlier
            // session exists to trigger one.
            if (current.LatestHandshake is null)
            {
                await WireGuardRelayEndpointCoordinator.StimulateHandshakeAsync(
                    tool, tunnelName, peerPublicKey, cancellation)
                    .ConfigureAwait(false);
            }

            DateTimeOffset deadline = clock().Add(handshakeTimeout);
            while (true)
            {
                WireGuardEndpointObservation observed = await tool.ReadPeerEndpointAsync(
                    tunnelName, peerPublicKey, cancellation).ConfigureAwait(false) ??
                    throw new InvalidDataException("WireGuard peer disappeared.");
                // An endpoint changed by anything else raises an error, which triggers rollback
                // through the catch below.
                if (observed.PublicKey != peerPublicKey ||
                    !observed.Endpoint.Equals(directEndpoint))
                {
                    throw new InvalidDataException(
                        "WireGuard direct endpoint verification failed.");
                }
                if (countersAvailable)
                {
                    // Counters must not vanish or go backwards relative to the pre-switch reading.
                    if (observed.ReceivedBytes is null ||
                        observed.TransmittedBytes is null ||
                        observed.ReceivedBytes < current.ReceivedBytes ||
                        observed.TransmittedBytes < current.TransmittedBytes)
                    {
                        throw new InvalidDataException(
                            "WireGuard transfer counter continuity was lost.");
                    }
                }
                // The handshake must be newer than both the pre-switch reading and the relay
                // activation's own; relay 10:00:05, current 10:00:07, observed 10:00:07 fails,
                // observed 10:00:08 passes.
                bool directHandshake =
                    observed.LatestHandshake is { } latestHandshake &&
                    (current.LatestHandshake is null ||
                        latestHandshake > current.LatestHandshake.Value) &&
                    (relayActivation.Active.LatestHandshake is null ||
                        latestHandshake > relayActivation.Active.LatestHandshake.Value);
                // Both directions must grow; without counters the handshake alone decides.
                bool directCounters = !countersAvailable ||
                    (observed.ReceivedBytes > current.ReceivedBytes &&
                        observed.TransmittedBytes > current.TransmittedBytes);
                if (directHandshake && directCounters)
                {
                    if (countersAvailable)
                    {
                        // The keepalive goes back to 25 s, and a fresh read confirms the endpoint
                        // held and the counters did not reset.
                        await tool.SetPeerEndpointAsync(
                            tunnelName, peerPublicKey, directEndpoint,
                            persistentKeepaliveSeconds: 25, cancellation)
                            .ConfigureAwait(false);
                        WireGuardEndpointObservation confirmed =
                            await tool.ReadPeerEndpointAsync(
                                tunnelName, peerPublicKey, cancellation)
                                .ConfigureAwait(false);
                        if (confirmed is null ||
                            confirmed.PublicKey != peerPublicKey ||
                            !confirmed.Endpoint.Equals(directEndpoint) ||
                            confirmed.ReceivedBytes is null ||
                            confirmed.TransmittedBytes is null ||
                            confirmed.ReceivedBytes < observed.ReceivedBytes ||
                            confirmed.TransmittedBytes < observed.TransmittedBytes)
                        {
                            throw new InvalidDataException(
                                "WireGuard direct path changed during confirmation.");
                        }
                        observed = confirmed;
                    }
                    // The original activation is carried forward, with the direct observation as
                    // the active one.
                    return new WireGuardRelayEndpointActivation(
                        relayActivation.Original, observed);
                }
                DateTimeOffset now = clock();
                if (now >= deadline)
                {
                    // On timeout the relay is restored and the input activation is returned
                    // unchanged, not an error.
                    await RestoreRelayAsync(
                        tunnelName, peerPublicKey, directEndpoint,
                        relayActivation.Active.Endpoint).ConfigureAwait(false);
                    return relayActivation;
                }
                // Sleeps the shorter of the poll interval and the time left; 200 ms interval with
                // 120 ms left waits 120 ms.
                await wait(TimeSpan.FromTicks(Math.Min(
                        pollInterval.Ticks, (deadline - now).Ticks)),
                    cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception probeError) when (changed)
        {
            // Cancellation also lands here; a failed rollback is reported together with the probe
            // error, otherwise the probe error is rethrown as is.
            try
            {
                await RestoreRelayAsync(
                    tunnelName, peerPublicKey, directEndpoint,
                    relayActivation.Active.Endpoint).ConfigureAwait(false);
            }
            catch (Exception rollback)
            {
                throw new AggregateException(
                    "Direct probe and relay rollback failed.",
                    probeError, rollback);
            }
            throw;
        }
    }

    /// <summary>
    /// Ignores cancellation so rollback always completes; returns early if the peer is already on
    /// the relay and refuses to overwrite an endpoint that is neither relay nor the probed direct
    /// one.
    /// </summary>
    private async Task RestoreRelayAsync(
        string tunnelName, string peerPublicKey, IPEndPoint ownedDirectEndpoint,
        IPEndPoint relayEndpoint)
    {
        WireGuardEndpointObservation current =
            await tool.ReadPeerEndpointAsync(
                tunnelName, peerPublicKey, CancellationToken.None)
                .ConfigureAwait(false) ??
            throw new InvalidDataException("WireGuard peer disappeared during direct rollback.");
        if (current.PublicKey != peerPublicKey)
        {
            throw new InvalidDataException("WireGuard rollback peer binding rejected.");
        }
        if (current.Endpoint.Equals(relayEndpoint)) { return; }
        if (!current.Endpoint.Equals(ownedDirectEndpoint))
        {
            throw new InvalidDataException(
                "WireGuard direct endpoint ownership was lost.");
        }
        await tool.SetPeerEndpointAsync(
            tunnelName, peerPublicKey, relayEndpoint,
            persistentKeepaliveSeconds: 25, CancellationToken.None).ConfigureAwait(false);
        // The write is confirmed by re-reading; an absent peer or a different endpoint counts as
        // failure.
        WireGuardEndpointObservation result =
            await tool.ReadPeerEndpointAsync(
                tunnelName, peerPublicKey, CancellationToken.None)
                .ConfigureAwait(false);
        if (result is null ||
            result.PublicKey != peerPublicKey ||
            !result.Endpoint.Equals(relayEndpoint))
        {
            throw new InvalidDataException(
                "WireGuard relay endpoint restoration failed.");
        }
    }

    /// <summary>
    /// Rejects null, out-of-range ports, loopback, unspecified addresses, IPv6 multicast and
    /// link-local, and for IPv4 a first octet of 0 or at least 224 and the 169.254/16 range.
    /// </summary>
    private static bool ValidRemote(IPEndPoint endpoint)
    {
        if (endpoint is null || endpoint.Port is < 1 or > 65535 ||
            IPAddress.IsLoopback(endpoint.Address) ||
            endpoint.Address.Equals(IPAddress.Any) ||
            endpoint.Address.Equals(IPAddress.IPv6Any) ||
            endpoint.Address.IsIPv6Multicast ||
            endpoint.Address.IsIPv6LinkLocal)
        {
            return false;
        }
        byte[] bytes = endpoint.Address.GetAddressBytes();
        if (endpoint.Address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte first = bytes[0];
            return first is not 0 and < 224 &&
                !(bytes[0] == 169 && bytes[1] == 254);
        }
        return true;
    }
}
