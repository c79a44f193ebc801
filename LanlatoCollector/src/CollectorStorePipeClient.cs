using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

/// <summary>
/// The collector's two Store operations, each one request and one reply on its own store pipe
/// connection through AccessStorePipeClient's exchange, whose hello claims the collector role.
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
        JsonElement response = await AccessStorePipeClient.ExchangeAsync(installationId, expectedStore, "collector", "collector.checkpoint", payload, cancellation).ConfigureAwait(false);
        AccessStorePipeClient.ValidateEnvelope(response, scope, requestId, "collector.checkpoint", "checkpoint");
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
        JsonElement response = await AccessStorePipeClient.ExchangeAsync(installationId, expectedStore, "collector", "collector.ingest", payload, cancellation).ConfigureAwait(false);
        AccessStorePipeClient.ValidateEnvelope(response, scope, pending.RequestId, "collector.ingest", "next_cursor", "added", "counted", "proposed_bans");
    }
}
