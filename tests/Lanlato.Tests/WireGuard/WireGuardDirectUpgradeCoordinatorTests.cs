/*
 * Checks that the direct upgrade keeps a direct endpoint only when the fake answers the switch
 * with a newer handshake, and otherwise writes the relay endpoint back. The injected delay only
 * advances the fake clock, so the three-second timeout passes without real waiting.
 */
using System.Net;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

public sealed class WireGuardDirectUpgradeCoordinatorTests
{
    [Theory]
    [InlineData(true)]  // a fresh handshake over the direct endpoint keeps it
    [InlineData(false)] // no handshake before the timeout puts the relay back
    public async Task DirectEndpointIsKeptOnlyAfterAFreshHandshake(bool handshakes)
    {
        var relay = new IPEndPoint(IPAddress.Parse("198.51.100.7"), 443);
        var direct = new IPEndPoint(IPAddress.Parse("203.0.113.9"), 51820);
        var tool = new FakeEndpointTool("peer", relay) { Handshakes = handshakes };
        var now = new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
        // Each 100 ms poll moves now forward, so about thirty polls reach the 3 s timeout.
        var coordinator = new WireGuardDirectUpgradeCoordinator(tool, () => now,
            (delay, _) => { now += delay; return Task.CompletedTask; });
        var observed = new WireGuardEndpointObservation("peer", relay, tool.Handshake);
        var relayActivation = new WireGuardRelayEndpointActivation(observed, observed);

        var result = await coordinator.TryUpgradeAsync("office", "peer", relayActivation, direct,
            TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(100), CancellationToken.None);

        Assert.Same(observed, result!.Original);
        Assert.Equal(handshakes ? direct : relay, result.Active.Endpoint);
        Assert.Equal(handshakes ? direct : relay, tool.Endpoint);
        // Without a handshake the relay is written back after the direct attempt, so two writes
        // are recorded.
        Assert.Equal(handshakes ? [direct] : [direct, relay], tool.Sets);
    }
}
