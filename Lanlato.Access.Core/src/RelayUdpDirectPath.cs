/*
 * Tracks whether a direct UDP path to the peer is live and builds packets signed with HMAC-SHA256
 * under the offer's probe key. The gate lock guards the current nonce, the time of the last reply,
 * whether the peer is ready and whether the path is selected. Select marks the path selected only
 * while the peer is ready and a reply came within 4 s. IsDirect clears that state once either
 * lapses. FallBack does the same and rolls a new nonce.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace Lanlato.Access.Core;

internal sealed partial class RelayUdpDirectPath
{
    private RelayUdpDirectOffer offer;
    private const byte RelayKeepalive = 3;
    private const byte Challenge = 4;
    private const byte Reply = 5;
    private const byte ReadyChallenge = 6;
    private const byte ReadyReply = 7;
    /// <summary>
    /// The sequence rises atomically by one for each traffic packet.
    /// </summary>
    private const byte RelayTraffic = 8; private long trafficSequence;
    /// <summary>
    /// A probe packet has four type bytes and a 16-byte nonce, making a 20-byte header, followed by
    /// a 32-byte HMAC tag, for 52 bytes in all.
    /// </summary>
    private const int HeaderLength = 20; private const int PacketLength = HeaderLength + 32;
    private const long HealthTimeoutMs = 4_000;
    private readonly object gate;
    private readonly byte localRole;
    private byte[] currentNonce;
    private long lastReply;
    private long lastEchoSent;
    private bool selected;
    private bool peerReady;

    public RelayUdpDirectPath(RelayUdpDirectOffer offer, string role)
    {
        this.offer = offer;
        gate = new object();
        // The role byte is 1 for "client" and 2 for any other role string.
        localRole = role == "client" ? (byte)1 : (byte)2;
        currentNonce = RandomNumberGenerator.GetBytes(16);
        // MinValue marks the absence of a reply, and HasFreshReply treats that as stale.
        lastReply = long.MinValue;
        lastEchoSent = long.MinValue;
    }

    internal IPEndPoint Peer => offer.Peer;
    internal TimeSpan Budget => offer.Timeout;
    /// <summary>
    /// Reading IsDirect can reset state: a selected path whose readiness or reply freshness has
    /// lapsed is cleared.
    /// </summary>
    internal bool IsDirect { get { lock (gate) { if (selected && (!peerReady || !HasFreshReply(Environment.TickCount64))) ResetProbe(); return selected; } } }

    internal bool Select()
    {
        // Sets selected only when the peer is ready and a reply is fresh; otherwise it returns
        // false and leaves selected unchanged.
        lock (gate) { return !peerReady || !HasFreshReply(Environment.TickCount64) ? false : selected = true; }
    }

    internal void FallBack() { lock (gate) ResetProbe(); }
    private void ResetProbe()
    {
        selected = false; peerReady = false; lastReply = long.MinValue;
        currentNonce = RandomNumberGenerator.GetBytes(16);
    }

    internal byte[] CreateChallenge(bool refresh)
    {
        lock (gate)
        {
            if (refresh) currentNonce = RandomNumberGenerator.GetBytes(16);
            // Once a reply is fresh, the challenge kind becomes ReadyChallenge, which advertises
            // readiness to the peer.
            return Sign(HasFreshReply(Environment.TickCount64) ? ReadyChallenge : Challenge, currentNonce);
        }
    }

    internal byte[] CreateRelayKeepalive() => Sign(RelayKeepalive, RandomNumberGenerator.GetBytes(16));
    internal byte[] CreateRelayTraffic(long sent, long received)
    {
        if (sent < 0 || received < 0) throw new ArgumentOutOfRangeException(nameof(sent));
        // 68 bytes: four type bytes, an 8-byte sequence, 8 random bytes, the sent and received
        // counters, then a 32-byte HMAC over the first 36 bytes.
        var packet = new byte[68];
        packet[0] = 0xF9; packet[1] = 1; packet[2] = localRole; packet[3] = RelayTraffic;
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(4, 8), Interlocked.Increment(ref trafficSequence));
        RandomNumberGenerator.Fill(packet.AsSpan(12, 8));
        // Both counters are capped at a fixed maximum and written big-endian.
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(20, 8), Math.Min(sent, 9_007_199_254_740_991));
        BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(28, 8), Math.Min(received, 9_007_199_254_740_991));
        HMACSHA256.HashData(offer.ProbeKey.Span, packet.AsSpan(0, 36), packet.AsSpan(36));
        return packet;
    }
    internal bool AcceptsCiphertext { get { lock (gate) return HasFreshReply(Environment.TickCount64); } }
    /// <summary>
    /// A reply at tick 10_000 stays fresh through tick 13_999.
    /// </summary>
    private bool HasFreshReply(long now) => lastReply != long.MinValue && now - lastReply < HealthTimeoutMs;

    private byte[] Sign(byte kind, ReadOnlySpan<byte> nonce)
    {
        var packet = new byte[PacketLength];
        packet[0] = 0xF9; packet[1] = 1; packet[2] = localRole; packet[3] = kind;
        nonce.CopyTo(packet.AsSpan(4, 16));
        // The tag is computed over the header and written into the last 32 bytes.
        HMACSHA256.HashData(offer.ProbeKey.Span, packet.AsSpan(0, HeaderLength), packet.AsSpan(HeaderLength));
        return packet;
    }
}
