using System.Buffers.Binary;

namespace Lanlato.Access.Core;

/// <summary>
/// One frame on a relay stream is a 2-byte big-endian length followed by that many bytes, 1 to
/// 1600. The stream carries whole datagrams only, so a frame outside those bounds ends it.
/// </summary>
internal static class RelayStreamFraming
{
    internal const int MaximumDatagramLength = 1600;

    internal static async Task WriteDatagramAsync(Stream stream, ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken)
    {
        if (datagram.Length is < 1 or > MaximumDatagramLength) throw new InvalidDataException("Invalid relay datagram length.");
        // Header and body go out in one write, so a frame is never split across two TLS records by us.
        var frame = new byte[2 + datagram.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)datagram.Length);
        datagram.CopyTo(frame.AsMemory(2));
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A stream that ends between or inside frames throws EndOfStreamException.
    /// </summary>
    internal static async Task<byte[]> ReadDatagramAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[2];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt16BigEndian(header);
        if (length is < 1 or > MaximumDatagramLength) throw new InvalidDataException("Invalid relay datagram length.");
        var datagram = new byte[length];
        await stream.ReadExactlyAsync(datagram, cancellationToken).ConfigureAwait(false);
        return datagram;
    }

    /// <summary>
    /// The four WireGuard message types: a type byte 1 to 4, three zero bytes, then the fixed sizes
    /// 148 (initiation), 92 (response) and 64 (cookie), or for transport data at least 32 bytes
    /// with a 16-byte-aligned body. 0xF9 control packets never pass.
    /// </summary>
    internal static bool IsWireGuardDatagram(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length is < 32 or > MaximumDatagramLength || datagram[1] != 0 || datagram[2] != 0 || datagram[3] != 0) return false;
        return datagram[0] switch
        {
            1 => datagram.Length == 148,
            2 => datagram.Length == 92,
            3 => datagram.Length == 64,
            4 => (datagram.Length - 16) % 16 == 0,
            _ => false,
        };
    }
}
