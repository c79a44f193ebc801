/*
 * Fakes shared by the WireGuard tests: an endpoint tool that keeps one peer's endpoint and
 * handshake in fields, and a relay stream that sends nowhere and never receives.
 */
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

/// <summary>
/// One peer's endpoint in memory. With Handshakes, every endpoint change is answered by a newer
/// handshake, as a live peer behind the new endpoint would.
/// </summary>
internal sealed class FakeEndpointTool(string key, IPEndPoint start) : IWireGuardEndpointTool
{
    public IPEndPoint Endpoint = start;
    /// <summary>
    /// Starts at the Unix epoch so each answered set yields a later time; a null handshake stays
    /// null because of the null-conditional call below.
    /// </summary>
    public DateTimeOffset? Handshake = DateTimeOffset.UnixEpoch;
    public bool Handshakes = true;
    /// <summary>
    /// Every endpoint passed to SetPeerEndpointAsync, in call order, for tests that assert the
    /// write sequence.
    /// </summary>
    public readonly List<IPEndPoint> Sets = [];

    public Task SetPeerEndpointAsync(string tunnelName, string publicKey, IPEndPoint endpoint,
        int persistentKeepaliveSeconds, CancellationToken cancellation)
    {
        Sets.Add(endpoint);
        Endpoint = endpoint;
        if (Handshakes) Handshake = Handshake?.AddSeconds(1);
        return Task.CompletedTask;
    }

    public Task<WireGuardEndpointObservation> ReadPeerEndpointAsync(string tunnelName, string publicKey,
        CancellationToken cancellation) => Task.FromResult(new WireGuardEndpointObservation(key, Endpoint, Handshake));
}

internal sealed class NullDatagramStream : IRelayDatagramStream
{
    public Task SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Never yields a datagram; the task only finishes once the token is cancelled.
    /// </summary>
    public Task<byte[]> ReceiveAsync(CancellationToken cancellationToken = default) =>
        Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => Array.Empty<byte>(), cancellationToken);
    public ValueTask DisposeAsync() => default;
}
