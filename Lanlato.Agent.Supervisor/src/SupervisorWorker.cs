/*
 * Runs a supervisor service that checks each configured worker every five seconds. For each worker
 * it reads the heartbeat file age and contents, asks whether the service is running, and writes a
 * health JSON file and a one-line heartbeat file. Stopped or stale workers are restarted through a
 * per-worker circuit gate whose state is saved to disk. Two loops run beside the main loop. One
 * runs the guard executable; its result lands in `guardHealthy`, which the main loop reads. The
 * other serves a named pipe: each connection carries one transport request (agent update, Windows
 * update or gap recovery), checked against stored credentials and signed trust bundles before
 * anything runs.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
using Lanlato.Agent.Store;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Supervisor;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SupervisorWorker : BackgroundService
{
    private readonly SupervisorConfig config;
    private readonly ILogger<SupervisorWorker> logger;
    private readonly IHostApplicationLifetime lifetime;
    /// <summary>
    /// Holds one entry per `config.Workers` item, built once in the constructor and in the same
    /// order. Circuit state persists across restarts through each entry's gate.
    /// </summary>
    private readonly RecoveryState[] recovery;
    /// <summary>
    /// Monotonic start point for the process. Automatic restarts stay off until 60 seconds after
    /// this, so workers that are still starting are not restarted.
    /// </summary>
    private readonly TimeSpan startedAt = SupervisorRecovery.Monotonic();
    /// <summary>
    /// Stored as an int so `Volatile.Read`/`Write` can share it across threads: 1 is healthy, 0 is
    /// degraded. It starts at 1, so the first health write is not marked degraded before the guard
    /// has run once.
    /// </summary>
    private int guardHealthy = 1;

    public SupervisorWorker(
        SupervisorConfig config,
        ILogger<SupervisorWorker> logger,
        IHostApplicationLifetime lifetime)
    {
        this.config = config;
        this.logger = logger;
        this.lifetime = lifetime;
        // Runs once, before any worker circuit is restored from disk.
        SupervisorRecovery.ConsumeMaintenanceAcknowledgement(config);
        recovery = config.Workers
            .Select(worker =>
            {
                // Each worker has its own circuit file. A missing or unreadable file is handled by
                // `CircuitBootstrap.Load`, not here.
                var path = SupervisorRecovery.CircuitPath(config, worker);
                var persisted = CircuitBootstrap.Load(path);
                // The gate calls the persistence callback with each new snapshot. A false return
                // tells the gate the change was not saved. The callback captures `persisted` and
                // updates it, so it always compares against the last snapshot actually written.
                var gate = new SupervisorGate(
                    ComponentCircuit.Restore(
                        persisted,
                        DateTimeOffset.UtcNow,
                        SupervisorRecovery.Monotonic(),
                        genesis: true),
                    next =>
                    {
                        // An unchanged snapshot needs no write and counts as persisted. The four
                        // compared fields are the ones `SameSnapshot` checks.
                        if (SameSnapshot(persisted, next))
                        {
                            return true;
                        }

                        try
                        {
                            CircuitBootstrap.Save(path, next);
                            // `persisted` moves forward only after a successful save. If a write
                            // fails, the next call compares against the older saved snapshot and
                            // tries the write again.
                            persisted = next;
                            return true;
                        }
                        catch (Exception exception)
                        {
                            // Only the exception type is logged, keeping paths and messages out of
                            // the log.
                            logger.LogError(
                                "Recovery state persistence failed for {Worker}: {Type}",
                                worker.Name,
                                exception.GetType().Name);
                            return false;
                        }
                    });

                return new RecoveryState { Worker = worker, Gate = gate };
            })
            .ToArray();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The guard and IPC loops use a linked source so the finally block can stop them even when
        // the loop exits by an exception.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Both background loops start before the first health pass and run alongside it. The
        // finally block awaits them after cancelling the linked source.
        var guard = GuardLoopAsync(cancellation.Token);
        var gapIpc = GapRecoveryIpcLoopAsync(cancellation.Token);
        // Sets the five-second cycle length. A slow restart inside one pass delays the next tick
        // rather than overlapping it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));

        try
        {
            while (true)
            {
                var now = DateTimeOffset.UtcNow;
                // The lease is re-read every cycle. `maintenanceInvalid` alone marks the
                // supervisor degraded even when every worker is healthy.
                var (maintenanceLease, maintenanceInvalid) =
                    SupervisorRecovery.ReadGapRecoveryMaintenance(config, now);
                var states = new List<WorkerHealthState>(recovery.Length);
                foreach (var runtime in recovery)
                {
                    var worker = runtime.Worker;
                    // A missing heartbeat file gives infinite age, which always counts as stale.
                    // It is later published as age -1.
                    var exists = File.Exists(worker.Path);
                    var ageSeconds = exists
                        ? (now - File.GetLastWriteTimeUtc(worker.Path)).TotalSeconds
                        : double.PositiveInfinity;
                    var degraded = false;
                    // Only files of 512 bytes or less are scanned for the `=degraded` marker.
                    // Larger heartbeat files are never treated as degraded.
                    if (exists && new FileInfo(worker.Path).Length <= 512)
                    {
                        try
                        {
                            degraded = File.ReadAllText(worker.Path).Contains("=degraded", StringComparison.Ordinal);
                        }
                        catch
                        {
                            // A read failure on a small heartbeat file counts as degraded rather
                            // than healthy.
                            degraded = true;
                        }
                    }

                    var serviceRunning = false;
                    // If the status query throws, `serviceRunning` stays false and the worker is
                    // treated as stopped. That can lead to a restart attempt.
                    try { serviceRunning = SupervisorRecovery.IsRunning(worker.Name); }
                    catch (Exception exception)
                    {
                        logger.LogWarning(
                            "Service observation failed for {Worker}: {Type}",
                            worker.Name,
                            exception.GetType().Name);
                    }

                    // The staleness limit is at least 45 seconds. For example, MaxAgeSeconds 30
                    // gives a limit of 45, and MaxAgeSeconds 120 gives 120.
                    var stale = ageSeconds > Math.Max(worker.MaxAgeSeconds, 45);
                    var monotonic = SupervisorRecovery.Monotonic();
                    // The policy gets the suppression deadline set after the last restart. While
                    // it reports pending, the worker is published as recovering and skipped by the
                    // restart branch.
                    var restartPending = SupervisorRecoveryPolicy.IsRestartObservationPending(
                        serviceRunning,
                        stale,
                        monotonic,
                        runtime.SuppressRecoveryUntil);
                    var maintenanceScoped = GapRecoveryMaintenanceLeasePolicy.Covers(
                        maintenanceLease,
                        worker.Name);
                    // Precedence is stopped, then stale, then degraded, then healthy. A running
                    // worker with an old heartbeat is stale even if its file says degraded.
                    var state = !serviceRunning ? "stopped" : stale ? "stale" : degraded ? "degraded" : "healthy";
                    // Maintenance scope overrides a pending restart, which overrides the observed
                    // state. Only this published value goes into the health file.
                    var publishedState = maintenanceScoped
                        ? "maintenance"
                        : restartPending
                            ? "recovering"
                            : state;
                    // Only stopped or stale workers are restarted; degraded ones are only
                    // reported. The restart also requires no maintenance scope, no pending
                    // observation, and at least 60 seconds since the supervisor started.
                    if (!maintenanceScoped && !restartPending &&
                        state is "stopped" or "stale" &&
                        SupervisorRecovery.Monotonic() - startedAt >= TimeSpan.FromSeconds(60))
                    {
                        // The MFA worker restarts through a separate helper. The helper receives
                        // gate entry and completion as callbacks and decides itself whether to
                        // call them.
                        if (worker.Name == "LanlatoMfa")
                        {
                            try
                            {
                                var outcome = await SupervisorRecovery.TryRestartMfaAsync(
                                    serviceRunning,
                                    () =>
                                    {
                                        // If the gate throws, the whole application is asked to
                                        // stop before the exception is rethrown, so it never keeps
                                        // running with an unknown circuit state.
                                        try
                                        {
                                            return runtime.Gate.TryEnter(now, monotonic);
                                        }
                                        catch
                                        {
                                            lifetime.StopApplication();
                                            throw;
                                        }
                                    },
                                    completed =>
                                    {
                                        try
                                        {
                                            var completedAt = SupervisorRecovery.Monotonic();
                                            if (completed)
                                            {
                                                runtime.SuppressRecoveryUntil =
                                                    completedAt
                                                    + SupervisorRecoveryPolicy.RestartObservationWindow(
                                                        worker.MaxAgeSeconds);
                                            }
                                            runtime.Gate.CompleteFailure(now, completedAt);
                                        }
                                        catch
                                        {
                                            lifetime.StopApplication();
                                            throw;
                                        }
                                    },
                                    stoppingToken);
                                // A denied gate means the circuit refused a restart this cycle, so
                                // the worker is shown as recovering rather than as its raw state.
                                if (outcome == SupervisorRecovery.MfaRecoveryOutcome.CircuitDenied)
                                {
                                    publishedState = "recovering";
                                }
                                else if (outcome == SupervisorRecovery.MfaRecoveryOutcome.Restarted)
                                {
                                    logger.LogWarning(
                                        "Recovered owned worker {Worker} after {State}.",
                                        worker.Name,
                                        state);
                                }
                            }
                            catch (Exception exception)
                            {
                                logger.LogError(
                                    "Owned worker recovery failed for {Worker}: {Type}",
                                    worker.Name,
                                    exception.GetType().Name);
                            }
                        }
                        else if (runtime.Gate.TryEnter(now, monotonic))
                    {
                        var restarted = false;
                        try
                        {
                            await SupervisorRecovery.RestartAsync(
                                worker.Name,
                                serviceRunning,
                                stoppingToken);
                            restarted = true;
                            logger.LogWarning(
                                "Recovered owned worker {Worker} after {State}.",
                                worker.Name,
                                publishedState);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError(
                                "Owned worker recovery failed for {Worker}: {Type}",
                                worker.Name,
                                exception.GetType().Name);
                        }
                        finally
                        {
                            // The finally block runs whether the restart succeeded or threw, so
                            // each admitted attempt is closed on the gate exactly once.
                            var completedAt = SupervisorRecovery.Monotonic();
                            if (restarted)
                            {
                                // The observation window starts from the restart's completion
                                // time, not from the start of the cycle. A slow restart therefore
                                // does not shorten the window.
                                runtime.SuppressRecoveryUntil =
                                    completedAt
                                    + SupervisorRecoveryPolicy.RestartObservationWindow(
                                        worker.MaxAgeSeconds);
                            }
                            runtime.Gate.CompleteFailure(now, completedAt);
                        } 
                    }
                    }
                    else if (maintenanceScoped && state == "healthy")
                    {
                        // A worker that is healthy while covered by a maintenance lease is
                        // reported to the gate through the maintenance path, not through the
                        // normal success path below.
                        runtime.Gate.CompleteAuthorizedMaintenanceRecovery(
                            SupervisorRecovery.Monotonic());
                    }
                    else if (state == "healthy" && runtime.Gate.TryEnter(now, SupervisorRecovery.Monotonic()))
                    {
                        // The progress sequence increases once per recorded success and is held
                        // only in memory for this process.
                        var progress = ++runtime.ProgressSequence;
                        runtime.Gate.CompleteSuccess(
                            progress,
                            now,
                            SupervisorRecovery.Monotonic());
                        // Zero clears any suppression deadline, so a later failure can restart the
                        // worker without waiting out the old window.
                        runtime.SuppressRecoveryUntil = TimeSpan.Zero;
                    }

                    // Age is rounded up to whole seconds and floored at 0, so 12.2 becomes 13 and
                    // a write time in the future becomes 0. A missing file gives -1. The checked
                    // cast throws on an age too large for a long.
                    states.Add(new(
                        worker.Name,
                        publishedState,
                        double.IsInfinity(ageSeconds) ? -1 : Math.Max(0, checked((long)Math.Ceiling(ageSeconds))),
                        runtime.Gate.State.Mode.ToString().ToLowerInvariant(),
                        runtime.Gate.State.ConsecutiveFailures));
                }

                // Every published status must be healthy, so maintenance and recovering both count
                // as unhealthy. The lease must be valid, every circuit closed, and the guard
                // healthy.
                var supervisorHealthy =
                    states.All(state => state.status == "healthy") &&
                    !maintenanceInvalid &&
                    recovery.All(runtime => runtime.Gate.State.Mode == CircuitMode.Closed)
                    && Volatile.Read(ref guardHealthy) == 1;
                // The health file is rewritten every cycle. The maintenance block appears only
                // while a lease was read, and it is always marked acknowledged.
                await AtomicWriteAsync(config.HealthPath, JsonSerializer.Serialize(new
                {
                    timestamp_utc = now,
                    pid = Environment.ProcessId,
                    status = supervisorHealthy ? "healthy" : "degraded",
                    guard_status = Volatile.Read(ref guardHealthy) == 1 ? "healthy" : "degraded",
                    gap_recovery_maintenance = maintenanceLease is null ? null : new
                    {
                        recovery_id = maintenanceLease.RecoveryId,
                        authorization_sha256 = maintenanceLease.AuthorizationSha256,
                        expires_at_utc = maintenanceLease.ExpiresAtUtc,
                        acknowledged = true,
                    },
                    gap_recovery_maintenance_invalid = maintenanceInvalid,
                    workers = states,
                }), stoppingToken);
                // The heartbeat line has the form `<ISO-8601 time>|pid=<id>|supervisor=<reason>`.
                // Reasons are checked in order: guard, then maintenance, then worker. When all
                // three pass but the supervisor is still unhealthy, the only remaining cause is a
                // non-closed circuit, hence `degraded_circuit`.
                await AtomicWriteAsync(config.HeartbeatPath, $"{now:O}|pid={Environment.ProcessId}|supervisor={(supervisorHealthy ? "active" : Volatile.Read(ref guardHealthy) == 0 ? "degraded_guard" : maintenanceInvalid ? "degraded_maintenance" : states.Any(state => state.status != "healthy") ? "degraded_worker" : "degraded_circuit")}{Environment.NewLine}", stoppingToken);
                logger.LogDebug("Supervisor health state: {State}", supervisorHealthy ? "healthy" : "degraded");

                // Cancellation makes `WaitForNextTickAsync` throw rather than return false.
                // Stopping the service usually leaves the loop through the finally block with an
                // `OperationCanceledException`.
                if (!await timer.WaitForNextTickAsync(stoppingToken))
                {
                    return;
                }
            }
        }
        finally
        {
            // The background loops are cancelled before being awaited. This also covers exits
            // caused by an exception in the health pass, not only by the host stopping.
            cancellation.Cancel();
            // Cancellation exceptions from a loop are ignored. Any other exception from the guard
            // or IPC loop surfaces here, when the service shuts down.
            try { await guard; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            try { await gapIpc; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        }
    }

    private async Task GapRecoveryIpcLoopAsync(CancellationToken cancellation)
    {
        // The IPC loop needs the installation id, the owner and peer identities, and the transport
        // state file. If any is missing, it ends at once and no pipe is served.
        if (config.InstallationId == Guid.Empty ||
            config.OwnerSid is null ||
            config.TransportPeer is null ||
            config.TransportStatePath is null)
        {
            return;
        }

        // Windows Update work files live in a `windows-update` folder beside the health file.
        var updateWorkDirectory = Path.Combine(
            Path.GetDirectoryName(config.HealthPath)!,
            "windows-update");
        // One coordinator is created for the whole loop and shared by every connection. Its state
        // therefore outlasts individual pipes.
        var updateCoordinator = new WindowsUpdateInstallCoordinator(updateWorkDirectory, cancellation);

        while (!cancellation.IsCancellationRequested)
        {
            // The stage name follows each step. It tells an idle listener timeout apart from other
            // timeouts, and it is written to the diagnostic file.
            var stage = "listener_create";
            try
            {
                // A fresh pipe listener is created for every connection, and `using` disposes it
                // at the end of each pass. Each connection carries one hello and one request.
                using var pipe = LocalPipeListener.Create(
                    config.InstallationId,
                    "supervisor",
                    config.OwnerSid,
                    [config.TransportPeer.ServiceSid]);
                stage = "listener_wait";
                // An idle wait ends after 10 seconds with a `TimeoutException`. The catch for the
                // `listener_wait` stage swallows it, and the loop opens a new listener.
                await pipe.WaitForConnectionAsync(cancellation)
                    .WaitAsync(TimeSpan.FromSeconds(10), cancellation);
                stage = "peer_verify";
                // The client identity is checked against the configured transport peer before any
                // bytes are read from it.
                PipePeerIdentity.VerifyClient(pipe, config.TransportPeer);

                stage = "hello_read";
                // Each frame read has a 2-second limit and a size cap, so a peer that stalls or
                // sends too much fails the connection.
                using var helloFrame = await IpcFrame.ReadAsync(
                    pipe,
                    TimeSpan.FromSeconds(2),
                    IpcFrame.MaximumBytes,
                    cancellation);
                var hello = JsonSerializer.Deserialize<IpcHello>(
                        helloFrame.RootElement.GetRawText(),
                        IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Missing Supervisor IPC hello.");
                // Only a hello declaring the `transport` role is accepted. Any other role ends the
                // connection as unauthorized.
                if (hello.Role != "transport")
                {
                    throw new UnauthorizedAccessException(
                        "Supervisor IPC peer role rejected.");
                }
                stage = "hello_reply";
                await WriteIpcAsync(pipe, IpcSession.Accept(hello, "transport"), cancellation);

                stage = "request_read";
                using var requestFrame = await IpcFrame.ReadAsync(
                    pipe,
                    TimeSpan.FromSeconds(2),
                    IpcFrame.MaximumBytes,
                    cancellation);
                var message = JsonSerializer.Deserialize<IpcMessage>(
                        requestFrame.RootElement.GetRawText(),
                        IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Missing Supervisor recovery request.");
                // The session is keyed to the hello's session id. The request passes through it
                // before authorization, and replies are built from it.
                var session = new IpcSession(hello.SessionId);
                session.Receive(message);
                stage = "credentials_read";
                // Credentials are re-read from the protected state file for every request and
                // checked against this installation. Changes on disk take effect on the next
                // connection.
                var credentials = MachineProtectedFile.ReadJson<AgentV3Credentials>(
                    config.TransportStatePath);
                AgentV3Wire.ValidateCredentials(credentials, config.InstallationId);
                stage = "ipc_authorize";
                // The dispatcher authorizes the message against the transport role, the server
                // scope from the credentials, the installation id, the policy version and the
                // agent epoch.
                var authorized = IpcDispatcher.Authorize(
                    new IpcDispatchContext(
                        "transport",
                        new ServerScope(
                            credentials.OrganizationId,
                            credentials.ServerId),
                        credentials.InstallationId,
                        credentials.PolicyVersion,
                        credentials.AgentEpoch),
                    message);
                // Agent update requests are answered here. `continue` disposes the pipe and skips
                // the gap-recovery path.
                if (authorized.Type == "agent_update.submit")
                {
                    stage = "agent_update_submit";
                    var progress = await SubmitAgentUpdateAsync(
                        authorized,
                        credentials,
                        cancellation);
                    var result = JsonSerializer.SerializeToElement(
                        new { request_id = authorized.RequestId, result = progress },
                        AgentV3Wire.Json);
                    await WriteIpcAsync(
                        pipe,
                        session.Reply(message, "agent_update.result", result),
                        cancellation);
                    continue;
                }
                if (authorized.Type == "windows_update.submit")
                {
                    stage = "windows_update_submit";
                    // The Windows update submission is synchronous. The shared coordinator does
                    // the work, and the connection waits only for the returned result.
                    var progress = SubmitWindowsUpdate(authorized, credentials, updateCoordinator);
                    var result = JsonSerializer.SerializeToElement(
                        new { request_id = authorized.RequestId, result = progress },
                        AgentV3Wire.Json);
                    await WriteIpcAsync(
                        pipe,
                        session.Reply(message, "windows_update.result", result),
                        cancellation);
                    continue;
                }
                // The boot identity comes from the installation id and the Windows boot counter.
                // Verification and management proofs are then tied to the current boot.
                var currentBoot = AgentBootIdentity.Derive(
                    config.InstallationId,
                    WindowsBootCounter.Read());
                stage = "submission_verify";
                var verified = GapRecoverySubmissionVerifier.Verify(
                    authorized,
                    credentials,
                    DateTimeOffset.UtcNow,
                    currentBoot);
                stage = "recovery_execute";
                var outcome = await ExecuteGapRecoveryAsync(
                    verified,
                    credentials,
                    currentBoot,
                    cancellation);
                // The response includes the envelope digest, so the caller can match the result to
                // the exact signed request.
                var response = JsonSerializer.SerializeToElement(new
                {
                    request_id = verified.RequestId,
                    status = outcome.Status,
                    error_code = outcome.ErrorCode,
                    signed_envelope_sha256 = verified.SignedEnvelopeSha256,
                    executed = outcome.Executed,
                });
                stage = "response_write";
                await WriteIpcAsync(pipe, session.Reply(message, "recovery.result", response), cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (TimeoutException) when (stage == "listener_wait")
            {
            }
            catch (TimeoutException exception)
            {
                await RecordRecoveryIpcFailureAsync(stage, exception, cancellation);
            }
            catch (Exception exception)
            {
                logger.LogWarning(
                    "Supervisor recovery IPC connection quarantined: {Type}",
                    exception.GetType().Name);
                await RecordRecoveryIpcFailureAsync(stage, exception, cancellation);
                // The pause limits how fast failing connections repeat. If cancelled, it throws
                // out of the catch and ends the loop task, which `ExecuteAsync` then absorbs.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
            }
        }
    }

    private async Task<AgentV3UpdateProgress> SubmitAgentUpdateAsync(
        AuthorizedIpcCommand request,
        AgentV3Credentials credentials,
        CancellationToken cancellation)
    {
        // Agent updates reuse the Windows update binding and trust roots. A missing config, or a
        // scope, installation or epoch mismatch, returns a rejected progress instead of throwing.
        var now = DateTimeOffset.UtcNow;
        var update = config.WindowsUpdate;
        if (update is null ||
            update.Binding.Scope != request.Scope ||
            update.Binding.InstallationId != credentials.InstallationId ||
            update.AgentEpoch != credentials.AgentEpoch)
        {
            return new AgentV3UpdateProgress(
                "rejected",
                now,
                "E_AGENT_UPDATE_EXECUTOR_UNAVAILABLE");
        }
        // The trust bundle in the payload is checked against the configured roots. Its version
        // must equal the version stored in the credentials, or the request is refused.
        var bundle = AgentV3Trust.Verify(
            Encoding.UTF8.GetBytes(request.Payload.GetProperty("trust_bundle").GetRawText()),
            update.TrustRoots,
            now);
        if (bundle.BundleVersion != credentials.TrustBundleVersion)
        {
            throw new UnauthorizedAccessException("Agent update trust version rejected.");
        }
        // The signed command is checked with a copy of the credentials whose trusted command keys
        // and versions come from the bundle just verified. The stored credentials are not changed.
        var command = AgentV3CommandVerifier.Verify(
            Encoding.UTF8.GetBytes(request.Payload.GetProperty("signed_command").GetRawText()),
            credentials with
            {
                TrustedBundleVersion = bundle.BundleVersion,
                TrustAcknowledgedVersion = bundle.BundleVersion,
                TrustedCommandKeys = bundle.CommandKeys,
            },
            now);
        // The signed command must carry the same id as the IPC request and be an install command.
        // This stops a valid signature from being reused for another request or command type.
        if (command.CommandId != request.RequestId ||
            command.Type != "agent.update.install")
        {
            throw new UnauthorizedAccessException(
                "Agent update IPC request is not bound to its signed command.");
        }
        return await PortalAgentUpdate.SubmitAsync(command, credentials, cancellation);
    }

    /// <summary>
    /// Mirrors the agent update checks, with three differences. Scope is compared with the
    /// credentials rather than the request, a trust version mismatch returns a rejected result
    /// instead of throwing, and the coordinator runs the command.
    /// </summary>
    private WindowsUpdateInstallResult SubmitWindowsUpdate(
        AuthorizedIpcCommand request,
        AgentV3Credentials credentials,
        WindowsUpdateInstallCoordinator coordinator)
    {
        var update = config.WindowsUpdate;
        if (update is null)
        {
            return new WindowsUpdateInstallResult(
                "rejected", "E_PRIVILEGED_EXECUTOR_UNAVAILABLE", 0, 0, false, false, null, null, null);
        }
        if (update.Binding.Scope != new ServerScope(
                credentials.OrganizationId,
                credentials.ServerId) ||
            update.Binding.InstallationId != credentials.InstallationId ||
            update.AgentEpoch != credentials.AgentEpoch)
        {
            return new WindowsUpdateInstallResult(
                "rejected", "E_WINDOWS_UPDATE_SCOPE", 0, 0, false, false, null, null, null);
        }
        var now = DateTimeOffset.UtcNow;
        var bundle = AgentV3Trust.Verify(
            Encoding.UTF8.GetBytes(request.Payload.GetProperty("trust_bundle").GetRawText()),
            update.TrustRoots,
            now);
        if (bundle.BundleVersion != credentials.TrustBundleVersion)
        {
            return new WindowsUpdateInstallResult(
                "rejected", "E_WINDOWS_UPDATE_TRUST_VERSION", 0, 0, false, false, null, null, null);
        }
        var signedCommandBytes = Encoding.UTF8.GetBytes(
            request.Payload.GetProperty("signed_command").GetRawText());
        var command = AgentV3CommandVerifier.Verify(
            signedCommandBytes,
            credentials with
            {
                TrustedBundleVersion = bundle.BundleVersion,
                TrustAcknowledgedVersion = bundle.BundleVersion,
                TrustedCommandKeys = bundle.CommandKeys,
            },
            now);
        // Discovery (`windows.update.check`) may omit a start deadline. Every other command must
        // be in the allowed list and must carry a start deadline.
        var discovery = command.Type == "windows.update.check";
        if (command.CommandId != request.RequestId ||
            command.Type != request.Operation ||
            (!discovery && (command.Type is not
                ("windows.update.install" or
                 "windows.reboot" or
                 "windows.reboot.review" or
                 "windows.defender.quick_scan") ||
             command.WindowsUpdateStartDeadline is null)))
        {
            throw new UnauthorizedAccessException(
                "Windows Update IPC request is not bound to its signed command.");
        }
        // The command digest is the lowercase hex SHA-256 of the canonicalized signed command.
        // Discovery has no start deadline, so its command expiry is used as the deadline instead.
        return coordinator.Submit(
            request.RequestId,
            Convert.ToHexString(
                    SHA256.HashData(CommandSignature.Canonicalize(signedCommandBytes)))
                .ToLowerInvariant(),
            command.WindowsUpdateStartDeadline ?? command.ExpiresAt,
            bundle.BundleVersion,
            command.Type is "windows.reboot" or
                "windows.reboot.review",
            command.RequirePendingUpdate,
            command.Type == "windows.reboot.review",
            command.ApprovedSessionDigest,
            command.Type == "windows.defender.quick_scan",
            discovery);
    }

    /// <summary>
    /// Writes only the most recent IPC failure, overwriting one fixed file beside the health file.
    /// It stores the stage, exception type and HResult, with no message text.
    /// </summary>
    private async Task RecordRecoveryIpcFailureAsync(
        string stage,
        Exception error,
        CancellationToken cancellation)
    {
        try
        {
            var diagnostic = Path.Combine(
                Path.GetDirectoryName(config.HealthPath)!,
                "recovery-ipc-error.json");
            var content = JsonSerializer.Serialize(new
            {
                timestamp_utc = DateTimeOffset.UtcNow,
                stage,
                exception_type = error.GetType().Name,
                hresult = error.HResult,
            });
            await AtomicWriteAsync(diagnostic, content, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation is rethrown so the IPC loop can stop. Any other failure to write the
            // diagnostic is dropped.
            throw;
        }
        catch
        {
            // Diagnostic persistence must never weaken recovery authority.
        }
    }

    /// <summary>
    /// The checks run in a fixed order: configuration, binding, clock, then management proof. Each
    /// early rejection happens before the replay fence is touched, so it leaves no fence record and
    /// reports `executed` false.
    /// </summary>
    private async Task<SupervisorGapRecoveryResult> ExecuteGapRecoveryAsync(
        VerifiedGapRecoverySubmission verified,
        AgentV3Credentials credentials,
        Guid currentBootId,
        CancellationToken cancellation)
    {
        var settings = config.GapRecovery;
        if (settings is null)
        {
            return new SupervisorGapRecoveryResult(
                "rejected",
                "E_PRIVILEGED_EXECUTOR_UNAVAILABLE",
                false);
        }
        if (settings.Binding.Scope != new ServerScope(
                credentials.OrganizationId,
                credentials.ServerId) ||
            settings.Binding.InstallationId != credentials.InstallationId)
        {
            return new SupervisorGapRecoveryResult(
                "rejected",
                "E_RECOVERY_CONFIGURATION",
                false);
        }
        var now = DateTimeOffset.UtcNow;
        // Recovery runs only when the credentials show a recent, consistent server time; see
        // `ClockTrusted`.
        if (!ClockTrusted(credentials, now))
        {
            return new SupervisorGapRecoveryResult(
                "rejected",
                "E_RECOVERY_CLOCK_UNTRUSTED",
                false);
        }
        var proof = new GapRecoveryManagementProof(settings.ManagementProofDirectory);
        // Waits up to about a minute for a management proof bound to this request and boot before
        // giving up.
        if (!await WaitForManagementProofAsync(
                proof,
                verified,
                currentBootId,
                cancellation))
        {
            return new SupervisorGapRecoveryResult(
                "rejected",
                "E_INDEPENDENT_MANAGEMENT_REQUIRED",
                false);
        }
        var fence = new GapRecoveryReplayFence(settings.ReplayDirectory);
        // The fence keys on request id and envelope digest. `Execute` is false when the request
        // already has a record, and that recorded outcome is returned instead of running again.
        var admission = fence.Admit(
            verified.RequestId,
            verified.SignedEnvelopeSha256,
            verified.Authorization.ExpiresAtUtc,
            now);
        if (!admission.Execute)
        {
            // Replays report the stored result. Succeeded and failed count as executed, rejected
            // does not, and any other stored state is reported as an unknown outcome with
            // `executed` true.
            return admission.Record!.State switch
            {
                "succeeded" => new SupervisorGapRecoveryResult(
                    "succeeded",
                    null,
                    true),
                "failed" => new SupervisorGapRecoveryResult(
                    "failed",
                    admission.Record.ErrorCode ?? "E_RECOVERY_FAILED",
                    true),
                "rejected" => new SupervisorGapRecoveryResult(
                    "rejected",
                    admission.Record.ErrorCode ?? "E_RECOVERY_REJECTED",
                    false),
                _ => new SupervisorGapRecoveryResult(
                    "unknown_outcome",
                    "E_RECOVERY_OUTCOME_UNKNOWN",
                    true)
            };
        }
        try
        {
            // Only the collector and store workers are passed to the recovery runtime, keyed by
            // name with the path to their heartbeat files.
            var knownWorkers = config.Workers
                .Where(worker => worker.Name is "LanlatoCollector" or "LanlatoStore")
                .ToDictionary(
                    worker => worker.Name,
                    worker => worker.Path,
                    StringComparer.Ordinal);
            var runtime = new WindowsGapRecoveryServiceRuntime(
                settings.DataRoot,
                config.HealthPath,
                knownWorkers);
            var executionRequest = new CollectorGapRecoveryExecutionRequest(
                verified.Authorization,
                settings.Binding,
                credentials.AgentEpoch,
                settings.DataRoot,
                settings.DatabasePath,
                settings.CheckpointPath,
                settings.TransportSpoolDirectory,
                settings.EvidenceRoot,
                settings.ReplacementRoot,
                settings.SwitchRoot);
            // The executor receives callbacks that re-check the management proof and the clock
            // during execution, not just once before it starts.
            await CollectorGapRecoveryExecutor.ExecuteAsync(
                executionRequest,
                runtime,
                _ => Task.FromResult(VerifyManagementProof(
                    proof,
                    verified,
                    currentBootId)),
                () => ClockTrusted(credentials, DateTimeOffset.UtcNow),
                () => DateTimeOffset.UtcNow,
                cancellation);
            // Success is written to the fence before proof retention. A later retention failure
            // cannot turn a completed recovery into a failure.
            fence.Complete(
                verified.RequestId,
                verified.SignedEnvelopeSha256,
                "succeeded",
                null,
                DateTimeOffset.UtcNow);
            try
            {
                proof.Complete(verified.RequestId);
            }
            catch (Exception retentionFailure)
                when (retentionFailure is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(
                    "Gap recovery proof retention failed: {Type}",
                    retentionFailure.GetType().Name);
            }
            return new SupervisorGapRecoveryResult("succeeded", null, true);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException or
            UnauthorizedAccessException or ArgumentException or TimeoutException or
            System.ComponentModel.Win32Exception)
        {
            try
            {
                fence.Complete(
                    verified.RequestId,
                    verified.SignedEnvelopeSha256,
                    "failed",
                    "E_RECOVERY_FAILED",
                    DateTimeOffset.UtcNow);
            }
            catch (Exception terminalFailure)
            {
                logger.LogError(
                    "Gap recovery terminal persistence failed: {Type}",
                    terminalFailure.GetType().Name);
                // If the failure cannot be written to the fence, the exception is rethrown. The
                // IPC loop then records it rather than reporting a result that was never
                // persisted.
                throw;
            }
            logger.LogWarning("Gap recovery failed closed: {Type}", exception.GetType().Name);
            return new SupervisorGapRecoveryResult(
                "failed",
                "E_RECOVERY_FAILED",
                true);
        }
    }

    /// <summary>
    /// Turns the listed verification exceptions into false. Other exception types still propagate
    /// to the caller.
    /// </summary>
    private static bool VerifyManagementProof(
        GapRecoveryManagementProof proof,
        VerifiedGapRecoverySubmission verified,
        Guid currentBootId)
    {
        try
        {
            proof.Verify(
                verified.RequestId,
                currentBootId,
                verified.Authorization.ExpiresAtUtc,
                DateTimeOffset.UtcNow);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static async Task<bool> WaitForManagementProofAsync(
        GapRecoveryManagementProof proof,
        VerifiedGapRecoverySubmission verified,
        Guid currentBootId,
        CancellationToken cancellation)
    {
        // The deadline is the earlier of 5 seconds before the authorization expires and one minute
        // from now. For example, an authorization expiring in 30 seconds gives 25 seconds, and one
        // expiring in ten minutes gives one minute.
        var deadline = new[]
        {
            verified.Authorization.ExpiresAtUtc.AddSeconds(-5),
            DateTimeOffset.UtcNow.AddMinutes(1),
        }.Min();
        while (true)
        {
            // The proof is checked before the deadline, so at least one check happens even when
            // the deadline has already passed.
            if (VerifyManagementProof(proof, verified, currentBootId))
            {
                return true;
            }
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }
            // Polls once per second. Cancellation ends the wait with an exception rather than a
            // false return.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation);
        }
    }

    /// <summary>
    /// Requires both server time fields, every offset exactly UTC, and an observation at most 5
    /// seconds in the future and at most 2 minutes old.
    /// </summary>
    private static bool ClockTrusted(AgentV3Credentials credentials, DateTimeOffset nowUtc)
    {
        if (!credentials.LastServerTimeUtc.HasValue ||
            !credentials.LastServerTimeObservedAtUtc.HasValue ||
            credentials.LastServerTimeUtc.Value.Offset != TimeSpan.Zero ||
            credentials.LastServerTimeObservedAtUtc.Value.Offset != TimeSpan.Zero ||
            nowUtc.Offset != TimeSpan.Zero ||
            credentials.LastServerTimeObservedAtUtc.Value > nowUtc.AddSeconds(5) ||
            nowUtc - credentials.LastServerTimeObservedAtUtc.Value >
                TimeSpan.FromMinutes(2))
        {
            return false;
        }
        // The server time may differ from its local observation time by at most 2 minutes either
        // way. A 90-second gap passes, a 150-second gap fails.
        return (credentials.LastServerTimeObservedAtUtc.Value -
                credentials.LastServerTimeUtc.Value).Duration() <= TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Values are serialized with default JSON options, not `IpcSession.JsonOptions`. Each frame
    /// write has the same 2-second limit and size cap as reads.
    /// </summary>
    private static Task WriteIpcAsync<T>(
        Stream stream,
        T value,
        CancellationToken cancellation) =>
        IpcFrame.WriteAsync(
            stream,
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)),
            TimeSpan.FromSeconds(2),
            IpcFrame.MaximumBytes,
            cancellation);

    /// <summary>
    /// Runs the guard executable once per pass with the guard config. Each pass overwrites the
    /// shared health flag, so only the latest run counts.
    /// </summary>
    private async Task GuardLoopAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Each run is limited to 15 seconds and 128 MiB.
                var result = await JobProcess.RunAsync(
                    config.GuardExecutable,
                    [
                        "--once",
                        config.GuardConfig
                    ],
                    TimeSpan.FromSeconds(15),
                    128 * 1024 * 1024,
                    1,
                    cancellation,
                    10);
                // Counts as healthy only when the exit was confirmed, with no timeout, no
                // cancellation and exit code 0.
                Volatile.Write(
                    ref guardHealthy,
                    result.ExitConfirmed && !result.TimedOut && !result.Cancelled
                    && result.ExitCode == 0
                        ? 1
                        : 0);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // A failure to launch or monitor the guard marks it degraded, the same as a failed
                // run.
                Volatile.Write(ref guardHealthy, 0);
                logger.LogWarning(
                    "Guard worker failed: {Type}",
                    exception.GetType().Name);
            }

            // Waits 10 seconds between guard runs. Cancellation throws out of the delay and ends
            // the loop task.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellation);
        }
    }

    private static async Task AtomicWriteAsync(string path, string content, CancellationToken cancellation)
    {
        await AtomicTextFile.WriteAsync(path, content, cancellation);
    }

    /// <summary>
    /// `FailedProbesUtc` is compared in order, so the same probes in a different order count as a
    /// change and are written again.
    /// </summary>
    private static bool SameSnapshot(CircuitSnapshot left, CircuitSnapshot right) =>
        left.Mode == right.Mode &&
        left.ConsecutiveFailures == right.ConsecutiveFailures &&
        left.RetryAfterUtc == right.RetryAfterUtc &&
        left.FailedProbesUtc.SequenceEqual(right.FailedProbesUtc);

    /// <summary>
    /// Each worker's health appears in the health file's `workers` array. `age_seconds` is -1 when
    /// the heartbeat file is missing.
    /// </summary>
    private sealed record WorkerHealthState(
        string Name,
        string status,
        long age_seconds,
        string recovery_mode,
        int recovery_failures);

    private sealed class RecoveryState
    {
        public required WorkerHeartbeat Worker { get; init; }

        public required SupervisorGate Gate { get; init; }

        /// <summary>
        /// Only ever increases, and only in the healthy-success path.
        /// </summary>
        public long ProgressSequence { get; set; }

        /// <summary>
        /// A monotonic deadline, not wall-clock time. Zero means no suppression, and it is reset to
        /// zero on each recorded success.
        /// </summary>
        public TimeSpan SuppressRecoveryUntil { get; set; }
    }
}
