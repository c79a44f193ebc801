/*
 * Carries datagrams over one stream through RelayStreamFraming. Sends and receives each pass
 * through their own semaphore, so a send and a receive may overlap but two sends or two receives
 * never do. Disposal happens at most once and closes the stream before the optional owner.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Lanlato.Access.Core;

/// <summary>
/// Stored unchanged as the session's Binding; this class never reads it.
/// </summary>
public sealed record RelayStreamBinding(
    string Role,
    DateTimeOffset SessionExpiresAt);

/// <summary>
/// Owns one authenticated global relay stream. Packets are framed, validated,
/// and never logged or parsed as requests.
/// </summary>
public sealed class RelayStreamSession : IRelayDatagramStream
{
    private readonly Stream stream;
    private readonly IDisposable? owner;
    private int disposed;
    private readonly SemaphoreSlim readGate = new(1, 1);
    private readonly SemaphoreSlim writeGate = new(1, 1);

    internal RelayStreamSession(
        Stream stream,
        IDisposable? owner,
        RelayStreamBinding binding)
    {
        this.stream = stream;
        this.owner = owner;
        Binding = binding;
    }

    public RelayStreamBinding Binding { get; }

    public async Task SendAsync(
        ReadOnlyMemory<byte> datagram,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because disposal may have happened while waiting for the gate.
            ThrowIfDisposed();
            await RelayStreamFraming.WriteDatagramAsync(
                stream,
                datagram,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeGate.Release();
        }
    }

    public async Task<byte[]> ReceiveAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await readGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked after acquiring the gate for the same reason as in SendAsync.
            ThrowIfDisposed();
            return await RelayStreamFraming.ReadDatagramAsync(
                stream,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            readGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        await stream.DisposeAsync().ConfigureAwait(false);
        // The owner is disposed only after the stream it backs.
        owner?.Dispose();
    }

    /// <summary>
    /// Volatile read so a flag set by DisposeAsync on another thread is seen.
    /// </summary>
    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);

}
