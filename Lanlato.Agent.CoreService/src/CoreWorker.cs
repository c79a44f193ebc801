using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.CoreService;

/// <summary>
/// Runs the Access enforcement and relay cycles every 5 seconds, answers the broker's authority
/// queries, and writes the heartbeat on its own timer so a slow cycle never makes it stale. The
/// cycle and authority rules are portable; only the members that reach pipes are Windows-only.
/// </summary>
internal sealed class CoreWorker(LanlatoCoreConfiguration config, ILogger<CoreWorker> logger) : BackgroundService
{
    // Set by the cycle loop when its last pass failed, read by the heartbeat.
    private volatile bool degraded;

    [SupportedOSPlatform("windows")]
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loops stop with the host, or when a failed heartbeat write ends this method.
        using var loops = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        Task cycles = CycleLoopAsync(loops.Token);
        Task authority = AuthorityLoopAsync(loops.Token);
        using var heartbeat = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            // do-while writes the first heartbeat at once rather than after the first tick.
            do
            {
                await AtomicTextFile.WriteAsync(
                    config.HeartbeatPath,
                    $"{DateTimeOffset.UtcNow:O}|pid={Environment.ProcessId}|core={(degraded ? "degraded" : "active")}{Environment.NewLine}",
                    stoppingToken);
            }
            while (await heartbeat.WaitForNextTickAsync(stoppingToken));
        }
        finally
        {
            loops.Cancel();
            try { await Task.WhenAll(cycles, authority); }
            catch (OperationCanceledException) when (loops.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Applies the staged batch step by step, as AccessEnforcementReconciler.Next asks: each
    /// platform effect is prepared in the Store, executed and verified, completed, and the state
    /// read again; each acknowledgement or rejection is queued and its policy leaves the remote
    /// set. Once nothing is left, the batch is completed, which lets Transport fetch the next one.
    /// </summary>
    internal static async Task RunEnforcementCycleAsync(
        IAccessCoreBoundary boundary,
        Func<AgentV3AccessPolicy, bool>? localPermission,
        DateTimeOffset nowUtc,
        CancellationToken cancellation)
    {
        AccessStoreSnapshot snapshot = await boundary.ReadStateAsync(cancellation).ConfigureAwait(false);
        AgentV3AccessPolicies? batch = snapshot.PendingBatch;
        // Validated against the server's own time, as the Store did on receipt; whether an apply
        // has expired since is the reconciler's judgement against now.
        List<ValidatedAccessPolicy> remote = batch is null
            ? []
            : [.. AccessEnforcementPolicy.ValidateBatch(batch, batch.ServerTime, batch.Sequence - 1)];
        while (AccessEnforcementReconciler.Next(snapshot.LocalLeases, remote, nowUtc, localPermission) is { } intent)
        {
            if (intent.Kind is "apply" or "remove")
            {
                await boundary.PrepareEffectAsync(intent, nowUtc, cancellation).ConfigureAwait(false);
                // An unverified effect stays prepared in the Store, and the next cycle resumes it.
                if (!await boundary.ExecuteAndVerifyEffectAsync(intent, cancellation).ConfigureAwait(false))
                    throw new InvalidOperationException("Access platform effect was not verified.");
                await boundary.CompleteEffectAsync(intent, nowUtc, cancellation).ConfigureAwait(false);
                snapshot = await boundary.ReadStateAsync(cancellation).ConfigureAwait(false);
                continue;
            }
            // The other kinds answer a policy of the pending batch: acknowledge_apply and
            // acknowledge_remove as applied, reject with its reason as the error code.
            var rejected = intent.Kind == "reject";
            await boundary.EnqueueAcknowledgementAsync(batch!.Sequence, intent.Policy, rejected ? "rejected" : "applied",
                rejected ? intent.Reason : null, nowUtc, cancellation).ConfigureAwait(false);
            remote.RemoveAll(policy => policy.Wire == intent.Policy);
        }
        if (batch is not null) await boundary.CompleteBatchAsync(batch.Sequence, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Authority holds only for an active, unexpired local lease with the queried grant, lease and
    /// resource. The registration sends the caller's request, session and SID back with the
    /// lease's RDP endpoint (the server overlay address and port) and expiry; null refuses.
    /// </summary>
    internal static AccessBrokerLeaseRegisterRequest? Authorize(
        AccessBrokerAuthorityQuery query,
        IReadOnlyCollection<AccessLocalLease> leases,
        DateTimeOffset nowUtc)
    {
        foreach (var lease in leases.Where(lease => lease.Phase == "active"))
        {
            var policy = AccessEnforcementPolicy.ValidateStored(lease.Policy);
            if (policy.LeaseId == query.Request.LeaseId && policy.GrantId == query.Request.GrantId
                && policy.ResourceId == query.Request.ResourceId && policy.ExpiresAt > nowUtc)
                return new(1, query.CorrelationId, policy.ResourceId, query.Request.RequestId, policy.GrantId, policy.LeaseId,
                    query.WindowsSessionId, query.SubjectSid, policy.ServerOverlayIpv4.ToString(), lease.Policy.TcpPort, policy.ExpiresAt);
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    private async Task CycleLoopAsync(CancellationToken stoppingToken)
    {
        var boundary = new AccessCoreRuntimeBoundary(config.InstallationId, config.StorePeer, config.Scope,
            new AccessBrokerPlatformEffectPipeClient(config.InstallationId, config.BrokerPeer));
        // Core may not drive wg.exe itself: every relay session moves the server peer through the
        // broker's relay endpoint operation, over UDP or the stream fallback. The direct runners
        // are then never reached.
        AccessRelayCoreOrchestrator? relay = config.RelayEnabled
            ? new(new AccessRelayCoreRuntimeBoundary(
                config.InstallationId, config.StorePeer, config.Scope, config.AccessTunnelName!, config.AccessWireGuardListenPort,
                null!, null!,
                endpointFactory: BrokerEndpoint,
                brokerUdpFactory: session => new WireGuardRelaySessionCoordinator(
                    new RelayUdpDatagramConnector(), new RelayLoopbackDatagramPumpFactory(),
                    new WireGuardRelayEndpointCoordinator(BrokerEndpoint(session))),
                enableLeaseRenewal: config.LeaseRenewalEnabled))
            : null;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            do
            {
                var failed = false;
                try
                {
                    await RunEnforcementCycleAsync(boundary, policy => AccessHostServicePermissionFile.ReadFailClosed().Allows(policy),
                        DateTimeOffset.UtcNow, stoppingToken);
                }
                catch (Exception failure) when (!stoppingToken.IsCancellationRequested)
                {
                    failed = true;
                    logger.LogWarning("LanlatoCore enforcement cycle failed: {Type}", failure.GetType().Name);
                }
                if (relay is not null)
                {
                    try
                    {
                        // A session's own fault is reported here; it does not mark Core degraded.
                        foreach (var failure in (await relay.RunCycleAsync(DateTimeOffset.UtcNow, stoppingToken)).Failures)
                            logger.LogWarning("LanlatoCore relay session failed: {Type}", failure.GetType().Name);
                    }
                    catch (Exception failure) when (!stoppingToken.IsCancellationRequested)
                    {
                        failed = true;
                        logger.LogWarning("LanlatoCore relay cycle failed: {Type}", failure.GetType().Name);
                    }
                }
                degraded = failed;
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        finally
        {
            // Sessions end through the stopping token; this waits for them to restore their peers.
            if (relay is not null) await relay.StopAsync();
        }
    }

    [SupportedOSPlatform("windows")]
    private AccessBrokerRelayEndpointPipeClient BrokerEndpoint(BoundAccessRelaySession session) =>
        new(config.InstallationId, config.BrokerPeer, session.Policy, config.AccessTunnelName!);

    /// <summary>
    /// Serves one access.authorize per connection on a pipe only the owner and the broker's
    /// service SID may open. A refusal is answered with "error"; any other failure is logged by
    /// type and the connection dropped.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task AuthorityLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = LocalPipeListener.Create(
                    config.InstallationId, AccessCoreAuthorityPipeClient.PipeRole, config.OwnerSid, [config.BrokerPeer.ServiceSid]);
                await pipe.WaitForConnectionAsync(stoppingToken);
                // The peer is verified before any byte is read from it.
                PipePeerIdentity.VerifyClient(pipe, config.BrokerPeer);
                using JsonDocument helloFrame = await IpcFrame.ReadAsync(
                    pipe, TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, stoppingToken);
                IpcHello hello = JsonSerializer.Deserialize<IpcHello>(helloFrame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("LanlatoCore authority hello missing.");
                await WriteAsync(pipe, IpcSession.Accept(hello, AccessCoreAuthorityPipeClient.ClientRole), stoppingToken);
                var session = new IpcSession(hello.SessionId);
                using JsonDocument frame = await IpcFrame.ReadAsync(
                    pipe, TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, stoppingToken);
                IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(frame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("LanlatoCore authority message missing.");
                session.Receive(message);
                if (message.Type != AccessCoreAuthorityPipeClient.RequestType)
                    throw new UnauthorizedAccessException("LanlatoCore authority operation denied.");
                AccessBrokerAuthorityQuery query = AccessBrokerAuthorityProtocol.Parse(message.Payload);
                AccessStoreSnapshot snapshot = await AccessStorePipeClient.ReadForCoreAsync(
                    config.InstallationId, config.StorePeer, config.Scope, stoppingToken);
                AccessBrokerLeaseRegisterRequest? registration = Authorize(query, snapshot.LocalLeases, DateTimeOffset.UtcNow);
                await WriteAsync(pipe, registration is null
                    ? session.Reply(message, "error", JsonSerializer.SerializeToElement(
                        new { schema_version = 1, correlation_id = query.CorrelationId }, IpcSession.JsonOptions))
                    : session.Reply(message, AccessCoreAuthorityPipeClient.ResultType,
                        JsonSerializer.SerializeToElement(registration, IpcSession.JsonOptions)), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception failure)
            {
                logger.LogWarning("LanlatoCore authority connection quarantined: {Type}", failure.GetType().Name);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation) =>
        IpcFrame.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(value, IpcSession.JsonOptions),
            TimeSpan.FromSeconds(2), AccessBrokerControlProtocol.MaximumRequestBytes, cancellation);
}
