/*
 * Keeps an access relay session running until the relay ends or the client asks to disconnect, and
 * answers lease renewals in the meantime. RunAsync races the relay run task, the relay runtime
 * task and a pipe reader. Whichever ends first, it cancels the shared lifetime source, waits for
 * the run task, closes the relay and answers the disconnect. The reader records each accepted
 * message through a callback, so an error reply can target the latest request.
 */
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public static class AccessRelayClientLifetime
{
    public static async Task RunAsync(Stream pipe, IpcSession session,
        AccessClientRelayConnectRequest activeRequest, Task run, Task relayRuntime,
        CancellationTokenSource lifetime, Func<ValueTask> closeRelay,
        CancellationToken stoppingToken,
        Func<AccessClientRelayRenewRequest, CancellationToken,
            Task<AccessClientRelayRenewResult>>? renew = null)
    {
        IpcMessage? disconnect = null;
        using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var read = ReadDisconnectAsync(
            pipe, session, activeRequest, readCancellation.Token, renew,
            message => disconnect = message);
        try
        {
            // If the relay ends before the client speaks, the relay is shut down first. The reader
            // then gets 35 more seconds to receive the client's disconnect before its token is
            // cancelled.
            if (await Task.WhenAny(run, read, relayRuntime).ConfigureAwait(false) != read)
            {
                lifetime.Cancel();
                // A cancellation thrown by run is swallowed only when this lifetime caused it; any
                // other failure reaches the outer catch.
                try { await run.ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                await closeRelay().ConfigureAwait(false);
                readCancellation.CancelAfter(TimeSpan.FromSeconds(35));
            }
            IpcMessage message;
            // A read failure, including the 35-second cutoff, still cancels and drains the run
            // task before rethrowing toward the error reply.
            try { message = await read.ConfigureAwait(false); }
            catch
            {
                lifetime.Cancel();
                try { await run.ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                throw;
            }
            disconnect = message;
            lifetime.Cancel();
            try { await run.ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            await closeRelay().ConfigureAwait(false);
            var disconnectResult = new AccessClientRelayDisconnectResult(
                1, activeRequest.CorrelationId, activeRequest.LeaseId, "disconnected");
            await WriteAsync(pipe, session.Reply(
                message, "access.disconnect_result",
                JsonSerializer.SerializeToElement(disconnectResult, IpcSession.JsonOptions)),
                stoppingToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Both sources are cancelled and the reader is drained, with its own failure ignored,
            // before replying; disconnect is still null if no message was accepted.
            lifetime.Cancel();
            readCancellation.Cancel();
            try { await read.ConfigureAwait(false); }
            catch (Exception) { }
            await AccessBrokerInteractiveError.TryReplyAsync(
                pipe, session, disconnect, error, stoppingToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs on every exit so the reader never outlives this call. Awaiting an already
            // finished read again only repeats its outcome, and its errors are ignored.
            lifetime.Cancel();
            readCancellation.Cancel();
            try { await read.ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Serializes with the shared IPC options and writes one frame, passing a 2-second timeout and
    /// the same 8192 value that reads use.
    /// </summary>
    private static Task WriteAsync(Stream stream, IpcMessage message,
        CancellationToken cancellation)
        => IpcFrame.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(
            message, IpcSession.JsonOptions), TimeSpan.FromSeconds(2), 8192, cancellation);

    private static async Task<IpcMessage> ReadDisconnectAsync(Stream pipe, IpcSession session,
        AccessClientRelayConnectRequest activeRequest, CancellationToken cancellation,
        Func<AccessClientRelayRenewRequest, CancellationToken,
            Task<AccessClientRelayRenewResult>>? renew,
        Action<IpcMessage> accepted)
    {
        while (true)
        {
            using var frame = await IpcFrame.ReadWithSessionWaitAsync(pipe,
                TimeSpan.FromMinutes(31), TimeSpan.FromSeconds(2), 8192,
                cancellation).ConfigureAwait(false);
            // A JSON null frame throws rather than yielding a null message.
            var message = JsonSerializer.Deserialize<IpcMessage>(frame, IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Access relay disconnect message missing.");
            // The session receives the message before the callback records it, so if Receive
            // throws, that message never becomes the reply target.
            session.Receive(message); accepted(message);
            // A renewal is parsed against the active request, handled and answered, and then the
            // loop waits again. Without a renew delegate, a renewal falls through and is denied
            // like any other message that is not a disconnect.
            if (message.Type == "access.lease_renew" && renew is not null)
            {
                var request = AccessClientRelayConnectProtocol.ParseRenewal(message.Payload, activeRequest);
                var result = await renew(request, cancellation).ConfigureAwait(false);
                await WriteAsync(pipe, session.Reply(
                    message, "access.lease_renew_result",
                    JsonSerializer.SerializeToElement(result, IpcSession.JsonOptions)),
                    cancellation).ConfigureAwait(false);
                continue;
            }
            if (message.Type != "access.disconnect")
                throw new UnauthorizedAccessException("Access relay lifetime operation denied.");
            // The disconnect payload must parse against the active request before the message is
            // returned.
            AccessClientRelayConnectProtocol.ParseDisconnect(message.Payload, activeRequest);
            return message;
        }
    }
}

/// <summary>
/// Pairs a count of started items with the exceptions gathered during one relay cycle.
/// </summary>
public sealed record AccessRelayCycleResult(int Started, Exception[] Failures);
