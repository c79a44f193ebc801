/*
 * Tests the relay's transport pieces. A framed stream session runs over a loopback TCP pair and
 * must carry datagrams both ways while enforcing a 1600-byte limit. A shape filter lets only
 * WireGuard-sized datagram types through. A UDP direct path must complete challenge exchanges in
 * both directions before either end selects it.
 */
using System.Net;
using System.Net.Sockets;
using Lanlato.Access.Core;

namespace Lanlato.Tests.Access;

public sealed class AccessRelayTests
{
    /// <summary>
    /// Builds a type-4 datagram and marks its last byte, so a truncated copy would fail the
    /// equality check.
    /// </summary>
    private static byte[] TransportData(int length) { var datagram = new byte[length]; datagram[0] = 4; datagram[^1] = 0x5A; return datagram; }

    [Fact]
    public async Task StreamSessionsCarryFramedDatagramsAndRefuseBadFrames()
    {
        // A loopback listener on port 0 gives one connected client socket and one accepted server
        // socket, the two ends of one stream.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // Both ends share one binding, which holds a role and an expiry five minutes ahead.
        var binding = new RelayStreamBinding("client", DateTimeOffset.UtcNow.AddMinutes(5));
        await using var near = new RelayStreamSession(client.GetStream(), client, binding);
        await using var far = new RelayStreamSession(server.GetStream(), server, binding);

        var datagram = TransportData(1600);
        await near.SendAsync(datagram);
        await far.SendAsync(TransportData(32));
        Assert.Equal(datagram, await far.ReceiveAsync());
        Assert.Equal(32, (await near.ReceiveAsync()).Length);
        // A payload of 1601 bytes is refused on the sending side.
        await Assert.ThrowsAsync<InvalidDataException>(() => near.SendAsync(new byte[1601]));

        // A frame announcing more than 1600 bytes ends the stream for the reader.
        await client.GetStream().WriteAsync(new byte[] { 0x06, 0x41 });
        // The raw bytes 0x06 0x41 read as 0x0641, which is 1601, one byte over the limit, so the
        // reader refuses the frame.
        await Assert.ThrowsAsync<InvalidDataException>(() => far.ReceiveAsync());
    }

    /// <summary>
    /// Types 1, 2 and 3 pass only at lengths 148, 92 and 64, so 149 with type 1 fails. Type 4
    /// passes at 48 but fails at 40. An unknown type such as 0xF9 always fails.
    /// </summary>
    [Theory]
    [InlineData(1, 148, true)]
    [InlineData(2, 92, true)]
    [InlineData(3, 64, true)]
    [InlineData(4, 48, true)]
    [InlineData(1, 149, false)]
    [InlineData(4, 40, false)]
    [InlineData(0xF9, 52, false)]
    public void OnlyWireGuardShapedDatagramsPass(byte type, int length, bool expected)
    {
        var datagram = new byte[length];
        datagram[0] = type;
        Assert.Equal(expected, RelayStreamFraming.IsWireGuardDatagram(datagram));
    }

    [Fact]
    public void DirectPathsSelectOnlyAfterBothSidesHeardEachOther()
    {
        // A challenge signed with any other key is ignored, as the second check below shows.
        var key = new byte[32];
        key[0] = 7;
        var offer = new RelayUdpDirectOffer(new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000), key, TimeSpan.FromSeconds(1));
        // Both ends share one offer, so the same peer, key and timeout apply to each; only the
        // role differs.
        var client = new RelayUdpDirectPath(offer, "client");
        var server = new RelayUdpDirectPath(offer, "server");

        // Our own challenge reflected back is ignored, as is one signed with another key.
        Assert.Null(client.Process(client.CreateChallenge(refresh: false)));
        Assert.Null(server.Process(new RelayUdpDirectPath(new RelayUdpDirectOffer(offer.Peer, new byte[32], offer.Timeout), "client").CreateChallenge(false)));

        // This is one round trip started by the client. It is not enough for the client to select,
        // because the server has not yet confirmed the client.
        Assert.Null(client.Process(server.Process(client.CreateChallenge(false))!));
        Assert.False(client.Select());
        // The client now holds a fresh reply, so its answer tells the server it is ready.
        Assert.Null(server.Process(client.Process(server.CreateChallenge(false))!));
        Assert.True(server.Select());
        Thread.Sleep(110);
        // After a short pause, a further round started by the client lets the client select as
        // well.
        Assert.Null(client.Process(server.Process(client.CreateChallenge(false))!));
        Assert.True(client.Select());
    }
}
