using System.Security.Cryptography;

namespace Lanlato.Access.Core;

internal sealed partial class RelayUdpDirectPath
{
    /// <summary>
    /// At most one echo per 100 ms, so a flood of valid challenges cannot turn this side into a
    /// reflector. The prober sends one every 200 ms.
    /// </summary>
    private const long EchoIntervalMs = 100;

    /// <summary>
    /// Handles one control packet from the peer. Only a 52-byte packet with version 1, the peer's
    /// role (never our own, so our packets reflected back fail) and a valid HMAC counts. A
    /// challenge is answered with a reply echoing its nonce, marked ready while this side holds a
    /// fresh reply itself. A reply to the current nonce refreshes the path. Ready kinds tell that
    /// the peer can reach us too. Everything else gives null.
    /// </summary>
    internal byte[]? Process(ReadOnlySpan<byte> packet)
    {
        var peerRole = localRole == 1 ? (byte)2 : (byte)1;
        if (packet.Length != PacketLength || packet[0] != 0xF9 || packet[1] != 1 || packet[2] != peerRole) return null;
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(offer.ProbeKey.Span, packet[..HeaderLength], mac);
        if (!CryptographicOperations.FixedTimeEquals(mac, packet[HeaderLength..])) return null;
        var kind = packet[3];
        var nonce = packet.Slice(4, 16);
        lock (gate)
        {
            var now = Environment.TickCount64;
            if (kind is Challenge or ReadyChallenge)
            {
                if (kind == ReadyChallenge) peerReady = true;
                if (lastEchoSent != long.MinValue && now - lastEchoSent < EchoIntervalMs) return null;
                lastEchoSent = now;
                return Sign(HasFreshReply(now) ? ReadyReply : Reply, nonce);
            }
            // A reply to an earlier nonce is stale: FallBack and refresh changed the nonce.
            if (kind is Reply or ReadyReply && CryptographicOperations.FixedTimeEquals(nonce, currentNonce))
            {
                lastReply = now;
                if (kind == ReadyReply) peerReady = true;
            }
            return null;
        }
    }
}
