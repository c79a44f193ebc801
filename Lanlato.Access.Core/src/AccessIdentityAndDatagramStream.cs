/*
 * Abstracts the device signing identity used on each Access request, and a relay stream that sends
 * and receives whole datagrams.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lanlato.Access.Core;

public interface IAccessIdentitySigner
{
    Guid DeviceId { get; }
    Guid InstallationId { get; }
    byte[] ExportPublicKeySpki();
    byte[] Sign(ReadOnlySpan<byte> payload);
}

public interface IRelayDatagramStream : IAsyncDisposable
{
    Task SendAsync(ReadOnlyMemory<byte> datagram, CancellationToken cancellationToken = default);
    Task<byte[]> ReceiveAsync(CancellationToken cancellationToken = default);
}
