/*
 * Moves a WireGuard peer onto a relay UDP endpoint, proves a new handshake arrives there, watches
 * that handshake for the life of a lease, and puts the peer's earlier endpoint back.
 * ActivateRelayEndpointAsync snapshots the current peer state, writes the relay endpoint, polls
 * for a newer handshake, and rolls back through RestoreExactAsync on any error. Both MonitorAsync
 * overloads feed MonitorCoreAsync, which differ only in whether the expiry is fixed or re-read
 * from a renewable deadline. Restoration only rewrites the peer while it still shows the endpoint
 * this class wrote. Time and sleeping come from injectable delegates, so every deadline here
 * follows the supplied clock.
 */
using System.Net;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed class WireGuardRelayUdpEndpointCoordinator :
    IWireGuardRelayUdpEndpointCoordinator,
    IWireGuardRelayUdpHealthMonitor
{
    /// <summary>
    /// Every read and write of peer state goes through this tool; the class keeps no peer state of
    /// its own between calls.
    /// </summary>
    private readonly IWireGuardEndpointTool tool;
    /// <summary>
    /// Source of "now" for all deadline and staleness checks; it must return UTC times, since
    /// MonitorCoreAsync compares them with UTC-only expiries.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<TimeSpan, CancellationToken, Task> wait;

    /// <summary>
    /// Without delegates, the real UTC clock and Task.Delay are used.
    /// </summary>
    public WireGuardRelayUdpEndpointCoordinator(
        IWireGuardEndpointTool tool,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.tool = tool;
        this.clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.wait = delay ?? Task.Delay;
    }

    /// <summary>
    /// The expiry is captured once, so monitoring ends at that fixed instant.
    /// </summary>
    public Task MonitorAsync(
        string? tunnelName,
        string? peerPublicKey,
        WireGuardEndpointObservation activation,
        DateTimeOffset expiresAt,
        CancellationToken cancellation) =>
        MonitorCoreAsync(
            tunnelName,
            peerPublicKey,
            activation,
            () => expiresAt,
            cancellation);

    /// <summary>
    /// The linked token makes revoking the authority stop monitoring; ExpiresAt is re-read on every
    /// pass, so a renewed lease keeps the loop running.
    /// </summary>
    public async Task MonitorAsync(
        string? tunnelName,
        string? peerPublicKey,
        WireGuardEndpointObservation activation,
        RenewableLeaseDeadline authority,
        CancellationToken cancellation)
    {
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation, authority.Token);
        await MonitorCoreAsync(
                tunnelName,
                peerPublicKey,
                activation,
                () => authority.ExpiresAt,
                linked.Token)
            .ConfigureAwait(false);
    }

    private async Task MonitorCoreAsync(
        string? tunnelName,
        string? peerPublicKey,
        WireGuardEndpointObservation activation,
        Func<DateTimeOffset> currentExpiry,
        CancellationToken cancellation)
    {
        DateTimeOffset now = this.clock();
        DateTimeOffset expiresAt = currentExpiry();
        // Rejects bindings whose expiry is not UTC, already past, or more than 6 minutes away (now
        // 12:00 with expiry 12:07 fails), and activations for another peer or without a handshake
        // to measure from.
        if (expiresAt.Offset != TimeSpan.Zero || expiresAt <= now ||
            expiresAt > now.AddMinutes(6) ||
            activation.PublicKey != peerPublicKey ||
            activation.LatestHandshake is null)
        {
            throw new InvalidDataException("Invalid active UDP health binding.");
        }

        while (true)
        {
            now = this.clock();
            expiresAt = currentExpiry();
            // Reaching the expiry is the normal, exception-free end of monitoring.
            if (now >= expiresAt)
            {
                return;
            }

            cancellation.ThrowIfCancellationRequested();
            using CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Each read gets at most 8 seconds through its own linked source, disposed at the end
            // of the iteration.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            WireGuardEndpointObservation? observation =
                await this.tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, deadline.Token)
                    .ConfigureAwait(false);

            // Rechecked after the read, which may take several seconds; a lease that lapsed
            // meanwhile ends quietly instead of judging the observation.
            now = this.clock();
            if (now >= expiresAt)
            {
                return;
            }

            // The peer must keep the same key and endpoint; its handshake may not vanish, move
            // back past the activation's, or sit more than a minute ahead of now.
            if (observation is null ||
                observation.PublicKey != peerPublicKey ||
                !observation.Endpoint.Equals(activation.Endpoint) ||
                observation.LatestHandshake is null ||
                observation.LatestHandshake < activation.LatestHandshake ||
                observation.LatestHandshake > now.AddMinutes(1))
            {
                throw new InvalidDataException("Active UDP peer ownership or handshake changed.");
            }

            // Handshakes older than 3 minutes count as stale: now 12:05:00 with a handshake at
            // 12:01:30 is 3.5 minutes and throws.
            if (now - observation.LatestHandshake.Value > TimeSpan.FromMinutes(3))
            {
                throw new TimeoutException("Active UDP WireGuard handshake became stale.");
            }

            // Sleeps 5 seconds or the time left, whichever is shorter; with 2 seconds left it
            // sleeps 2 seconds, then the loop ends.
            await this.wait(
                    TimeSpan.FromTicks(Math.Min(TimeSpan.FromSeconds(5).Ticks, (expiresAt - now).Ticks)),
                    cancellation)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the original and active observations only after a handshake newer than the original
    /// is seen through the relay; on any failure the peer is restored before the error propagates.
    /// </summary>
    public async Task<WireGuardRelayEndpointActivation> ActivateRelayEndpointAsync(
        string? tunnelName,
        string? peerPublicKey,
        IPEndPoint? relayEndpoint,
        int rollbackKeepaliveSeconds,
        TimeSpan handshakeTimeout,
        TimeSpan pollInterval,
        CancellationToken cancellation)
    {
        // Checked before any tool call: the relay must pass ValidRemote, the keepalive must fit
        // 0–65535, the handshake wait 1–10 s, and polling 50 ms–1 s.
        if (!ValidRemote(relayEndpoint) ||
            rollbackKeepaliveSeconds < 0 ||
            rollbackKeepaliveSeconds > 65535 ||
            handshakeTimeout < TimeSpan.FromSeconds(1) ||
            handshakeTimeout > TimeSpan.FromSeconds(10) ||
            pollInterval < TimeSpan.FromMilliseconds(50) ||
            pollInterval > TimeSpan.FromSeconds(1))
        {
            throw new ArgumentException("Invalid WireGuard relay endpoint transition.");
        }

        // This snapshot is both the rollback target and the baseline a new handshake must beat.
        WireGuardEndpointObservation original =
            await this.tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation)
                .ConfigureAwait(false) ??
            throw new InvalidDataException("WireGuard peer is absent.");
        // Refused before anything is written, so this path needs no rollback.
        if (original.Endpoint.Equals(relayEndpoint))
        {
            throw new InvalidDataException("WireGuard peer is already bound to the relay.");
        }

        try
        {
            // Keepalive 1 during probing, so traffic flows to the relay every second while
            // waiting.
            await this.tool.SetPeerEndpointAsync(
                    tunnelName,
                    peerPublicKey,
                    relayEndpoint!,
                    1,
                    cancellation)
                .ConfigureAwait(false);
            // The shared helper is called before polling; the handshake deadline below starts only
            // after it returns.
            await WireGuardRelayEndpointCoordinator.StimulateHandshakeAsync(
                    this.tool,
                    tunnelName,
                    peerPublicKey,
                    cancellation)
                .ConfigureAwait(false);

            DateTimeOffset deadline = this.clock().Add(handshakeTimeout);
            while (true)
            {
                WireGuardEndpointObservation observed =
                    await this.tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation)
                        .ConfigureAwait(false) ??
                    throw new InvalidDataException("WireGuard peer disappeared.");
                // If the endpoint changes while polling, the peer is no longer on the relay and
                // the catch path rolls back.
                if (!observed.Endpoint.Equals(relayEndpoint))
                {
                    throw new InvalidDataException("WireGuard relay endpoint verification failed.");
                }

                // Success needs a handshake strictly newer than the original; if the original had
                // none, any handshake counts. Original 12:00:00 and observed 12:00:03 succeeds.
                if (observed.LatestHandshake is not null &&
                    (original.LatestHandshake is null ||
                        observed.LatestHandshake > original.LatestHandshake))
                {
                    // After the handshake, keepalive drops from 1 to 25 seconds.
                    await this.tool.SetPeerEndpointAsync(
                            tunnelName,
                            peerPublicKey,
                            relayEndpoint!,
                            25,
                            cancellation)
                        .ConfigureAwait(false);
                    // A re-read after the keepalive change confirms the relay endpoint survived it
                    // and the handshake did not fall back.
                    WireGuardEndpointObservation? active =
                        await this.tool.ReadPeerEndpointAsync(tunnelName, peerPublicKey, cancellation)
                            .ConfigureAwait(false);
                    if (active is null || !active.Endpoint.Equals(relayEndpoint) ||
                        active.LatestHandshake < observed.LatestHandshake)
                    {
                        throw new InvalidDataException(
                            "WireGuard active relay endpoint verification failed.");
                    }

                    // Callers keep this pair; RestoreAsync needs both halves.
                    return new WireGuardRelayEndpointActivation(original, active);
                }

                DateTimeOffset now = this.clock();
                if (now >= deadline)
                {
                    throw new TimeoutException("WireGuard relay handshake timed out.");
                }

                // Waits one poll interval, trimmed to the time left: 200 ms polling with 120 ms
                // left waits 120 ms.
                await this.wait(
                        TimeSpan.FromTicks(Math.Min(pollInterval.Ticks, (deadline - now).Ticks)),
                        cancellation)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception transitionError)
        {
            // Every error, cancellation included, triggers rollback with the caller's keepalive
            // and the relay endpoint as the owned one.
            try
            {
                await RestoreExactAsync(
                        tunnelName,
                        peerPublicKey,
                        original,
                        relayEndpoint!,
                        rollbackKeepaliveSeconds)
                    .ConfigureAwait(false);
            }
            catch (Exception rollbackError)
            {
                // Both failures are kept, so the activation error is not hidden by the rollback
                // error.
                throw new AggregateException(
                    "Relay endpoint activation and rollback failed.",
                    transitionError,
                    rollbackError);
            }

            // A successful rollback rethrows the activation error unchanged.
            throw;
        }
    }

    /// <summary>
    /// The active endpoint is taken as the owned one, so this also undoes endpoints replaced after
    /// the relay activation.
    /// </summary>
    public Task RestoreAsync(
        string? tunnelName,
        string? peerPublicKey,
        WireGuardRelayEndpointActivation activation,
        int keepaliveSeconds) =>
        RestoreExactAsync(
            tunnelName,
            peerPublicKey,
            activation.Original,
            activation.Active.Endpoint,
            keepaliveSeconds);

    /// <summary>
    /// All calls use CancellationToken.None, so cleanup still runs after the caller's token has
    /// fired.
    /// </summary>
    private async Task RestoreExactAsync(
        string? tunnelName,
        string? peerPublicKey,
        WireGuardEndpointObservation original,
        IPEndPoint ownedEndpoint,
        int keepaliveSeconds)
    {
        WireGuardEndpointObservation active =
            await this.tool.ReadPeerEndpointAsync(
                    tunnelName,
                    peerPublicKey,
                    CancellationToken.None)
                .ConfigureAwait(false) ??
            throw new InvalidDataException("WireGuard peer disappeared before relay cleanup.");
        // A peer already back on the original endpoint needs no write, so repeating a restore is
        // harmless.
        if (active.Endpoint.Equals(original.Endpoint))
        {
            return;
        }

        // Any third endpoint belongs to someone else and is not overwritten.
        if (!active.Endpoint.Equals(ownedEndpoint))
        {
            throw new InvalidDataException("WireGuard relay endpoint ownership was lost.");
        }

        await this.tool.SetPeerEndpointAsync(
                tunnelName,
                peerPublicKey,
                original.Endpoint,
                keepaliveSeconds,
                CancellationToken.None)
            .ConfigureAwait(false);
        WireGuardEndpointObservation? restored =
            await this.tool.ReadPeerEndpointAsync(
                    tunnelName,
                    peerPublicKey,
                    CancellationToken.None)
                .ConfigureAwait(false);
        // The write is only trusted once a fresh read shows the original endpoint.
        if (restored is null || !restored.Endpoint.Equals(original.Endpoint))
        {
            throw new InvalidDataException("WireGuard relay endpoint restoration failed.");
        }
    }

    private static bool ValidRemote(IPEndPoint? endpoint) =>
        endpoint is not null &&
        endpoint.Port is >= 1024 and <= 65535 &&
        !IPAddress.IsLoopback(endpoint.Address) &&
        !endpoint.Address.Equals(IPAddress.Any) &&
        !endpoint.Address.Equals(IPAddress.IPv6Any) &&
        !endpoint.Address.IsIPv6Multicast &&
        (endpoint.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            endpoint.Address.GetAddressBytes()[0] < 224);
}
