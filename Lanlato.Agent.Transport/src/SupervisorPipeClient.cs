using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

/// <summary>
/// The Transport's submissions to the Supervisor (recovery.submit, windows_update.submit,
/// agent_update.submit), each on its own supervisor pipe connection with one request and one reply,
/// in the form of AccessStorePipeClient. The hello always claims the transport role.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SupervisorPipeClient
{
    /// <summary>
    /// Returns the reply payload once it echoes the request id. The Supervisor answers after the
    /// work: recovery waits up to a minute for its management proof and an agent update downloads
    /// its package, so the first reply byte may take up to 5 minutes.
    /// </summary>
    public static async Task<JsonElement> SubmitAsync(
        Guid installationId,
        ExpectedPipePeer expectedSupervisor,
        string type,
        Guid requestId,
        JsonElement payload,
        CancellationToken cancellation)
    {
        using NamedPipeClientStream pipe = await LocalPipeClient.ConnectAsync(
            installationId, "supervisor", expectedSupervisor, cancellation, false).ConfigureAwait(false);
        IpcHello hello = IpcSession.Hello("transport");
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(hello), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        using JsonDocument ackFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        IpcHelloAck ack = JsonSerializer.Deserialize<IpcHelloAck>(ackFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                          throw new InvalidDataException("Missing Supervisor IPC acknowledgement.");
        IpcSession.VerifyAck(hello, ack);
        IpcSession session = new(hello.SessionId);
        IpcMessage request = session.Request(type, payload);
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(request), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        using JsonDocument responseFrame = await IpcFrame.ReadWithInitialWaitAsync(
            pipe, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(responseFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                             throw new InvalidDataException("Missing Supervisor IPC response.");
        session.Receive(message);
        if (message.Type == "error") throw new InvalidOperationException("Supervisor rejected the submission.");
        if (message.Payload.ValueKind != JsonValueKind.Object ||
            !message.Payload.TryGetProperty("request_id", out JsonElement echoed) || echoed.GetGuid() != requestId)
            throw new InvalidDataException("Supervisor response is not bound to the request.");
        return message.Payload.Clone();
    }
}
