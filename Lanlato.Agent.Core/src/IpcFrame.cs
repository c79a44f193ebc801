/*
 * Reads and writes length-prefixed JSON frames on a stream, each a 4-byte little-endian unsigned
 * length followed by that many bytes holding one JSON object, parsed by StrictJson.ParseObject.
 * Every operation runs under a linked cancellation source with a timeout of at most 2 seconds, and
 * expiry of that timeout is rethrown as TimeoutException, while cancellation through the caller's
 * own token propagates unchanged. The initial-wait readers allow a longer wait, capped at 5 or 31
 * minutes, for the first byte only, then apply the short frame timeout to the rest.
 */
namespace Lanlato.Agent.Core;
using System.Buffers.Binary;
using System.Text.Json;

public static class IpcFrame
{
    /// <summary>
    /// Validate rejects any maximumBytes argument above this value.
    /// </summary>
    public const int MaximumBytes = 131072;
    public const int MfaMaximumBytes = 8192;
    /// <summary>
    /// For a 300-byte payload the prefix is 2C 01 00 00. A zero length or one above maximumBytes is
    /// rejected before the payload buffer is allocated, so the limit also bounds memory.
    /// </summary>
    public static async Task<JsonDocument> ReadAsync(
        Stream stream,
        TimeSpan timeout,
        int maximumBytes = IpcFrame.MaximumBytes,
        CancellationToken cancellation = default)
    {
        Validate(timeout, maximumBytes);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            // One timeout covers the prefix and payload together, not each read separately.
            deadline.CancelAfter(timeout);
            var prefix = new byte[4];
            await ReadExactlyAsync(stream, prefix, deadline.Token)
                .ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
            if (length == 0 || length > (uint)maximumBytes)
            {
                throw new InvalidDataException("Invalid frame length.");
            }
            var payload = new byte[(int)length];
            await ReadExactlyAsync(stream, payload, deadline.Token)
                .ConfigureAwait(false);
            return StrictJson.ParseObject(payload, maximumBytes);
        }
        catch (OperationCanceledException exception)
            when (!cancellation.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // The filter leaves caller cancellation as OperationCanceledException, so only expiry
            // of the internal deadline becomes a timeout.
            throw new TimeoutException("IPC frame read timed out.", exception);
        }
    }
    /// <summary>
    /// Limits initialByteTimeout to at most 5 minutes.
    /// </summary>
    public static Task<JsonDocument> ReadWithInitialWaitAsync(
        Stream stream,
        TimeSpan initialByteTimeout,
        TimeSpan frameTimeout,
        int maximumBytes = IpcFrame.MaximumBytes,
        CancellationToken cancellation = default) =>
        ReadWithInitialWaitCoreAsync(stream, initialByteTimeout, frameTimeout,
            TimeSpan.FromMinutes(5), maximumBytes, cancellation);
    /// <summary>
    /// Behaves like ReadWithInitialWaitAsync except that initialByteTimeout may be up to 31
    /// minutes.
    /// </summary>
    public static Task<JsonDocument> ReadWithSessionWaitAsync(
        Stream stream,
        TimeSpan initialByteTimeout,
        TimeSpan frameTimeout,
        int maximumBytes = IpcFrame.MaximumBytes,
        CancellationToken cancellation = default) =>
        ReadWithInitialWaitCoreAsync(stream, initialByteTimeout, frameTimeout,
            TimeSpan.FromMinutes(31), maximumBytes, cancellation);
    private static async Task<JsonDocument> ReadWithInitialWaitCoreAsync(
        Stream stream,
        TimeSpan initialByteTimeout,
        TimeSpan frameTimeout,
        TimeSpan maximumInitialWait,
        int maximumBytes,
        CancellationToken cancellation)
    {
        // initialByteTimeout must be positive and within the wrapper's cap, while frameTimeout
        // still goes through Validate's 2-second limit.
        if (initialByteTimeout <= TimeSpan.Zero || initialByteTimeout > maximumInitialWait)
        {
            throw new ArgumentOutOfRangeException(nameof(initialByteTimeout));
        }
        Validate(frameTimeout, maximumBytes);
        var prefix = new byte[4];
        using (var initialDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            initialDeadline.CancelAfter(initialByteTimeout);
            try
            {
                // Only the first prefix byte is read under the long deadline, and a return of 0
                // means the peer closed the stream before sending anything.
                if (await stream.ReadAsync(prefix.AsMemory(0, 1), initialDeadline.Token)
                    .ConfigureAwait(false) == 0)
                {
                    throw new EndOfStreamException("Truncated IPC frame.");
                }
            }
            catch (OperationCanceledException exception)
                when (!cancellation.IsCancellationRequested
                    && initialDeadline.IsCancellationRequested)
            {
                throw new TimeoutException("IPC initial response timed out.", exception);
            }
        }
        // A fresh deadline starts once the first byte arrives, so the remaining 3 prefix bytes and
        // the payload share frameTimeout.
        using var frameDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            frameDeadline.CancelAfter(frameTimeout);
            await ReadExactlyAsync(stream, prefix.AsMemory(1), frameDeadline.Token)
                .ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
            if (length == 0 || length > (uint)maximumBytes)
            {
                throw new InvalidDataException("Invalid frame length.");
            }
            var payload = new byte[(int)length];
            await ReadExactlyAsync(stream, payload, frameDeadline.Token)
                .ConfigureAwait(false);
            return StrictJson.ParseObject(payload, maximumBytes);
        }
        catch (OperationCanceledException exception)
            when (!cancellation.IsCancellationRequested && frameDeadline.IsCancellationRequested)
        {
            throw new TimeoutException("IPC frame read timed out.", exception);
        }
    }
    /// <summary>
    /// The payload must parse as a strict JSON object within maximumBytes before anything is
    /// written, and the prefix and body are sent in a single stream write.
    /// </summary>
    public static async Task WriteAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        TimeSpan timeout,
        int maximumBytes = IpcFrame.MaximumBytes,
        CancellationToken cancellation = default)
    {
        Validate(timeout, maximumBytes);
        if (payload.Length == 0 || payload.Length > maximumBytes)
        {
            throw new InvalidDataException("Invalid frame length.");
        }
        // The checked addition cannot overflow, because the payload is at most 131072 bytes after
        // Validate and the length test.
        var frame = new byte[checked(payload.Length + 4)];
        payload.CopyTo(frame.AsMemory(4));
        // The parsed document serves only as a check and is disposed when the method ends.
        using var document = StrictJson.ParseObject(frame.AsSpan(4), maximumBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)payload.Length);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            deadline.CancelAfter(timeout);
            await stream.WriteAsync(frame, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (!cancellation.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new TimeoutException("IPC frame write timed out.", exception);
        }
    }
    /// <summary>
    /// Stream.ReadAsync may return fewer bytes than requested, so this loops until the buffer is
    /// full. A 0 return before then throws EndOfStreamException.
    /// </summary>
    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken token)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            token.ThrowIfCancellationRequested();
            var read = await stream.ReadAsync(buffer[offset..], token)
                .ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("Truncated IPC frame.");
            }
            offset += read;
        }
    }
    /// <summary>
    /// Timeouts must be greater than zero and at most 2 seconds, and limits must lie between 1 and
    /// MaximumBytes; each ArgumentOutOfRangeException names the offending parameter.
    /// </summary>
    private static void Validate(TimeSpan timeout, int maximumBytes)
    {
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(2))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        if (maximumBytes < 1 || maximumBytes > IpcFrame.MaximumBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
    }
}
