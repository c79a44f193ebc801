/*
 * Runs the state store as a background service and exposes it to sibling services over a local
 * named pipe. Startup opens the store and, when dispatch and outbox paths are both configured,
 * builds a local protection queue; it then replays interrupted effects in batches before any work
 * starts. A one-second timer then steps the protection queue on each tick. Every 30th tick it logs
 * store health, writes a heartbeat file and runs a maintenance child process whose result shapes
 * the next heartbeat. Alongside it, an IPC loop serves one verified request per connection.
 * Shutdown cancels that loop and awaits it before the store is disposed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using Lanlato.Agent.Windows;

[assembly: SupportedOSPlatform("windows")]

namespace Lanlato.Agent.Host;

[SupportedOSPlatform("windows")]
internal sealed class StoreWorker : BackgroundService
{
    /// <summary>
    /// Snapshot taken at construction. The timer loop, the heartbeat and the diagnostic file paths
    /// all read this copy, while the IPC loop reloads its own copy from ConfigPath on every round.
    /// </summary>
    private readonly HostConfiguration configuration;
    private readonly ILogger<StoreWorker> logger;

    public StoreWorker(
        HostConfiguration config,
        ILogger<StoreWorker> logger)
    {
        configuration = config;
        this.logger = logger;
    }

    /// <summary>
    /// Steps run in a fixed order: open the store, build the optional protection queue, recover
    /// interrupted effects, start IPC, then tick. Cancellation during shutdown ends quietly. Any
    /// other exception marks the process as failed and is rethrown wrapped.
    /// </summary>
    protected override async Task ExecuteAsync(
        CancellationToken stoppingToken)
    {
        // These are declared outside the try blocks so the finally clauses can dispose whatever
        // was created before a failure. Each stays null if its step was never reached.
        StateStore? store = null;
        LocalProtectionQueue? protection = null;
        CancellationTokenSource? ipc = null;
        Task? ipcTask = null;
        PeriodicTimer? timer = null;

        try
        {
            // A failure to open the store reaches the general catch below, so ExitCode becomes 1
            // and the worker rethrows.
            store = StateStore.Open(
                configuration.DatabasePath,
                configuration.Initialization.Binding,
                configuration.Initialization.CollectionNotBeforeUtc);

            try
            {
                // The queue is built only when both DispatchPath and OutboxPath are set. Otherwise
                // it is null, which turns off staged recovery, per-tick stepping and the receipt
                // lookup passed to effect recovery.
                protection = configuration.DispatchPath == null ||
                             configuration.OutboxPath == null
                    ? null
                    : new LocalProtectionQueue(
                        store,
                        configuration.DispatchPath,
                        configuration.OutboxPath,
                        configuration.Initialization.Binding);

                // The method group becomes a delegate over the queue instance. With no queue,
                // recovery receives null and has no durable-apply receipts to consult.
                Func<Guid, bool>? receiptLookup = protection == null
                    ? null
                    : protection.HasDurableApply;

                // A return of exactly 100 is treated as a full batch that may leave more work, so
                // the call repeats; any other count ends the loop. For example, 250 pending
                // effects return 100, 100 and then 50, and the loop stops after the third call.
                while (store.RecoverInterruptedEffects(
                           DateTimeOffset.UtcNow,
                           receiptLookup) == 100)
                {
                    // Checked between batches so a service stop is not held up by a long recovery.
                    // The resulting exception is absorbed by the outer cancellation filter.
                    stoppingToken.ThrowIfCancellationRequested();
                }
                // Staged protection work is recovered only after the store's own interrupted
                // effects have been reconciled.
                protection?.RecoverStaged();

                logger.LogInformation(
                    "LanlatoStore opened. Local protection queue={Protection}.",
                    protection == null ? "disabled" : "active");

                // The linked source is cancelled either by a service stop or explicitly by the
                // finally clause below when the timer loop ends for any reason.
                ipc = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Deliberately not awaited here, so the loop runs concurrently with the timer
                // loop. The same task is awaited during teardown, before the store is disposed.
                ipcTask = IpcLoopAsync(store, ipc.Token);
                // A one-second period, combined with the 30-tick counter below, gives a heartbeat
                // roughly every 30 seconds.
                timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

                // Counts ticks since the last heartbeat. It is reset to zero at 30, so it never
                // grows beyond that.
                int tick = 0;
                // Both flags start true, so the first heartbeat reports "active" unless protection
                // has already failed.
                bool protectionHealthy = true;
                bool maintenanceHealthy = true;
                try
                {
                    // Cancellation of stoppingToken surfaces here as an
                    // OperationCanceledException, which the outer filter treats as a normal stop.
                    while (await timer.WaitForNextTickAsync(stoppingToken))
                    {
                        if (protection != null)
                        {
                            try
                            {
                                // Each successful step clears the degraded flag and removes any
                                // earlier failure log. The log file therefore exists only while
                                // protection is failing.
                                protection.Step(DateTimeOffset.UtcNow);
                                protectionHealthy = true;
                                DeleteProtectionFailure();
                            }
                            // Detection remains authoritative and local. A
                            // protection or firewall queue failure must not
                            // suspend checkpointing or hostname containment.
                            catch (Exception error) when (
                                error is IOException or InvalidDataException or
                                         InvalidOperationException)
                            {
                                // Only IOException, InvalidDataException and
                                // InvalidOperationException are absorbed here. Any other exception
                                // type leaves the timer loop and ends the worker with a failure.
                                protectionHealthy = false;
                                WriteProtectionFailure(error);
                                logger.LogWarning(
                                    "Local protection queue degraded: {Type}",
                                    error.GetType().Name);
                            }
                        }

                        // Checked arithmetic throws rather than wraps, but because the counter
                        // resets at 30 it stays in a small range.
                        tick = checked(tick + 1);
                        // Ticks 1 through 29 only step protection. The 30th tick falls through to
                        // heartbeat and maintenance.
                        if (tick < 30)
                        {
                            continue;
                        }

                        tick = 0;
                        // Health is read on the timer path while the IPC loop may be using the
                        // same store at the same time.
                        StoreHealth health = store.Health();
                        logger.LogInformation(
                            "Store heartbeat: cursor={Cursor}, live_bans={LiveBans}, outbox={Pending}",
                            health.Cursor,
                            health.LiveBans,
                            health.PendingOutbox);

                        // Protection failure outranks maintenance failure. If both flags are
                        // false, the state is "degraded_protection".
                        string state = !protectionHealthy
                            ? "degraded_protection"
                            : !maintenanceHealthy
                                ? "degraded_maintenance"
                                : "active";
                        // The heartbeat is written before maintenance runs, so
                        // "degraded_maintenance" reflects the previous cycle's result. The first
                        // heartbeat uses the initial true value.
                        await WriteHeartbeatAsync(health, state, stoppingToken);
                        // This blocks the timer loop for up to about seven seconds. An exception
                        // thrown here, such as a bad executable identity, ends the worker.
                        maintenanceHealthy = RunMaintenanceProcess();
                    }
                }
                finally
                {
                    // Service shutdown and a terminal worker fault both cancel
                    // child IPC work. Await its cooperative shutdown before
                    // disposing the SQLite connections it can still use.
                    await ipc.CancelAsync();
                    // Awaiting the task guarantees the IPC loop no longer touches the store before
                    // the outer finally disposes it. Only cancellation raised after this source
                    // was cancelled is swallowed.
                    try
                    {
                        await ipcTask;
                    }
                    catch (OperationCanceledException) when (ipc.IsCancellationRequested)
                    {
                    }
                }
            }
            finally
            {
                // The timer is disposed here. The IPC source and the store are disposed in the
                // outer finally, which runs after the IPC task has been awaited.
                timer?.Dispose();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Setting ExitCode to 1 lets the process report failure. The log records only the
            // exception type name, and the original exception travels as the inner exception.
            Environment.ExitCode = 1;
            logger.LogError("Store stopped: {ErrorType}", error.GetType().Name);
            throw new InvalidOperationException("Store worker failed.", error);
        }
        finally
        {
            // The IPC source is disposed before the store. Either may be null if startup failed
            // before it was created.
            ipc?.Dispose();
            store?.Dispose();
        }
    }

    /// <summary>
    /// Writes one line per heartbeat and does nothing when no heartbeat path is configured. The
    /// write is cancellable with the service token.
    /// </summary>
    private async Task WriteHeartbeatAsync(
        StoreHealth health,
        string state,
        CancellationToken cancellation)
    {
        if (configuration.HeartbeatPath == null)
        {
            return;
        }

        // Invariant culture keeps the round-trip timestamp and the numbers culture-neutral. For
        // example, state "active" and cursor 42 give a line ending in
        // "|pid=1234|store=active|cursor=42" for process 1234.
        string output = FormattableString.Invariant(
            $"{DateTimeOffset.UtcNow:O}|pid={Environment.ProcessId}|store={state}|cursor={health.Cursor}{Environment.NewLine}");
        await AtomicTextFile.WriteAsync(
            configuration.HeartbeatPath,
            output,
            cancellation);
    }

    // A short-lived maintenance child keeps SQLite ownership in Store and
    // WAL maintenance outside its periodic heartbeat loop. The child is a
    // fixed sibling executable launched without shell interpretation.
    private bool RunMaintenanceProcess()
    {
        // The running process must be the Host executable in the application base directory,
        // compared case-insensitively after full-path normalization. A missing, relative or
        // different path throws instead of launching anything.
        string hostPath = Environment.ProcessPath ?? "";
        if (string.IsNullOrWhiteSpace(hostPath) ||
            !Path.IsPathFullyQualified(hostPath) ||
            !string.Equals(
                Path.GetFullPath(hostPath),
                Path.Combine(AppContext.BaseDirectory, "Lanlato.Agent.Host.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Store maintenance executable identity is invalid.");
        }

        using Process process = new();
        // No shell, no window, and the working directory pinned to the base directory. The child
        // therefore inherits only this process's environment.
        process.StartInfo = new ProcessStartInfo
        {
            FileName = hostPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // ArgumentList passes each argument separately, so a configuration path containing spaces
        // reaches the child as a single argument.
        process.StartInfo.ArgumentList.Add("--maintain-store");
        process.StartInfo.ArgumentList.Add(configuration.ConfigPath);
        // Start returning false is treated the same as a launch exception: the worker fails.
        if (!process.Start())
        {
            throw new InvalidOperationException("Store maintenance process did not start.");
        }

        // The child gets five seconds. On timeout the whole process tree is killed and given two
        // more seconds to exit; if it still has not exited, the worker throws.
        if (!process.WaitForExit(5000))
        {
            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(2000))
            {
                throw new InvalidOperationException("Store maintenance process did not terminate.");
            }
            logger.LogWarning("Store maintenance timed out and its exact child process was terminated.");
            // A timed-out run counts as unhealthy, so the next heartbeat reports
            // "degraded_maintenance" unless protection is also degraded.
            return false;
        }

        // A non-zero exit code is logged and reported as unhealthy. Only exit code 0 yields true.
        if (process.ExitCode != 0)
        {
            logger.LogWarning(
                "Store maintenance exited with bounded status {ExitCode}.",
                process.ExitCode);
            return false;
        }
        return true;
    }

    // Local-only diagnostics. It is deliberately not emitted in service
    // status.
    private void WriteProtectionFailure(Exception error)
    {
        // Every step sits inside a catch-all, so a failure to write diagnostics never escapes into
        // the timer loop.
        try
        {
            if (configuration.HeartbeatPath == null)
            {
                return;
            }
            // The failure log sits in the same directory as the heartbeat file. If no directory
            // can be derived, the resulting exception is swallowed below.
            string directory = Path.GetDirectoryName(configuration.HeartbeatPath)!;
            string failurePath = Path.Combine(
                directory,
                "last-protection-error.log");
            // Line breaks are flattened so the record stays on one line, then the message is cut
            // to 512 characters. A 2,000-character message keeps only its first 512.
            string summary = error.Message.Replace('\r', ' ').Replace('\n', ' ');
            if (summary.Length > 512)
            {
                summary = summary[..512];
            }

            // The text is written to a temporary file named after the process ID, then moved over
            // the target with overwrite, so readers see either the old record or the complete new
            // one.
            string temporary = failurePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(
                temporary,
                FormattableString.Invariant(
                    $"{DateTimeOffset.UtcNow:O}|{error.GetType().Name}|{summary}{Environment.NewLine}"),
                Encoding.UTF8);
            File.Move(temporary, failurePath, overwrite: true);
        }
        catch
        {
            // Diagnostics must never perturb Core analysis or local response.
        }
    }

    /// <summary>
    /// Called after every successful protection step. It removes the failure record beside the
    /// heartbeat file and ignores any error in doing so.
    /// </summary>
    private void DeleteProtectionFailure()
    {
        try
        {
            if (configuration.HeartbeatPath == null)
            {
                return;
            }
            string failurePath = Path.Combine(
                Path.GetDirectoryName(configuration.HeartbeatPath)!,
                "last-protection-error.log");
            if (File.Exists(failurePath))
            {
                File.Delete(failurePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serves at most one request per connection. Each round reloads configuration, creates a fresh
    /// pipe, verifies the peer, exchanges hello and acknowledgement, dispatches one message and
    /// replies. The loop exits at once if the startup configuration has no installation ID or owner
    /// SID.
    /// </summary>
    private async Task IpcLoopAsync(
        StateStore store,
        CancellationToken cancellation)
    {
        if (configuration.InstallationId == Guid.Empty ||
            configuration.OwnerSid == null)
        {
            return;
        }
        // The loop is re-evaluated after each connection, timeout or error. It stops once the
        // linked token is cancelled.
        while (!cancellation.IsCancellationRequested)
        {
            // Configuration is reloaded every round, so client SIDs added to the file are picked
            // up without a restart.
            try
            {
                // Store publishes its own service/SID identity as soon as it
                // is open and waits for Core/Collector/Transport to appear.
                HostConfiguration current = HostConfiguration.Load(configuration.ConfigPath);
                // Until identity and at least one client are present, the loop polls once a second
                // without opening a pipe.
                if (current.InstallationId == Guid.Empty ||
                    current.OwnerSid == null ||
                    current.Clients == null ||
                    current.Clients.Length == 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
                    continue;
                }

                // The pipe admits only the listed client service SIDs alongside the owner. It is
                // disposed at the end of each round, which drops the connection.
                using var pipe = LocalPipeListener.Create(
                    current.InstallationId,
                    "store",
                    current.OwnerSid,
                    current.Clients.Select(static c => c.ServiceSid).ToArray());

                // Refresh on a short boundary so a client SID sealed after
                // Store preflight can connect without a restart, while a
                // regular broker tick does not wait for pipe shutdown.
                using var refresh =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The wait is tied to the refresh token so the five-second refresh can cancel it
                // without cancelling the whole loop.
                Task wait = pipe.WaitForConnectionAsync(refresh.Token);
                try
                {
                    // The connection wait races a five-second delay. If the delay wins, the wait
                    // is cancelled and drained, and the loop rebuilds the pipe from newly loaded
                    // configuration.
                    Task[] connectRace = [wait, Task.Delay(
                        TimeSpan.FromSeconds(5),
                        cancellation)];
                    if (await Task.WhenAny(connectRace) != wait)
                    {
                        refresh.Cancel();
                        try
                        {
                            await wait;
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        continue;
                    }
                    // Awaiting the finished task again surfaces any fault from the connection
                    // wait.
                    await wait;

                    // The connected peer is checked against the configured clients before any
                    // frame is read. The read that follows allows two seconds and 128 KiB.
                    ExpectedPipePeer peer = PipePeerIdentity.VerifyClient(
                        pipe,
                        current.Clients);
                    using JsonDocument document = await IpcFrame.ReadAsync(
                        pipe,
                        TimeSpan.FromSeconds(2),
                        128 * 1024,
                        cancellation);
                    // A JSON null hello deserializes to null and is rejected as invalid data.
                    IpcHello request = JsonSerializer.Deserialize<IpcHello>(
                        document.RootElement.GetRawText(),
                        IpcSession.JsonOptions) ??
                        throw new InvalidDataException("Missing Store IPC hello.");

                    // Each role maps to one fixed service SID, and the verified peer SID must
                    // match it. A configured client therefore cannot claim another client's role,
                    // and any unknown role is denied.
                    string expectedSid = request.Role switch
                    {
                        "core" => PipePeerIdentity.ServiceSid("LanlatoCore"),
                        "collector" => PipePeerIdentity.ServiceSid("LanlatoCollector"),
                        "transport" => PipePeerIdentity.ServiceSid("LanlatoTransport"),
                        _ => throw new UnauthorizedAccessException("Store IPC role denied.")
                    };
                    if (!string.Equals(
                            peer.ServiceSid,
                            expectedSid,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UnauthorizedAccessException("Store IPC role/SID mismatch.");
                    }

                    // The acknowledgement is sent before the single request frame is read, with
                    // the same two-second and 128 KiB limits.
                    IpcHelloAck ack = IpcSession.Accept(request, request.Role);
                    await WriteJsonAsync(pipe, ack, cancellation);
                    using JsonDocument frame = await IpcFrame.ReadAsync(
                        pipe,
                        TimeSpan.FromSeconds(2),
                        128 * 1024,
                        cancellation);
                    IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(
                        frame.RootElement.GetRawText(),
                        IpcSession.JsonOptions) ??
                        throw new InvalidDataException("Missing Store IPC message.");
                    // A session is built from the hello's session ID to validate the message. The
                    // dispatcher then authorizes it against the role and the binding scope before
                    // any store call is made.
                    new IpcSession(request.SessionId).Receive(message);
                    IpcDispatcher.Authorize(
                        new IpcDispatchContext(request.Role, current.Initialization.Binding.Scope, current.Initialization.Binding.InstallationId, 1, 1),
                        message);

                    // Each branch pairs one message type with the roles allowed to send it. Every
                    // reply payload echoes the organization ID, the server ID and the caller's
                    // request_id, and a missing property throws before the store is touched.
                    string reply;
                    JsonElement payload;
                    // Health may be requested by any role that passed the handshake.
                    if (message.Type == "health.request")
                    {
                        StoreHealth health = store.Health();
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "health.read",
                            integrity = health.Integrity,
                            cursor = health.Cursor,
                            live_bans = health.LiveBans,
                            pending_outbox = health.PendingOutbox
                        });
                        reply = "health.reply";
                    }
                    else if (
                        message.Type == "collector.ingest" &&
                        request.Role == "collector")
                    {
                        // Any batch that cannot be deserialized is rejected before the store is
                        // called.
                        CollectedBatch batch = JsonSerializer.Deserialize<CollectedBatch>(
                            message.Payload.GetProperty("batch").GetRawText(),
                            IpcSession.JsonOptions) ??
                            throw new InvalidDataException("Missing collector batch.");
                        DateTimeOffset received = message.Payload.GetProperty("received_utc").GetDateTimeOffset();
                        // The timestamp must be non-default and carry a zero UTC offset. A value
                        // with "+02:00" is rejected even if it denotes the same instant.
                        if (received == default || received.Offset != TimeSpan.Zero)
                        {
                            throw new InvalidDataException("Collector ingest timestamp is invalid.");
                        }
                        // clock_trusted is optional and defaults to false. If present but not a
                        // boolean, GetBoolean throws and the connection is quarantined.
                        bool clockTrusted = message.Payload.TryGetProperty(
                                "clock_trusted",
                                out JsonElement trusted) &&
                            trusted.GetBoolean();
                        // The store call reports the new cursor, added events, counted failures
                        // and proposed bans, which are echoed back in the reply.
                        IngestResult result = store.IngestCollected(
                            message.Payload.GetProperty("request_id").GetGuid(),
                            current.Initialization.Binding.Scope,
                            batch,
                            received,
                            clockTrusted);
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "collector.ingest",
                            next_cursor = result.Cursor,
                            added = result.NewEvents,
                            counted = result.CountedFailures,
                            proposed_bans = result.ProposedBans
                        });
                        reply = "collector.ingest_ack";
                    }
                    else if (
                        message.Type == "collector.checkpoint" &&
                        request.Role == "collector")
                    {
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "collector.checkpoint",
                            checkpoint = store.GetCollectorCheckpoint()
                        });
                        reply = "collector.checkpoint_reply";
                    }
                    else if (
                        message.Type == "access.policy_stage" &&
                        request.Role == "transport")
                    {
                        AgentV3AccessPolicies batch =
                            JsonSerializer.Deserialize<AgentV3AccessPolicies>(
                                message.Payload.GetProperty("batch").GetRawText(),
                                IpcSession.JsonOptions) ??
                            throw new InvalidDataException("Missing Access policy batch.");
                        DateTimeOffset received = message.Payload
                            .GetProperty("received_utc")
                            .GetDateTimeOffset();
                        // The staged flag from the store is returned as-is, and the batch's own
                        // sequence number is echoed back.
                        bool staged = store.StageAccessPolicyBatch(batch, received);
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.policy_stage",
                            sequence = batch.Sequence,
                            staged
                        });
                        reply = "access.policy_stage_result";
                    }
                    else if (
                        message.Type == "access.relay_stage" &&
                        request.Role == "transport")
                    {
                        AgentV3AccessRelaySessions batch =
                            JsonSerializer.Deserialize<AgentV3AccessRelaySessions>(
                                message.Payload.GetProperty("batch").GetRawText(),
                                IpcSession.JsonOptions) ??
                            throw new InvalidDataException("Missing Access relay session batch.");
                        DateTimeOffset received = message.Payload
                            .GetProperty("received_utc")
                            .GetDateTimeOffset();
                        // For relay sessions, the reply echoes the batch's server time rather than
                        // a sequence number.
                        bool staged = store.StageAccessRelaySessions(batch, received);
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.relay_stage",
                            server_time = batch.ServerTime,
                            staged
                        });
                        reply = "access.relay_stage_result";
                    }
                    else if (
                        message.Type == "access.relay_claim" &&
                        request.Role == "core")
                    {
                        // The caller supplies both the current time and the maximum number of
                        // sessions to claim. Non-integer values throw before the store is called.
                        BoundAccessRelaySession[] sessions = store.ClaimAccessRelaySessions(
                            message.Payload.GetProperty("now_utc").GetDateTimeOffset(),
                            message.Payload.GetProperty("maximum").GetInt32());
                        // Serialized with the IPC options so the nested store types use the same
                        // shape as the other IPC payloads.
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.relay_claim",
                            sessions
                        }, IpcSession.JsonOptions);
                        reply = "access.relay_claim_result";
                    }
                    else if (
                        message.Type == "access.state" &&
                        request.Role is "transport" or "core")
                    {
                        // The reply combines three separate store reads: the pending batch, local
                        // leases and the last server sequence.
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.state",
                            pending_batch = store.ReadPendingAccessPolicyBatch(),
                            local_leases = store.ReadAccessLocalLeases(),
                            last_server_sequence = store.ReadAccessLastServerSequence()
                        }, IpcSession.JsonOptions);
                        reply = "access.state_reply";
                    }
                    else if (
                        message.Type == "access.effect_prepare" &&
                        request.Role == "core")
                    {
                        AccessEnforcementIntent intent =
                            JsonSerializer.Deserialize<AccessEnforcementIntent>(
                                message.Payload.GetProperty("intent").GetRawText(),
                                IpcSession.JsonOptions) ??
                            throw new InvalidDataException("Missing Access effect intent.");
                        // The lease returned by the store is sent back whole in the reply.
                        AccessLocalLease lease = store.PrepareAccessEffect(
                            intent,
                            message.Payload.GetProperty("now_utc").GetDateTimeOffset());
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.effect_prepare",
                            lease
                        }, IpcSession.JsonOptions);
                        reply = "access.effect_prepare_result";
                    }
                    else if (
                        message.Type == "access.effect_complete" &&
                        request.Role == "core")
                    {
                        // A JSON null for the digest or the effect kind is turned into an
                        // InvalidDataException before the store is called.
                        AccessEffectCompletion accepted = store.CompleteAccessEffect(
                            message.Payload.GetProperty("lease_id").GetGuid(),
                            message.Payload.GetProperty("policy_digest").GetString() ??
                                throw new InvalidDataException("Missing Access policy digest."),
                            message.Payload.GetProperty("effect").GetString() ??
                                throw new InvalidDataException("Missing Access effect kind."),
                            message.Payload.GetProperty("now_utc").GetDateTimeOffset());
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.effect_complete",
                            completion = accepted
                        }, IpcSession.JsonOptions);
                        reply = "access.effect_complete_result";
                    }
                    else if (
                        message.Type == "access.batch_complete" &&
                        request.Role == "core")
                    {
                        // The reply always says completed=true, because any failure in the store
                        // call throws before a reply is built.
                        long sequence = message.Payload
                            .GetProperty("sequence")
                            .GetInt64();
                        store.CompleteAccessPolicyBatch(sequence);
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.batch_complete",
                            sequence,
                            completed = true
                        });
                        reply = "access.batch_complete_result";
                    }
                    else if (
                        message.Type == "access.ack_enqueue" &&
                        request.Role == "core")
                    {
                        // The policy, status and time are all required. Any missing or null value
                        // fails the request before enqueueing.
                        AgentV3AccessPolicy policy =
                            JsonSerializer.Deserialize<AgentV3AccessPolicy>(
                                message.Payload.GetProperty("policy").GetRawText(),
                                IpcSession.JsonOptions) ??
                            throw new InvalidDataException("Missing Access acknowledgement policy.");
                        string status = message.Payload.GetProperty("status").GetString() ??
                            throw new InvalidDataException("Missing Access acknowledgement status.");
                        // error_code must be present but may be JSON null, which maps to a null
                        // code. A non-string, non-null value throws.
                        string? errorCode = message.Payload.GetProperty("error_code").ValueKind == JsonValueKind.Null
                            ? null
                            : message.Payload.GetProperty("error_code").GetString();
                        // The store reports whether a new acknowledgement row was created, and
                        // this is echoed back as enqueued.
                        bool created = store.EnqueueAccessPolicyAcknowledgement(
                            message.Payload.GetProperty("batch_sequence").GetInt64(),
                            policy,
                            status,
                            errorCode,
                            message.Payload.GetProperty("now_utc").GetDateTimeOffset());
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.ack_enqueue",
                            policy_digest = policy.PolicyDigest,
                            enqueued = created
                        });
                        reply = "access.ack_enqueue_result";
                    }
                    else if (
                        message.Type == "access.ack_read" &&
                        request.Role == "transport")
                    {
                        // The caller-supplied maximum bounds how many acknowledgements are
                        // returned.
                        AccessPolicyAcknowledgement[] values = store.ReadAccessPolicyAcknowledgements(
                            message.Payload.GetProperty("maximum").GetInt32());
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.ack_read",
                            acknowledgements = values
                        }, IpcSession.JsonOptions);
                        reply = "access.ack_read_reply";
                    }
                    else if (
                        message.Type == "access.ack_complete" &&
                        request.Role == "transport")
                    {
                        // Completion is keyed by both the acknowledgement ID and the policy
                        // digest, and the store's boolean result is returned.
                        bool completed = store.CompleteAccessPolicyAcknowledgement(
                            message.Payload.GetProperty("ack_id").GetGuid(),
                            message.Payload.GetProperty("policy_digest").GetString() ??
                                throw new InvalidDataException("Missing Access acknowledgement digest."));
                        payload = JsonSerializer.SerializeToElement(new
                        {
                            organization_id = current.Initialization.Binding.Scope.OrganizationId,
                            server_id = current.Initialization.Binding.Scope.ServerId,
                            request_id = message.Payload.GetProperty("request_id").GetGuid(),
                            operation = "access.ack_complete",
                            completed
                        });
                        reply = "access.ack_complete_result";
                    }
                    else
                    {
                        // Any type and role pairing not listed above is refused, and the
                        // connection is quarantined.
                        throw new UnauthorizedAccessException("Store operation denied.");
                    }

                    // The reply uses sequence 2 and a fresh message ID, and it names the request's
                    // message ID so the client can correlate the two.
                    await WriteJsonAsync(
                        pipe,
                        new IpcMessage(
                            request.SessionId,
                            2,
                            Guid.NewGuid(),
                            message.MessageId,
                            reply,
                            payload),
                        cancellation);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // Cancellation during shutdown ends the loop without writing a failure record.
                    return;
                }
                catch (Exception error)
                {
                    // Any other per-connection error is logged by type name and recorded in full.
                    // The pipe is disposed and the loop immediately starts a new round.
                    logger.LogWarning(
                        "Store IPC connection quarantined: {Type}",
                        error.GetType().Name);
                    WriteIpcFailure(error);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                // Errors outside a connection, such as a configuration load or pipe creation
                // failure, are recorded and followed by a one-second pause before retrying.
                WriteIpcFailure(error);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
            }
        }
    }

    /// <summary>
    /// Records the full exception text, including the stack trace, beside the heartbeat file using
    /// the same write-then-move pattern. It is skipped when no heartbeat path is configured.
    /// </summary>
    private void WriteIpcFailure(Exception error)
    {
        try
        {
            if (configuration.HeartbeatPath == null)
            {
                return;
            }
            string directory = Path.GetDirectoryName(configuration.HeartbeatPath)!;
            string detail = error.ToString();
            // Truncated to 16,384 characters, so a 40,000-character trace keeps only its first
            // 16,384.
            if (detail.Length > 16 * 1024)
            {
                detail = detail[..(16 * 1024)];
            }
            string temporary = Path.Combine(
                directory,
                $"last-ipc-error.{Environment.ProcessId}.tmp");
            File.WriteAllText(
                temporary,
                FormattableString.Invariant(
                    $"{DateTimeOffset.UtcNow:O}{Environment.NewLine}{detail}"),
                Encoding.UTF8);
            // The move overwrites the previous record, so only the most recent IPC failure is
            // kept. Any I/O error is swallowed.
            File.Move(temporary, Path.Combine(directory, "last-ipc-error.log"), true);
        }
        catch { }
    }

    /// <summary>
    /// Serializes with the serializer's default options rather than IpcSession.JsonOptions. The
    /// frame is written with the same two-second timeout and 128 KiB limit used for reads.
    /// </summary>
    private static Task WriteJsonAsync<T>(
        Stream stream,
        T value,
        CancellationToken cancellation)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        return IpcFrame.WriteAsync(
            stream,
            bytes,
            TimeSpan.FromSeconds(2),
            128 * 1024,
            cancellation);
    }
}
