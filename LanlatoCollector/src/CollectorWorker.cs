using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;

/// <summary>
/// Moves Security log records into the Store. The local checkpoint never passes the Store's: each
/// batch is made durable as the pending file first, then sent, then checkpointed, and a restart or
/// a failed exchange reconciles all three before anything is sent again.
/// </summary>
internal sealed class CollectorWorker : BackgroundService
{
    private static readonly JsonSerializerOptions Strict = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
    private readonly CollectorServiceConfiguration configuration;
    private readonly ILogger<CollectorWorker> logger;
    private readonly Func<CollectorCheckpoint, CollectedBatch> read;
    private readonly Func<CancellationToken, Task<CollectorCheckpoint?>> storeCheckpoint;
    private readonly Func<PendingCollectorTransaction, CancellationToken, Task> ingest;
    // Null until reconciled, and again after any failure, so a resend always follows a fresh
    // reconciliation: a lost reply may have committed the batch.
    private CollectorCheckpoint? current;
    private PendingCollectorTransaction? pending;
    private bool sourceGap;
    private (string State, long Cursor, DateTimeOffset At) lastHeartbeat;

    [SupportedOSPlatform("windows")]
    public CollectorWorker(CollectorServiceConfiguration configuration, ILogger<CollectorWorker> logger)
        : this(configuration, logger, new SecurityEventCollector().Read,
            cancellation => CollectorStorePipeClient.ReadCheckpointAsync(
                configuration.StoreInstallationId, configuration.StorePeer!, configuration.Scope!, cancellation),
            (transaction, cancellation) => CollectorStorePipeClient.IngestAsync(
                configuration.StoreInstallationId, configuration.StorePeer!, configuration.Scope!, transaction, DateTimeOffset.UtcNow, cancellation))
    {
    }

    internal CollectorWorker(
        CollectorServiceConfiguration configuration,
        ILogger<CollectorWorker> logger,
        Func<CollectorCheckpoint, CollectedBatch> read,
        Func<CancellationToken, Task<CollectorCheckpoint?>> storeCheckpoint,
        Func<PendingCollectorTransaction, CancellationToken, Task> ingest)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.read = read;
        this.storeCheckpoint = storeCheckpoint;
        this.ingest = ingest;
    }

    private string PendingPath => configuration.CheckpointPath + ".pending";

    internal string State { get; private set; } = "degraded_store";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Load allows a configuration without Store IPC; without a Store the checkpoint may
            // never move, so the worker only reports that it waits.
            bool connected = configuration.StoreInstallationId != Guid.Empty &&
                             configuration.StorePeer != null && configuration.Scope != null;
            if (!connected) logger.LogWarning("Collector has no Store IPC configuration.");
            while (true)
            {
                bool more = false;
                if (connected)
                {
                    try
                    {
                        more = await CycleAsync(stoppingToken);
                    }
                    // The same failures the Store pipe client and the reconciliation raise; the
                    // pending file stays and the next cycle reconciles again.
                    catch (Exception error) when (
                        error is TimeoutException or IOException or UnauthorizedAccessException or
                                 InvalidDataException or InvalidOperationException)
                    {
                        (current, pending) = (null, null);
                        State = sourceGap ? "degraded_source_gap" : "degraded_store";
                        logger.LogWarning("Collector cycle failed: {Type}", error.GetType().Name);
                    }
                }
                await WriteHeartbeatAsync(stoppingToken);
                // A cycle that sent a batch runs again at once, since the log may hold more.
                if (!more)
                    await Task.Delay(TimeSpan.FromSeconds(State == "active" ? 1 : 5), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            Environment.ExitCode = 1;
            logger.LogError("Collector stopped: {ErrorType}", error.GetType().Name);
            throw new InvalidOperationException("Collector worker failed.", error);
        }
    }

    /// <summary>
    /// One pass: reconcile when needed, then read, persist as pending, send, checkpoint and drop
    /// the pending file, in that order. True when a batch reached the Store.
    /// </summary>
    internal async Task<bool> CycleAsync(CancellationToken cancellation)
    {
        if (current is null) (current, pending) = await ReconcileAsync(cancellation);
        if (pending is null)
        {
            var batch = read(current);
            // A gap is never sent: the Store refuses it and only server-authorised gap recovery
            // replaces the checkpoint, so the worker holds here.
            State = batch.SourceGap ? "degraded_source_gap" : "active";
            if (batch.SourceGap || batch.After == batch.Before) return false;
            pending = new(Guid.NewGuid(), batch);
            await WritePendingAsync(pending, cancellation);
        }
        await ingest(pending, cancellation);
        await CollectorCheckpointFile.WriteAsync(configuration.CheckpointPath, pending.Batch.After, cancellation);
        File.Delete(PendingPath);
        (current, pending, State) = (pending.Batch.After, null, "active");
        return true;
    }

    /// <summary>
    /// Returns the checkpoint to read from, and the pending transaction when the Store never took
    /// it, to be sent again under its own request id.
    /// </summary>
    private async Task<(CollectorCheckpoint, PendingCollectorTransaction?)> ReconcileAsync(CancellationToken cancellation)
    {
        sourceGap = false;
        // Without an anchor the Store refuses every batch that carries checkpoints.
        var store = await storeCheckpoint(cancellation) ??
                    throw new InvalidDataException("Store holds no collector checkpoint.");
        var transaction = File.Exists(PendingPath) ? ReadPending(PendingPath) : null;
        // Refuses while a pending file exists: which side it belongs to is then unknown.
        if (!File.Exists(configuration.CheckpointPath))
            await CollectorCheckpointFile.RestoreMissingFromStoreAsync(configuration.CheckpointPath, store, cancellation);
        var local = ReadCheckpoint(configuration.CheckpointPath);
        var resume = CollectorRecovery.Reconcile(local, store, transaction, checkpoint =>
        {
            sourceGap = read(checkpoint).SourceGap;
            return !sourceGap;
        });
        if (transaction is not null && resume == transaction.Batch.Before) return (resume, transaction);
        // The Store committed the pending batch or is ahead: local follows, then the pending file
        // goes.
        if (resume != local) await CollectorCheckpointFile.WriteAsync(configuration.CheckpointPath, resume, cancellation);
        if (transaction is not null) File.Delete(PendingPath);
        return (resume, null);
    }

    /// <summary>
    /// The checkpoint file as --validate-checkpoint reads it: 1 to 2048 bytes of strict JSON,
    /// exact members, then CollectorRecovery's rules.
    /// </summary>
    internal static CollectorCheckpoint ReadCheckpoint(string path)
    {
        using var document = StrictJson.ParseObject(ReadBounded(path, 2048), 2048);
        var checkpoint = document.Deserialize<CollectorCheckpoint>(Strict) ??
                         throw new InvalidDataException("Missing Collector checkpoint.");
        CollectorRecovery.ValidateCheckpoint(checkpoint);
        return checkpoint;
    }

    private static PendingCollectorTransaction ReadPending(string path)
    {
        using var document = StrictJson.ParseObject(ReadBounded(path, 131_072), 131_072);
        var transaction = document.Deserialize<PendingCollectorTransaction>(Strict);
        CollectorRecovery.ValidatePending(transaction);
        return transaction!;
    }

    private static byte[] ReadBounded(string path, int limit)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length < 1 || file.Length > limit) throw new InvalidDataException("Collector state file size rejected.");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    // Written like CollectorCheckpointFile: flushed to disk before the rename, so the pending path
    // never names partial content. The rename never overwrites: one pending batch at a time.
    private async Task WritePendingAsync(PendingCollectorTransaction transaction, CancellationToken cancellation)
    {
        var temporaryPath = PendingPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(transaction), cancellation);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, PendingPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// One line in the form the Supervisor and the gap-recovery runtime read, e.g.
    /// "…|pid=4120|collector=active|cursor=57"; any "=degraded" state marks it unhealthy. Written
    /// on a change and at least every 10 seconds, inside the Supervisor's 45-second stale floor.
    /// </summary>
    private async Task WriteHeartbeatAsync(CancellationToken cancellation)
    {
        var now = DateTimeOffset.UtcNow;
        var cursor = current?.RecordId ?? lastHeartbeat.Cursor;
        if (lastHeartbeat.State == State && lastHeartbeat.Cursor == cursor && now - lastHeartbeat.At < TimeSpan.FromSeconds(10))
            return;
        await AtomicTextFile.WriteAsync(
            configuration.HeartbeatPath,
            FormattableString.Invariant($"{now:O}|pid={Environment.ProcessId}|collector={State}|cursor={cursor}{Environment.NewLine}"),
            cancellation);
        lastHeartbeat = (State, cursor, now);
    }
}
