using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The broker's legacy-path client of LanlatoCore. Each query opens its own connection to Core's
/// pipe, says hello as "access-broker" and sends one access.authorize. Core parses it with
/// AccessBrokerAuthorityProtocol and answers access.authorize_result carrying the lease
/// registration, or "error" when it refuses. The constants are shared with Core's serving side.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AccessCoreAuthorityPipeClient
{
    public const string PipeRole = "core";
    public const string ClientRole = "access-broker";
    public const string RequestType = "access.authorize";
    public const string ResultType = "access.authorize_result";

    public static async Task<AccessBrokerLeaseBinding> AuthorizeAsync(
        Guid installationId,
        ExpectedPipePeer corePeer,
        AccessBrokerConnectRequest request,
        VerifiedInteractivePipePeer peer,
        CancellationToken cancellation)
    {
        // A fresh id per query; the registration must echo it, so a stale reply never authorizes.
        Guid correlationId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new AccessBrokerAuthorityWireRequest(
            1, correlationId, request.ResourceId, request.RequestId, request.GrantId, request.LeaseId,
            peer.WindowsSessionId, peer.UserSid), IpcSession.JsonOptions);
        using NamedPipeClientStream pipe = await LocalPipeClient.ConnectAsync(
            installationId, PipeRole, corePeer, cancellation, false).ConfigureAwait(false);
        IpcHello hello = IpcSession.Hello(ClientRole);
        await WriteAsync(pipe, hello, cancellation).ConfigureAwait(false);
        using JsonDocument ackFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, cancellation).ConfigureAwait(false);
        IpcHelloAck ack = JsonSerializer.Deserialize<IpcHelloAck>(ackFrame, IpcSession.JsonOptions) ??
                          throw new InvalidDataException("Missing Core IPC acknowledgement.");
        // The query is only written after the ack matches this hello.
        IpcSession.VerifyAck(hello, ack);
        IpcSession session = new(hello.SessionId);
        await WriteAsync(pipe, session.Request(RequestType, payload), cancellation).ConfigureAwait(false);
        // Core may read the Store before it answers, so the first byte may take up to 10 seconds.
        using JsonDocument responseFrame = await IpcFrame.ReadWithInitialWaitAsync(
            pipe, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, cancellation).ConfigureAwait(false);
        IpcMessage reply = JsonSerializer.Deserialize<IpcMessage>(responseFrame, IpcSession.JsonOptions) ??
                           throw new InvalidDataException("Missing Core authority response.");
        session.Receive(reply);
        // A Core refusal is a denial; a malformed or mismatched reply is invalid data.
        if (reply.Type == "error") throw new UnauthorizedAccessException("LanlatoCore refused Access broker authority.");
        if (reply.Type != ResultType) throw new InvalidDataException("Core authority response type mismatch.");
        AccessBrokerLeaseBinding binding = AccessBrokerControlProtocol.ParseRegistration(reply.Payload);
        // ParseRegistration has checked the shape, so the echoed id can be read directly.
        if (reply.Payload.GetProperty("correlation_id").GetGuid() != correlationId)
            throw new InvalidDataException("Core authority response binding mismatch.");
        return binding;
    }

    private static Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation)
        => IpcFrame.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(value, IpcSession.JsonOptions),
            TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, cancellation);
}
