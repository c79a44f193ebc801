/*
 * Drives the relay session coordinator with a recording connector and a fake pump. The first test
 * checks that a session moves the peer onto the loopback shim, reports why it ended, restores the
 * original endpoint exactly once and disposes the pump. The second test checks that an expiry
 * beyond the six-minute cap is refused before any connection is attempted.
 */
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

public sealed class WireGuardRelaySessionCoordinatorTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly IPEndPoint Original = new(IPAddress.Parse("192.0.2.10"), 51820);
    /// <summary>
    /// Loopback port the fake pump reports as its local endpoint; the peer should point here while
    /// the session is live.
    /// </summary>
    private static readonly IPEndPoint Shim = new(IPAddress.Loopback, 40000);

    [Theory]
    [InlineData(false)] // the pump runs out at the session expiry
    [InlineData(true)]  // the caller stops the session once it is active
    public async Task SessionMovesPeerOntoShimAndRestoresItOnce(bool cancel)
    {
        var tool = new FakeEndpointTool("peer", Original);
        var connector = new Connector();
        // With hold the pump waits until cancelled, so the caller ends the session; without it the
        // pump returns at once, and the test expects that to be reported as expiry.
        var pumps = new PumpFactory(hold: cancel);
        var coordinator = new WireGuardRelaySessionCoordinator(connector, pumps,
            new WireGuardRelayEndpointCoordinator(tool, () => Now, (_, _) => Task.CompletedTask), () => Now);
        using var stop = new CancellationTokenSource();
        // Captured inside Activated to prove the peer already points at the shim when the callback
        // runs.
        IPEndPoint? seenAtActivation = null;
        // Six minutes ahead is the cap of every relay session, so it must be accepted.
        var plan = new WireGuardRelaySessionPlan("office", "peer", 51820, "relay.example", 443, "ticket", "client",
            Now.AddMinutes(6), 0, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(50),
            Activated: () => { seenAtActivation = tool.Endpoint; if (cancel) stop.Cancel(); return Task.CompletedTask; });

        var outcome = await coordinator.RunAsync(plan, stop.Token);

        Assert.Equal(cancel ? WireGuardRelaySessionEndReason.Cancelled : WireGuardRelaySessionEndReason.Expired, outcome.Reason);
        Assert.Equal(("ticket", "client", Now.AddMinutes(6)), connector.Seen);
        Assert.Equal(Shim, seenAtActivation);
        Assert.Equal(Shim, outcome.Endpoint.Active.Endpoint);
        Assert.Equal(Original, tool.Endpoint);
        // Original is written exactly once, as the single restore, whether the session expired or
        // was cancelled.
        Assert.Single(tool.Sets, Original.Equals);
        // The pump is disposed on both paths, including the cancelled one.
        Assert.True(pumps.Pump!.Disposed);
    }

    [Fact]
    public async Task SessionPastTheSixMinuteCapIsRefusedBeforeConnecting()
    {
        var connector = new Connector();
        var coordinator = new WireGuardRelaySessionCoordinator(connector, new PumpFactory(false),
            new WireGuardRelayEndpointCoordinator(new FakeEndpointTool("peer", Original)), () => Now);
        // One second over the cap is enough for the plan to be refused.
        var plan = new WireGuardRelaySessionPlan("office", "peer", 51820, "relay.example", 443, "ticket", "client",
            Now.AddMinutes(6).AddSeconds(1), 0, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(50));

        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.RunAsync(plan));
        // Seen stays null, proving the check runs before ConnectAsync.
        Assert.Null(connector.Seen);
    }

    private sealed class Connector : IRelayStreamConnector
    {
        public (string, string, DateTimeOffset)? Seen;

        public Task<RelayDatagramConnection> ConnectAsync(string relayHost, int relayPort, string ticket,
            string expectedRole, DateTimeOffset expectedSessionExpiresAt, DateTimeOffset now,
            CancellationToken cancellationToken, RenewableLeaseDeadline? authority = null)
        {
            Seen = (ticket, expectedRole, expectedSessionExpiresAt);
            // The binding echoes the requested role and expiry, so it always matches the plan.
            return Task.FromResult(new RelayDatagramConnection(new NullDatagramStream(),
                new RelayStreamBinding(expectedRole, expectedSessionExpiresAt)));
        }
    }

    private sealed class PumpFactory(bool hold) : IRelayLoopbackDatagramPumpFactory
    {
        /// <summary>
        /// Holds the last pump created so the test can check its disposal.
        /// </summary>
        public Pump? Pump;
        public IRelayLoopbackDatagramPump Create(int wireGuardListenPort, IRelayDatagramStream stream) => Pump = new Pump(hold);
    }

    private sealed class Pump(bool hold) : IRelayLoopbackDatagramPump
    {
        public bool Disposed;
        public IPEndPoint LocalEndpoint => Shim;
        public Task RunAsync(DateTimeOffset sessionExpiresAt, DateTimeOffset now, CancellationToken cancellationToken = default) =>
            hold ? Task.Delay(Timeout.Infinite, cancellationToken) : Task.CompletedTask;
        public ValueTask DisposeAsync() { Disposed = true; return default; }
    }
}
