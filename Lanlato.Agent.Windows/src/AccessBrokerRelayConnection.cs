/*
 * Holds an already verified named-pipe connection to the access broker, with its IPC session, the
 * original relay connect request and the broker's connect receipt, and sends lease renewal and
 * disconnect messages over it. Each exchange writes one request frame, reads one response frame,
 * passes the response to the session, raises broker errors, and then checks the typed result field
 * by field against the stored request. A single-slot semaphore serialises exchanges so frames on
 * the shared pipe never interleave. A failure during an exchange disposes the connection, and
 * disposal closes the pipe at most once.
 */
using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>Owns the verified client-broker pipe after a relay start so its lifecycle survives the client request.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AccessBrokerRelayConnection(NamedPipeClientStream pipe, IpcSession session,
    AccessClientRelayConnectRequest request, AccessClientRelayConnectResult receipt) : IAsyncDisposable
{
    /// <summary>
    /// Frame size cap passed to every write and read on the pipe.
    /// </summary>
    const int MaximumIpcFrameBytes = 8192;

    NamedPipeClientStream? pipe = pipe;
    IpcSession? session = session;
    AccessClientRelayConnectRequest? request = request;
    /// <summary>
    /// 0 while open and 1 after DisposeAsync; it is swapped atomically so only the first dispose
    /// closes the pipe.
    /// </summary>
    int disposed;
    public AccessClientRelayConnectResult Receipt { get; } = receipt;

    /// <summary>
    /// Allows one exchange at a time; without it, two callers could each read the response meant
    /// for the other.
    /// </summary>
    readonly SemaphoreSlim exchange = new(1, 1);

    public async Task DisconnectAsync(CancellationToken cancellation = default)
    {
        await exchange.WaitAsync(cancellation).ConfigureAwait(false);
        // A failed disconnect leaves the pipe in an unknown state, so it is disposed before
        // rethrowing; a successful disconnect does not dispose it here.
        try { await DisconnectCoreAsync(cancellation).ConfigureAwait(false); }
        catch { await DisposeAsync(); throw; }
        finally { exchange.Release(); }
    }

    public async Task<AccessClientRelayRenewResult> RenewAsync(
        AccessLeaseRenewalRequest proof, int proposedEpoch,
        CancellationToken cancellation = default)
    {
        await exchange.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
            // The renewal reuses every identifier from the original connect request, with schema
            // version 1 and the caller's proposed epoch.
            var value = JsonSerializer.SerializeToElement(new AccessClientRelayRenewRequest(1,
                request!.CorrelationId, request.ResourceId, request.GrantId, request.LeaseId,
                proposedEpoch, proof), IpcSession.JsonOptions);
            // Parsed together with the original request before anything is written; a throw here
            // still disposes the connection through the catch below.
            AccessClientRelayConnectProtocol.ParseRenewal(value, request);
            var message = session!.Request("access.lease_renew", value);
            await IpcFrame.WriteAsync(pipe!, JsonSerializer.SerializeToUtf8Bytes(message,
                IpcSession.JsonOptions), TimeSpan.FromSeconds(2),
                MaximumIpcFrameBytes, cancellation).ConfigureAwait(false);
            using var document = await IpcFrame.ReadWithInitialWaitAsync(pipe!, TimeSpan.FromSeconds(20),
                TimeSpan.FromSeconds(2), MaximumIpcFrameBytes, cancellation)
                .ConfigureAwait(false);
            var response = JsonSerializer.Deserialize<IpcMessage>(document, IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Lease renewal response missing.");
            // The session sees every response, including broker error replies, before ThrowIfError
            // inspects it.
            session.Receive(response);
            AccessBrokerInteractiveError.ThrowIfError(response);
            var result = JsonSerializer.Deserialize<AccessClientRelayRenewResult>(response.Payload,
                IpcSession.JsonOptions) ?? throw new InvalidDataException("Lease renewal receipt missing.");
            // The receipt must echo this request, epoch, proof and process exactly, and its expiry
            // must carry a zero offset, lie in the future and be at most 6 minutes ahead; at
            // 12:00Z, an expiry of 12:07Z or one written as +01:00 is rejected.
            if (response.Type != "access.lease_renew_result" || result.SchemaVersion != 1 ||
                result.CorrelationId != request.CorrelationId || result.LeaseId != request.LeaseId ||
                result.RequestId != proof.RequestId || result.LeaseEpoch != proposedEpoch ||
                result.ProcessId != Receipt.ProcessId || result.Status != "renewed" ||
                result.ExpiresAt.Offset != TimeSpan.Zero || result.ExpiresAt <= DateTimeOffset.UtcNow ||
                result.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(6))
                throw new InvalidDataException("Lease renewal receipt mismatch.");
            return result;
        }
        catch { await DisposeAsync(); throw; }
        finally { exchange.Release(); }
    }

    async Task DisconnectCoreAsync(CancellationToken cancellation)
    {
        // Checked inside the semaphore, so a dispose that finished earlier stops the exchange
        // before anything is written.
        if (Volatile.Read(in disposed) != 0) throw new ObjectDisposedException(nameof(AccessBrokerRelayConnection));
        var value = JsonSerializer.SerializeToElement(new AccessClientRelayDisconnectRequest(1,
            request!.CorrelationId, request.ResourceId, request.GrantId, request.LeaseId),
            IpcSession.JsonOptions);
        var message = session!.Request("access.disconnect", value);
        await IpcFrame.WriteAsync(pipe!, JsonSerializer.SerializeToUtf8Bytes(message,
            IpcSession.JsonOptions), TimeSpan.FromSeconds(2), MaximumIpcFrameBytes,
            cancellation).ConfigureAwait(false);
        using var document = await IpcFrame.ReadWithInitialWaitAsync(pipe!, TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(2), MaximumIpcFrameBytes,
            cancellation).ConfigureAwait(false);
        var response = JsonSerializer.Deserialize<IpcMessage>(document, IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Access broker disconnect response missing.");
        session.Receive(response); AccessBrokerInteractiveError.ThrowIfError(response);
        var result = JsonSerializer.Deserialize<AccessClientRelayDisconnectResult>(response.Payload,
            IpcSession.JsonOptions) ?? throw
            new InvalidDataException("Access broker disconnect result missing.");
        // The disconnect is accepted only as a version-1 "disconnected" result carrying this
        // request's correlation and lease.
        if (response.Type != "access.disconnect_result" || result.SchemaVersion != 1 ||
            result.CorrelationId != request.CorrelationId || result.LeaseId != request.LeaseId ||
            result.Status != "disconnected")
            throw new InvalidDataException("Access broker disconnect result mismatch.");
    }

    public ValueTask DisposeAsync()
    {
        // Exchange returns the previous flag, so only the call that moves it from 0 to 1 disposes
        // the pipe; the session and semaphore are left as they are.
        if (Interlocked.Exchange(ref disposed, 1) == 0) pipe!.Dispose();
        return ValueTask.CompletedTask;
    }
}
