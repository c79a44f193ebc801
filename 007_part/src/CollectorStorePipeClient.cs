using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

/// <summary>
/// The collector's two Store operations, each on its own store pipe connection with one request
/// and one reply, in the form of AccessStorePipeClient. The hello always claims the collector role.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class CollectorStorePipeClient
{
    /// <summary>
    /// Null when the Store holds no collector anchor, which it needs before it accepts a batch.
    /// </summary>
    public static async Task<CollectorCheckpoint?> ReadCheckpointAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope, CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "collector.checkpoint"
        });
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "collector.checkpoint", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "collector.checkpoint", "checkpoint");
        JsonElement checkpoint = response.GetProperty("checkpoint");
        return checkpoint.ValueKind == JsonValueKind.Null
            ? null
            : JsonSerializer.Deserialize<CollectorCheckpoint>(checkpoint, IpcSession.JsonOptions);
    }

    /// <summary>
    /// The pending transaction's id is the Store's replay key, so a batch is always sent under the
    /// id it was made durable with.
    /// </summary>
    public static async Task IngestAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope,
        PendingCollectorTransaction pending, DateTimeOffset receivedUtc, CancellationToken cancellation)
    {
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = pending.RequestId,
            operation = "collector.ingest",
            batch = pending.Batch,
            received_utc = receivedUtc,
            // The event times and the Store's receive time come from this machine's own clock, so
            // the Store's counting window compares like with like.
            clock_trusted = true
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "collector.ingest", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, pending.RequestId, "collector.ingest", "next_cursor", "added", "counted", "proposed_bans");
    }

    /// <summary>
    /// Hello, verified ack, one request, one reply; every frame gets 2 seconds and 131,072 bytes.
    /// </summary>
    private static async Task<JsonElement> ExchangeAsync(
        Guid installationId, ExpectedPipePeer expectedStore, string type, JsonElement payload, CancellationToken cancellation)
    {
        using NamedPipeClientStream pipe = await LocalPipeClient.ConnectAsync(
            installationId, "store", expectedStore, cancellation, false).ConfigureAwait(false);
        IpcHello hello = IpcSession.Hello("collector");
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(hello), TimeSpan.FromSeconds(2), 131_072, cancellation).ConfigureAwait(false);
        using JsonDocument ackFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), 131_072, cancellation).ConfigureAwait(false);
        IpcHelloAck ack = JsonSerializer.Deserialize<IpcHelloAck>(ackFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                          throw new InvalidDataException("Missing Store IPC acknowledgement.");
        IpcSession.VerifyAck(hello, ack);
        IpcSession session = new(hello.SessionId);
        IpcMessage request = session.Request(type, payload);
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(request), TimeSpan.FromSeconds(2), 131_072, cancellation).ConfigureAwait(false);
        using JsonDocument responseFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), 131_072, cancellation).ConfigureAwait(false);
        IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(responseFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                             throw new InvalidDataException("Missing Store IPC response.");
        session.Receive(message);
        if (message.Type == "error") throw new InvalidOperationException("Store rejected collector IPC operation.");
        return message.Payload.Clone();
    }

    // Exactly the envelope members plus the listed extras, echoing this call's scope and request.
    private static void ValidateEnvelope(JsonElement value, ServerScope scope, Guid requestId, string operation, params string[] extras)
    {
        if (value.ValueKind != JsonValueKind.Object || value.GetRawText().Length > 65_536)
            throw new InvalidDataException("Collector Store response bounds rejected.");
        HashSet<string> expected = new(new[] { "organization_id", "server_id", "request_id", "operation" }.Concat(extras), StringComparer.Ordinal);
        if (!value.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal).SetEquals(expected) ||
            value.GetProperty("organization_id").GetGuid() != scope.OrganizationId ||
            value.GetProperty("server_id").GetGuid() != scope.ServerId ||
            value.GetProperty("request_id").GetGuid() != requestId ||
            value.GetProperty("operation").GetString() != operation)
            throw new InvalidDataException("Collector Store response scope or shape mismatch.");
    }
}
