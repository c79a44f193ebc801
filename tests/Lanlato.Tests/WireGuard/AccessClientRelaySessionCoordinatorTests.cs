/*
 * One test checks that the relay coordinator falls back to the stream relay when the UDP runner
 * fails before the session is ready. The fallback run uses a freshly requested connectivity
 * response, and disposing the handle removes the WireGuard peer and the route that were installed.
 * Api numbers its responses and tickets by call count, Peers and Routes each hold the single peer
 * or route in place, and StreamRunner signals activation and then waits until it is cancelled.
 */
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

public sealed class AccessClientRelaySessionCoordinatorTests
{
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private const string Route = "10.1.2.3/32";

    [Fact]
    public async Task UdpFailingBeforeReadyFallsBackToStreamAndCleansUp()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Sub-second ticks are removed, so 12:00:00.750 becomes 12:00:00 and every time derived
        // from now is in whole seconds.
        now = new(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        Guid resource = Guid.NewGuid(), grant = Guid.NewGuid(), lease = Guid.NewGuid();
        var session = AccessConnectionSession.Begin(resource, Guid.NewGuid(), 1, Sid);
        session.ApplyGrant(new AccessGrantResponse(grant, lease, resource, "active", now, now.AddMinutes(10),
            now.AddMinutes(5), true, "10.1.2.3", 3389), 1, Sid, now);
        var api = new Api(now, grant, lease);
        var peers = new Peers();
        var routes = new Routes();
        var stream = new StreamRunner();
        // The same proof is queued twice, one for each connectivity request the fallback makes.
        var proof = new AccessGrantStateRequest(Guid.NewGuid(), Guid.NewGuid(), now, "nonce", "signature", lease);
        var coordinator = new AccessClientRelaySessionCoordinator(api,
            new AccessQueuedConnectivityProofSource([proof, proof]), peers,
            new FakeEndpointTool("peer", new IPEndPoint(IPAddress.Loopback, 9)), new FailingUdp(), stream,
            "office", 51820, routes);

        var handle = await coordinator.StartAsync(session);

        Assert.Equal("relay", handle.Path);
        // The stream run takes the refreshed response, since the UDP one spent its ticket.
        Assert.Equal(2, api.Calls);
        // ticket-2 comes from the second API call, whose relay offers only tcp.
        Assert.Equal("ticket-2", stream.Plan!.Ticket);
        Assert.Equal("peer", peers.Key);
        Assert.Equal([Route], peers.AllowedRoutes);
        Assert.NotNull(routes.Route);
        await handle.DisposeAsync();
        Assert.Null(peers.Key);
        Assert.Null(routes.Route);
    }

    private sealed class Api(DateTimeOffset now, Guid grant, Guid lease) : IAccessConnectivityApi
    {
        public int Calls;

        public Task<AccessConnectivityResponse> RequestConnectivityAsync(Guid grantId, AccessGrantStateRequest request,
            DateTimeOffset maximumSessionExpiry, CancellationToken cancellationToken = default)
        {
            Calls++;
            // The first response offers udp and tcp, and later ones tcp only; each ticket is
            // numbered by the call that returned it.
            return Task.FromResult(new AccessConnectivityResponse(Guid.NewGuid(), grant, lease, "active", now.AddMinutes(5),
                "peer", "sha", "100.64.0.2/32", "", new AccessRelayEndpointResponse(Guid.NewGuid(), "eu", "relay.example", 443,
                    Calls == 1 ? ["udp", "tcp"] : ["tcp"], "ticket-" + Calls, now.AddMinutes(1)),
                false, [], new AccessConnectivityProbeResponse(["udp", "tcp"], 0, 0, 25, 2000)));
        }
    }

    private sealed class FailingUdp : IWireGuardRelayUdpSessionRunner
    {
        /// <summary>
        /// Every UDP run fails with an IOException before signalling activation.
        /// </summary>
        public Task<WireGuardRelaySessionOutcome> RunAsync(WireGuardRelayUdpSessionPlan plan,
            CancellationToken cancellation = default) => Task.FromException<WireGuardRelaySessionOutcome>(new IOException("bind"));
    }

    private sealed class StreamRunner : IWireGuardRelaySessionRunner
    {
        public WireGuardRelaySessionPlan? Plan;

        public async Task<WireGuardRelaySessionOutcome> RunAsync(WireGuardRelaySessionPlan plan,
            CancellationToken cancellationToken = default)
        {
            Plan = plan;
            // Activation is signalled first, and the runner then waits until its token is
            // cancelled; that wait ends in a TaskCanceledException, so the throw after it is never
            // reached.
            await plan.Activated!();
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }
    }

    private sealed class Peers : IWireGuardPeerTool
    {
        public string? Key;
        public string[] AllowedRoutes = [];

        public Task SetPeerAsync(string tunnelName, string publicKey, IReadOnlyCollection<string> allowedHostRoutes,
            CancellationToken cancellation) { Key = publicKey; AllowedRoutes = [.. allowedHostRoutes]; return Task.CompletedTask; }

        public Task RemovePeerAsync(string tunnelName, string publicKey, CancellationToken cancellation)
        { Key = null; return Task.CompletedTask; }

        /// <summary>
        /// The observation mirrors the current peer: empty after removal, otherwise the key with
        /// its allowed routes.
        /// </summary>
        public Task<WireGuardPeerObservation[]> ReadAllowedIpsAsync(string tunnelName, CancellationToken cancellation) =>
            Task.FromResult(Key is null ? Array.Empty<WireGuardPeerObservation>() : [new(Key, AllowedRoutes)]);
    }

    private sealed class Routes : IAccessRouteAdapter
    {
        public AccessWindowsRoute? Route;
        /// <summary>
        /// Read reports no route once Delete has cleared it, and otherwise echoes the stored
        /// prefix, alias and metric.
        /// </summary>
        public AccessRouteObservation? Read(AccessWindowsRoute route) => Route is null ? null :
            new(Route.DestinationPrefix, Route.InterfaceAlias, 7, "0.0.0.0", Route.Metric, 3, false, false, false, false);
        public void Add(AccessWindowsRoute route) => Route = route;
        public void Delete(AccessWindowsRoute route) => Route = null;
    }
}
