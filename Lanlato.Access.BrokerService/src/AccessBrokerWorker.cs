/*
 * Runs a Windows background service that brokers Access sessions over named pipes. At startup it
 * replays interrupted plan journals through a WFP filter engine. It then runs a control loop for
 * the core peer and an interactive loop for client processes, while rewriting a heartbeat file
 * every five seconds. The control loop answers a single request per connection: lease revocation,
 * relay endpoint updates, or platform effects; each interactive connection either reports relay
 * traffic, provisions WireGuard, or authorizes a lease and runs a session until it ends. The
 * active, activeTraffic and activeResources maps hold the state the two paths share, so the
 * control loop's revocation and later traffic queries can find sessions that an interactive
 * handler registered.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Access.BrokerService;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Marked Windows-only because the worker builds WFP filter engines, Windows route and firewall
/// adapters, and named pipes bound to account SIDs.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AccessBrokerWorker : BackgroundService
{
    /// <summary>
    /// Assigned only in the constructor; ClientConfiguration derives per-user copies with a `with`
    /// expression instead of changing this instance.
    /// </summary>
    private AccessBrokerServiceConfiguration configuration;
    private ILogger<AccessBrokerWorker> logger;
    /// <summary>
    /// Shared lease registry: each interactive connect registers its binding here, the control loop
    /// revokes from it, and session cleanup revokes the lease again. The session coordinator also
    /// receives it.
    /// </summary>
    private readonly AccessBrokerLeaseRegistry leases = new();
    /// <summary>
    /// Maps a lease id to the lifetime source of its running interactive session. TryAdd rejects a
    /// second session for the same lease. Revocation and shutdown cancel these sources to end
    /// sessions.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> active = new();
    /// <summary>
    /// Lease id to the relay, correlation id and verified peer of a running relay session. It is
    /// filled only after the interactive process has started, and read by access.relay_traffic
    /// queries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, LiveTraffic> activeTraffic = new();
    /// <summary>
    /// Reserves one running session per (installation id, resource id); the value is the lease id
    /// that holds the reservation.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid InstallationId, Guid ResourceId), Guid> activeResources = new();
    /// <summary>
    /// Per-user provisioners keyed by the user's installation id. Under contention GetOrAdd may
    /// build extra Lazy wrappers, but Value is read only on the stored one, so each id gets one
    /// provisioner. Shutdown disposes only those whose value was created.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Lazy<AccessClientWireGuardProvisioner>> userProvisioners = new();
    /// <summary>
    /// Null unless user isolation is enabled; ClientConfiguration then returns the base
    /// configuration unchanged.
    /// </summary>
    private readonly AccessClientUserProfiles? userProfiles;

    public AccessBrokerWorker(AccessBrokerServiceConfiguration config, ILogger<AccessBrokerWorker> logger)
    {
        configuration = config;
        this.logger = logger;
        // Per-user profiles are built only when user isolation is on, so both the profile lookup
        // and userProvisioners stay unused otherwise.
        userProfiles = configuration.UserIsolationEnabled ? configuration.CreateClientProfiles() : null;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The heartbeat directory must exist before the first write below. The API client exists
        // only when the client tunnel is enabled. The single shared provisioner is built only
        // without user isolation, because isolated users get their own provisioner from
        // userProvisioners; both are disposed when this method returns.
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.HeartbeatPath)!);
        using AccessApiClient? api = configuration.ClientTunnelEnabled
            ? new AccessApiClient(new Uri(configuration.PortalOrigin))
            : null;
        using AccessClientWireGuardProvisioner? provisioner = configuration.ClientTunnelEnabled && !configuration.UserIsolationEnabled
            ? CreateProvisioner(api!)
            : null;
        // Recovery runs before either loop starts, so filter state left by an interrupted run is
        // handled before new sessions add filters. One engine serves the main journal and every
        // per-session journal.
        if (configuration.Enabled)
        {
            using var engine = new WindowsAccessWfpFilterEngine();
            bool recovered = await AccessBrokerPlanRecovery.RecoverAsync(
                new AccessBrokerPlanJournal(configuration.JournalPath),
                new AccessWfpBrokerCoordinator(engine),
                stoppingToken);
            // Per-session journals live beside the main journal, in the directory
            // SessionJournalPath writes to. Creating the directory first keeps enumeration from
            // failing on a first run.
            string journalDirectory = Path.GetDirectoryName(configuration.JournalPath)!;
            Directory.CreateDirectory(journalDirectory);
            foreach (string sessionJournal in Directory.EnumerateFiles(journalDirectory, "active-plan-*.dpapi"))
            {
                // The enumeration pattern guarantees the prefix, so the slice keeps only the part
                // after it. That part must be a 32-hex-digit "N" GUID, the form SessionJournalPath
                // writes. Any other name throws, which ends ExecuteAsync before the loops or the
                // heartbeat start.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(sessionJournal)["active-plan-".Length..], "N", out _))
                {
                    throw new InvalidDataException("Unexpected Access session journal name.");
                }
                // The |= keeps the flag true once any journal reports a recovery, so one warning
                // covers the main journal and all session journals.
                recovered |= await AccessBrokerPlanRecovery.RecoverAsync(
                    new AccessBrokerPlanJournal(sessionJournal),
                    new AccessWfpBrokerCoordinator(engine),
                    stoppingToken);
            }
            if (recovered)
            {
                logger.LogWarning("Access broker recovered an interrupted session.");
            }
        }
        // A disabled loop waits until the loops are stopped, so the shutdown path can await both
        // tasks the same way. The loops stop with the host, or when a failed heartbeat write ends
        // this method.
        using var loops = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // The control loop runs only with legacy core authority. The interactive loop needs the
        // client role. api and provisioner may still be null here, so HandleInteractiveAsync
        // checks api before the tunnel and relay paths and uses the shared provisioner only
        // without isolation.
        Task control = configuration.Enabled && configuration.LegacyCoreAuthorityEnabled
            ? ControlLoopAsync(loops.Token)
            : DisabledAsync(loops.Token);
        Task interactive = configuration.Enabled && configuration.ClientRoleInstalled
            ? InteractiveLoopAsync(api!, provisioner!, loops.Token)
            : DisabledAsync(loops.Token);
        // The do/while writes one heartbeat at once, then one per five-second tick. A failed write
        // leaves the try, runs the shutdown steps below and rethrows.
        using var heartbeat = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            do
            {
                // The line is pipe-separated: a round-trip UTC timestamp, the process id, and
                // whether the broker is active or disabled. AtomicTextFile writes it in place of
                // the previous line.
                await AtomicTextFile.WriteAsync(
                    configuration.HeartbeatPath,
                    $"{DateTimeOffset.UtcNow:O}|pid={Environment.ProcessId}|access_broker={(configuration.Enabled ? "active" : "disabled")}{Environment.NewLine}",
                    stoppingToken);
            }
            while (await heartbeat.WaitForNextTickAsync(stoppingToken));
        }
        finally
        {
            // Sessions are cancelled before the loops so that their cleanup, which revokes leases
            // and frees reservations, is already under way while the loops drain.
            foreach (CancellationTokenSource session in active.Values)
            {
                session.Cancel();
            }
            loops.Cancel();
            // Cancellation is swallowed only because loops was just cancelled. Any other failure
            // from either loop propagates after the provisioners are disposed.
            try { await Task.WhenAll(control, interactive); }
            catch (OperationCanceledException) when (loops.IsCancellationRequested) { }
            finally
            {
                // Provisioners are disposed only after both loops have finished, so no handler is
                // still using one. Lazy wrappers that were never read are skipped.
                foreach (Lazy<AccessClientWireGuardProvisioner> value in userProvisioners.Values)
                {
                    if (value.IsValueCreated) { value.Value.Dispose(); }
                }
            }
        }
    }

    /// <summary>
    /// Completes only by cancellation, which throws OperationCanceledException; ExecuteAsync's
    /// shutdown path swallows that the same way it does for a real loop.
    /// </summary>
    private static Task DisabledAsync(CancellationToken cancellationToken)
        => Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Each iteration creates one pipe instance and serves a single hello and request on it. Any
    /// failure except shutdown is logged with only the exception type name, and the loop goes on
    /// with a fresh pipe.
    /// </summary>
    private async Task ControlLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = LocalPipeListener.Create(
                    configuration.InstallationId, "access-broker-control", configuration.OwnerSid, [configuration.CorePeer.ServiceSid]);
                // The caller's identity is checked against the configured core peer right after
                // connecting, before any frame is read.
                await pipe.WaitForConnectionAsync(stoppingToken);
                PipePeerIdentity.VerifyClient(pipe, configuration.CorePeer);
                using JsonDocument helloFrame = await IpcFrame.ReadAsync(
                    pipe, TimeSpan.FromSeconds(2), 8192, stoppingToken);
                // Both frames are read with a two-second limit and a size cap of 8192, so a slow
                // or oversized sender fails this connection only.
                IpcHello hello = JsonSerializer.Deserialize<IpcHello>(helloFrame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Access broker control hello missing.");
                // The hello is answered with the role "core" before the one request is read. The
                // request then goes through the session, whose Reply builds the response below.
                await WriteAsync(pipe, IpcSession.Accept(hello, "core"), stoppingToken);
                var session = new IpcSession(hello.SessionId);
                using JsonDocument frame = await IpcFrame.ReadAsync(
                    pipe, TimeSpan.FromSeconds(2), 8192, stoppingToken);
                IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(frame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Access broker control message missing.");
                session.Receive(message);
                object result;
                string messageType;
                // Revocation is served only without user isolation. removed is true if the
                // registry held the lease or if a running session had it. For example, a lease
                // that is registered but has no session reports "revoked"; one in neither place
                // reports "absent". Cancelling the session's lifetime triggers its own cleanup.
                if (message.Type == "access.lease_revoke" && !configuration.UserIsolationEnabled)
                {
                    Guid leaseId = AccessBrokerControlProtocol.ParseRevocation(message.Payload).LeaseId;
                    bool removed = leases.Revoke(leaseId);
                    if (active.TryGetValue(leaseId, out CancellationTokenSource? lease))
                    {
                        lease.Cancel();
                        removed = true;
                    }
                    messageType = "access.lease_revoke_result";
                    result = new { schema_version = 1, lease_id = leaseId, status = removed ? "revoked" : "absent" };
                }
                else if (message.Type == "access.relay_endpoint" && configuration.ServerEnforcementEnabled)
                {
                    // Policy validation is skipped for removals and for a "set" with zero
                    // keepalive. The ownership check below runs in every case.
                    AccessBrokerRelayEndpointRequest request = AccessBrokerRelayEndpointProtocol.Parse(message.Payload);
                    if (request.Operation == "set" && request.KeepaliveSeconds != 0)
                    {
                        AccessEnforcementPolicy.Validate(request.Policy, DateTimeOffset.UtcNow);
                    }
                    var tool = new WireGuardTool(
                        configuration.AccessWgExecutablePath,
                        configuration.AccessWgExecutableSha256);
                    string publicKey = request.Policy.DeviceWireguardPublicKey;
                    // The requested public key must belong to exactly one tunnel peer;
                    // SingleOrDefault throws if two match, and that exception quarantines the
                    // connection. The peer's allowed host routes must equal the policy's routes,
                    // with null routes dropped and ordinal comparison. A policy with only an IPv4
                    // route passes against a peer holding that single route, and fails if the peer
                    // also has an IPv6 route.
                    WireGuardPeerObservation? peer = (await tool.ReadAllowedIpsAsync(
                        configuration.AccessTunnelName, stoppingToken)).SingleOrDefault(value => value.PublicKey == publicKey);
                    HashSet<string> requested = new(
                        new[] { request.Policy.DeviceOverlayIpv4HostRoute, request.Policy.DeviceOverlayIpv6HostRoute }.OfType<string>(),
                        StringComparer.Ordinal);
                    if (peer is null || !requested.SetEquals(peer.AllowedHostRoutes))
                    {
                        throw new UnauthorizedAccessException("Relay peer ownership rejected.");
                    }
                    // Only "set" writes the endpoint; any other operation just reports the current
                    // one. A missing or malformed Endpoint makes Parse throw, which quarantines
                    // the connection.
                    if (request.Operation == "set")
                    {
                        await tool.SetPeerEndpointAsync(
                            configuration.AccessTunnelName,
                            publicKey,
                            System.Net.IPEndPoint.Parse(request.Endpoint!),
                            request.KeepaliveSeconds,
                            stoppingToken);
                    }
                    // The endpoint is read back so the reply reports what WireGuard actually
                    // holds. When there is no observation, both the endpoint and the handshake
                    // fields are null.
                    WireGuardEndpointObservation? observed = await tool.ReadPeerEndpointAsync(
                        configuration.AccessTunnelName, publicKey, stoppingToken);
                    messageType = "access.relay_endpoint_result";
                    result = new AccessBrokerRelayEndpointResult(
                        1,
                        request.CorrelationId,
                        request.Policy.PolicyDigest,
                        publicKey,
                        observed?.Endpoint.ToString(),
                        observed?.LatestHandshake);
                }
                else if (message.Type == "access.platform_effect" && configuration.ServerEnforcementEnabled)
                {
                    AccessBrokerPlatformEffectRequest request = AccessBrokerControlProtocol.ParsePlatformEffect(message.Payload);
                    // Only "apply" and "renew" need the local host permission file to allow the
                    // policy. Removals go ahead without that check.
                    bool applies = request.Effect is "apply" or "renew";
                    if (applies && !AccessHostServicePermissionFile.ReadFailClosed().Allows(request.Policy))
                    {
                        throw new UnauthorizedAccessException("Local host administrator denied this Access service.");
                    }
                    // A request that carries a previous policy is a renewal, and it is refused
                    // unless lease renewal is enabled.
                    if (request.PreviousPolicy is not null && !configuration.LeaseRenewalEnabled)
                    {
                        throw new UnauthorizedAccessException("Server lease renewal is disabled.");
                    }
                    // The server lifecycle is installed and verified before any route, firewall or
                    // peer change is made.
                    await configuration.CreateServerLifecycle().InstallAndVerifyAsync(stoppingToken)
                        .ConfigureAwait(false);
                    WireGuardTool tool = new(configuration.AccessWgExecutablePath, configuration.AccessWgExecutableSha256);
                    WindowsAccessRouteAdapter routes = new();
                    using WindowsAccessFirewallAdapter firewall = new();
                    AccessWindowsPlatformEffectAdapter platform = new(
                        tool, routes, firewall, configuration.AccessTunnelName);
                    // Any request with a previous policy renews, with cleanup when the effect is
                    // "renew_cleanup". Otherwise "apply" applies. Every other effect removes,
                    // keeping the WireGuard peer if the request asks. For example, effect "remove"
                    // with no previous policy goes to RemoveAndVerifyAsync.
                    bool succeeded = request.PreviousPolicy is not null
                        ? await platform.RenewAndVerifyAsync(request.PreviousPolicy, request.Policy,
                            request.Effect == "renew_cleanup", stoppingToken).ConfigureAwait(false)
                        : request.Effect == "apply"
                            ? await platform.ApplyAndVerifyAsync(request.Policy, stoppingToken)
                                .ConfigureAwait(false)
                            : await platform.RemoveAndVerifyAsync(
                                request.Policy, request.RetainWireGuardPeer, stoppingToken)
                                .ConfigureAwait(false);
                    // A failed verification is still answered normally with verified set to false;
                    // only exceptions quarantine the connection.
                    messageType = "access.platform_effect_result";
                    result = new
                    {
                        schema_version = 1,
                        correlation_id = request.CorrelationId,
                        policy_digest = request.Policy.PolicyDigest,
                        verified = succeeded,
                    };
                }
                else { throw new UnauthorizedAccessException("Access broker control operation denied."); }
                // Each branch leaves a result object and reply type here; the payload is
                // serialized with the same options used to read requests.
                JsonElement outboundPayload = JsonSerializer.SerializeToElement(
                    result, IpcSession.JsonOptions);
                await WriteAsync(pipe, session.Reply(message, messageType, outboundPayload), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception failure)
            {
                // Only the exception type name is logged, not its message or stack.
                logger.LogWarning("Access broker control connection quarantined: {Type}", failure.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Accepts interactive clients with at most 16 handlers at once. A slot is taken before waiting
    /// for a connection, and the handler's finally releases it. The first pipe instance is created
    /// with first: true and every later one with first: false.
    /// </summary>
    private async Task InteractiveLoopAsync(AccessApiClient api, AccessClientWireGuardProvisioner provisioner, CancellationToken stoppingToken)
    {
        using SemaphoreSlim slots = new(16, 16);
        var running = new List<Task>();
        NamedPipeServerStream listener = LocalPipeListener.CreateInteractiveBroker(
            configuration.InstallationId, configuration.OwnerSid, first: true);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // With 16 handlers running, no new connection is accepted until one of them
                // releases its slot.
                await slots.WaitAsync(stoppingToken);
                try
                {
                    await listener.WaitForConnectionAsync(stoppingToken);
                    // The connected instance goes to the handler, and a new listener is created at
                    // once so that other clients can connect while the handler runs.
                    NamedPipeServerStream accepted = listener;
                    listener = LocalPipeListener.CreateInteractiveBroker(
                        configuration.InstallationId, configuration.OwnerSid, first: false);
                    // Tasks that already completed successfully are dropped before the new one is
                    // added.
                    running.RemoveAll(task => task.IsCompletedSuccessfully);
                    // Task.Run starts the handler off this loop, so the loop returns straight to
                    // accepting connections.
                    running.Add(Task.Run(() => HandleInteractiveAsync(accepted, api, provisioner, slots, stoppingToken)));
                }
                catch
                {
                    // On failure no handler owns the slot, so it is released here before the
                    // exception ends the loop.
                    slots.Release();
                    throw;
                }
            }
        }
        finally
        {
            // The unused listener is disposed, then every running handler is awaited, so shutdown
            // waits for session cleanup to finish.
            listener.Dispose();
            await Task.WhenAll(running);
        }
    }

    /// <summary>
    /// Owns the pipe and one slot for a single hello and request. It answers a traffic query, a
    /// WireGuard prepare or finalize, or a connect that authorizes a lease and runs the session
    /// until it ends. Its finally releases the slot on every path.
    /// </summary>
    private async Task HandleInteractiveAsync(
        NamedPipeServerStream pipe, AccessApiClient? api, AccessClientWireGuardProvisioner? provisioner, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        // These stay null until a request has been received, so the error reply only addresses a
        // request that actually arrived.
        IpcSession? session = null;
        IpcMessage? message = null;
        using (pipe)
        {
            try
            {
                // The client image is verified first. With user isolation, the installation id is
                // derived from the caller's SID, and every later binding check compares against
                // this value.
                VerifiedInteractivePipePeer peer = PipePeerIdentity.VerifyInteractiveClient(pipe, configuration.ClientImagePath);
                Guid installationId = configuration.UserIsolationEnabled
                    ? AccessClientUserIdentity.InstallationId(configuration.InstallationId, peer.UserSid)
                    : configuration.InstallationId;
                using JsonDocument helloFrame = await AccessBrokerInteractiveFrames.ReadAsync(pipe, stoppingToken);
                IpcHello hello = JsonSerializer.Deserialize<IpcHello>(helloFrame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Access broker client hello missing.");
                await WriteAsync(pipe, IpcSession.Accept(hello, "access-client"), stoppingToken);
                var logicalSession = new IpcSession(hello.SessionId);
                using JsonDocument frame = await AccessBrokerInteractiveFrames.ReadAsync(pipe, stoppingToken);
                IpcMessage received = JsonSerializer.Deserialize<IpcMessage>(frame, IpcSession.JsonOptions)
                    ?? throw new InvalidDataException("Access broker client message missing.");
                logicalSession.Receive(received);
                // Assigned only after Receive returns, so the error reply never refers to a
                // message the session did not accept.
                session = logicalSession;
                message = received;
                // A traffic query must name a lease that has a live relay, carry the same
                // correlation id, and come from a peer equal to the one that started the session.
                // Anything else is rejected.
                if (message.Type == "access.relay_traffic")
                {
                    AccessClientTrafficRequest request = JsonSerializer.Deserialize<AccessClientTrafficRequest>(
                        message.Payload, IpcSession.JsonOptions) ?? throw new InvalidDataException("Access traffic request missing.");
                    if (!activeTraffic.TryGetValue(request.LeaseId, out LiveTraffic? live)
                        || live.CorrelationId != request.CorrelationId || live.Peer != peer)
                    {
                        throw new UnauthorizedAccessException("Access traffic scope rejected.");
                    }
                    using CancellationTokenSource requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // Reading traffic is capped at two seconds. Timeouts, IO errors, cancellation
                    // and invalid-operation failures leave the sample null rather than failing the
                    // query.
                    requestLifetime.CancelAfter(TimeSpan.FromSeconds(2));
                    AccessClientTrafficSample? sample = null;
                    try
                    {
                        sample = await live.Relay.ReadTrafficAsync(requestLifetime.Token).ConfigureAwait(false);
                    }
                    catch (Exception failure)
                        when (failure is IOException or TimeoutException or OperationCanceledException or InvalidOperationException)
                    {
                        logger.LogDebug(failure, "Access traffic observation unavailable");
                    }
                    // The relay path is reported only when it was requested and the relay runtime
                    // is still running.
                    string? confirmedPath = request.ReportPath == true
                        && !live.Relay.Runtime.IsCompleted ? live.Relay.Path : null;
                    var result = new AccessClientTrafficResult(request.CorrelationId, request.LeaseId, sample, confirmedPath);
                    await WriteAsync(pipe, session.Reply(
                        message, "access.relay_traffic_result", JsonSerializer.SerializeToElement(result, IpcSession.JsonOptions)), stoppingToken);
                    return;
                }
                string messageKind = message.Type;
                if (messageKind == "access.wireguard_prepare" || messageKind == "access.wireguard_finalize")
                {
                    // Prepare and finalize need the client tunnel and an API client.
                    if (!configuration.ClientTunnelEnabled || api is null)
                    {
                        throw new UnauthorizedAccessException("Access client tunnel is disabled.");
                    }
                    AccessBrokerServiceConfiguration selected = ClientConfiguration(peer);
                    // With isolation, each user gets a provisioner built from that user's profile
                    // configuration. Otherwise the shared provisioner is used, and it is non-null
                    // because ExecuteAsync builds it exactly when isolation is off and the tunnel
                    // is on.
                    AccessClientWireGuardProvisioner provider = configuration.UserIsolationEnabled
                        ? userProvisioners.GetOrAdd(selected.InstallationId, _ => new(()
                            => CreateProvisioner(api, selected))).Value
                        : provisioner!;
                    var caller = new AccessClientTunnelCaller(peer.UserSid, peer.WindowsSessionId);
                    object result;
                    if (message.Type == "access.wireguard_prepare")
                    {
                        AccessClientWireGuardPrepareRequest request = AccessClientWireGuardProtocol.ParsePrepare(message.Payload);
                        // The installation id in the request must equal the one derived from the
                        // verified peer, so a user cannot act on another user's installation.
                        if (request.InstallationId != installationId)
                        {
                            throw new UnauthorizedAccessException("Installation binding mismatch.");
                        }
                        result = await provider.PrepareAsync(request, caller, stoppingToken);
                        messageKind = "access.wireguard_prepare_result";
                    }
                    else
                    {
                        AccessClientWireGuardFinalizeRequest request = AccessClientWireGuardProtocol.ParseFinalize(message.Payload);
                        if (request.Binding.InstallationId != installationId)
                        {
                            throw new UnauthorizedAccessException("Installation binding mismatch.");
                        }
                        result = await provider.FinalizeAsync(
                            request.CorrelationId, request.Binding, caller, stoppingToken);
                        messageKind = "access.wireguard_finalize_result";
                    }
                    await WriteAsync(pipe, session.Reply(message, messageKind,
                        JsonSerializer.SerializeToElement(result, IpcSession.JsonOptions)), stoppingToken);
                    return;
                }
                AccessClientRelayConnectRequest? relay = null;
                DateTimeOffset? originalGrantExpiry = null;
                AccessDirectEndpointResponse? relayDirect = null;
                AccessBrokerConnectRequest connectRequest;
                AccessBrokerLeaseBinding binding;
                // Relay connects are authorized by the portal's grant status. Legacy connects are
                // authorized by the core authority over its pipe.
                if (message.Type == "access.relay_connect")
                {
                    if (!configuration.ClientTunnelEnabled || api is null)
                    {
                        throw new UnauthorizedAccessException("Access client relay is disabled.");
                    }
                    // Parse receives the derived installation id, and the grant's expiry and
                    // direct endpoint are kept for the session and for renewal.
                    relay = AccessClientRelayConnectProtocol.Parse(message.Payload, installationId);
                    connectRequest = AccessClientRelayConnectProtocol.ToAuthorityRequest(relay);
                    AccessGrantResponse relayGrant = await api.GetGrantStatusAsync(
                        relay.GrantId,
                        relay.ResourceId,
                        relay.AuthorizationRequest,
                        stoppingToken).ConfigureAwait(false);
                    DateTimeOffset authorityNow = DateTimeOffset.UtcNow;
                    originalGrantExpiry = relayGrant.GrantExpiresAt;
                    relayDirect = relayGrant.Direct;
                    // The time is cut to whole microseconds in UTC. TicksPerMicrosecond is 10, so
                    // 10,000,007 ticks become 10,000,000.
                    authorityNow = new(authorityNow.Ticks - (authorityNow.Ticks % TimeSpan.TicksPerMicrosecond), TimeSpan.Zero);
                    binding = AccessClientRelayConnectProtocol.BindAuthorizedGrant(relay, relayGrant, peer, authorityNow);
                }
                else if (message.Type == "access.connect")
                {
                    // Legacy connect is refused under user isolation. As a result, with isolation
                    // only relay connects get past this point, which is why relayHandle is
                    // non-null where the user proxy below reads it.
                    if (!configuration.LegacyCoreAuthorityEnabled || configuration.UserIsolationEnabled)
                    {
                        throw new UnauthorizedAccessException("Legacy interactive Core authority is disabled.");
                    }
                    connectRequest = AccessBrokerProtocol.ParseConnect(message.Payload);
                    binding = await AccessCoreAuthorityPipeClient.AuthorizeAsync(
                        configuration.InstallationId, configuration.CorePeer, connectRequest, peer, stoppingToken);
                }
                else { throw new UnauthorizedAccessException("Access broker client operation denied."); }
                // The lease is registered before anything else is set up; the final cleanup
                // revokes it by lease id.
                leases.Register(binding);
                using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                using RenewableLeaseDeadline? renewableAuthority = configuration.LeaseRenewalEnabled
                    && relay is not null
                        ? new RenewableLeaseDeadline(
                            binding.LeaseId,
                            epoch: 1,
                            binding.ExpiresAt,
                            originalGrantExpiry!.Value)
                        : null;
                using IDisposable? renewalCancellation = renewableAuthority?.Token.Register(
                    lifetime.Cancel);
                // Without a renewable deadline, the lifetime ends at the fixed expiry; a lease 90
                // seconds from expiry cancels after 90 seconds. With a deadline, its token cancels
                // the lifetime instead.
                TimeSpan remaining = binding.ExpiresAt - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) { throw new UnauthorizedAccessException("Access broker lease expired."); }
                if (renewableAuthority is null) { lifetime.CancelAfter(remaining); }
                // The lifetime is published for revocation and shutdown. A lease id that is
                // already running is refused.
                if (!active.TryAdd(connectRequest.LeaseId, lifetime))
                {
                    throw new InvalidOperationException("Access broker lease is already active.");
                }
                AccessClientRelayHandle? relayHandle = null;
                bool resourceReserved = false;
                // The reservation key uses the derived installation id. The per-user configuration
                // is chosen only for relay connects.
                var resource = (installationId, binding.ResourceId);
                var selectedConfiguration = relay is null ? configuration : ClientConfiguration(peer);
                try
                {
                    // resourceReserved is set only when this call won the reservation, so cleanup
                    // never removes another session's entry.
                    resourceReserved = activeResources.TryAdd(resource, binding.LeaseId);
                    if (!resourceReserved)
                    {
                        throw new InvalidOperationException("This resource already has an active Access session.");
                    }
                    // The relay starts before the WFP engine. Its handle supplies the tunnel
                    // binding for the user proxy and the runtime and path used later.
                    if (relay is not null)
                    {
                        AccessConnectionSession connection = CreateClientSession(binding, peer, originalGrantExpiry);
                        relayHandle = await CreateRelayCoordinator(api!, relay.ConnectivityRequests, selectedConfiguration)
                            .StartAsync(
                                connection,
                                lifetime.Token,
                                renewableAuthority,
                                relayDirect).ConfigureAwait(false);
                    }
                    // Each session has its own filter engine. The user proxy exists only with
                    // isolation, and it also receives SessionJournalPath.
                    using var engine = new WindowsAccessWfpFilterEngine();
                    await using AccessBrokerUserProxy? emergencyProxy = !configuration.UserIsolationEnabled
                        ? null
                        : new AccessBrokerUserProxy(
                            new AccessBrokerAuthorizedRequest(connectRequest.CorrelationId, binding, peer),
                            selectedConfiguration.AccessTunnelName ?? throw new InvalidOperationException("User tunnel missing."),
                            relayHandle!.Binding,
                            configuration.WindowsDirectory,
                            configuration.ClientImagePath,
                            SessionJournalPath,
                            engine);
                    // The plan journal is named with SessionJournalPath, so a session interrupted
                    // mid-run is found and recovered by ExecuteAsync at the next start.
                    var coordinator = new AccessBrokerSessionCoordinator(
                        leases,
                        new AccessWfpBrokerCoordinator(engine),
                        new AccessBrokerPlanJournal(SessionJournalPath(connectRequest.LeaseId)),
                        new WindowsAccessInteractiveProcessLauncher(relay?.PromptForCredentials ?? false),
                        configuration.WindowsDirectory,
                        configuration.ClientImagePath,
                        projection: emergencyProxy,
                        authority: renewableAuthority);
                    // The launch callback completes this source. RunContinuationsAsynchronously
                    // keeps the awaiting code below from running inline inside the coordinator's
                    // callback.
                    var started = new TaskCompletionSource<AccessInteractiveProcessReceipt>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    Task<AccessBrokerSessionOutcome> run = coordinator.RunAsync(
                        connectRequest, peer, lifetime.Token, launched => started.TrySetResult(launched));
                    try
                    {
                        // If run finishes before a launch, awaiting it rethrows its failure before
                        // the receipt is read.
                        Task first = await Task.WhenAny(started.Task, run);
                        if (first == run) { await run; }
                        AccessInteractiveProcessReceipt receipt = await started.Task;
                        if (relayHandle is not null)
                        {
                            // Traffic queries can find the session only once the process has
                            // started and a relay exists.
                            activeTraffic[connectRequest.LeaseId] = new(connectRequest.CorrelationId, peer, relayHandle);
                        }
                        // The client gets the process id and "started". The relay path is included
                        // only when the relay request asked for it.
                        var startedResult = new AccessClientRelayConnectResult(
                                        1, connectRequest.CorrelationId, connectRequest.LeaseId,
                                        receipt.ProcessId, "started",
                                        relay?.ReportPath == true ? relayHandle!.Path : null);
                        JsonElement outboundPayload = JsonSerializer.SerializeToElement(startedResult, IpcSession.JsonOptions);
                        string resultType = relay is null ? "access.connect_result" : "access.relay_connect_result";
                        await WriteAsync(pipe, session.Reply(message, resultType, outboundPayload), stoppingToken);
                        // Relay sessions stay inside AccessRelayClientLifetime, which keeps the
                        // pipe open and closes the relay through CloseAndVerifyAsync. A renewal
                        // handler is passed only when a renewable deadline exists.
                        if (relay is not null)
                        {
                            await AccessRelayClientLifetime.RunAsync(
                                pipe, session, relay, run, relayHandle!.Runtime, lifetime,
                                relayHandle.CloseAndVerifyAsync, stoppingToken,
                                renewableAuthority is null ? null
                                    : async (renewal, cancellation) =>
                                    {
                                        // Each renewal request is bounded by fifteen seconds, by
                                        // the caller's token and by the session lifetime.
                                        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(
                                            cancellation, lifetime.Token);
                                        bounded.CancelAfter(TimeSpan.FromSeconds(15));
                                        AccessLeaseRenewalResponse response =
                                            await api!.RequestLeaseRenewalAsync(
                                                binding.GrantId,
                                                binding.ResourceId,
                                                originalGrantExpiry!.Value,
                                                renewal.AuthorizationRequest,
                                                true,
                                                bounded.Token).ConfigureAwait(false);
                                        // A renewal is confirmed only if the session is still
                                        // live, the portal is ready, and it echoes the proposed
                                        // epoch. The deadline must also advance from the expected
                                        // epoch to the returned epoch and expiry. Any other
                                        // outcome throws.
                                        if (lifetime.IsCancellationRequested || run.IsCompleted
                                            || !response.Ready
                                            || response.ProposedEpoch != renewal.ProposedEpoch
                                            || !renewableAuthority.TryAdvanceConfirmed(
                                                binding.LeaseId,
                                                renewal.AuthorizationRequest.ExpectedEpoch,
                                                response.LeaseEpoch,
                                                response.EnforcementExpiresAt))
                                        {
                                            throw new UnauthorizedAccessException(
                                                "Lease renewal was not confirmed.");
                                        }
                                        // The result reports the new epoch and enforcement expiry,
                                        // together with the running process id.
                                        return new AccessClientRelayRenewResult(
                                            1, connectRequest.CorrelationId,
                                            binding.LeaseId, response.RequestId, response.LeaseEpoch,
                                            response.EnforcementExpiresAt, receipt.ProcessId, "renewed");
                                    }).ConfigureAwait(false);
                            return;
                        }
                        using CancellationTokenSource authorityLifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                        Task<AccessBrokerAuthorityMonitorOutcome> authority = AccessBrokerAuthorityMonitor.RunAsync(
                            cancellation => AccessCoreAuthorityPipeClient.AuthorizeAsync(
                                configuration.InstallationId, configuration.CorePeer, connectRequest, peer, cancellation),
                            connectRequest,
                            peer,
                            lifetime,
                            authorityLifetime.Token);
                        try { await run; }
                        finally
                        {
                            authorityLifetime.Cancel();
                            // Waiting for the monitor lets an authority-loss outcome be logged
                            // with the lease id.
                            if (await authority == AccessBrokerAuthorityMonitorOutcome.RevokedOrExpired)
                            {
                                logger.LogWarning("Access broker closed lease after authority loss: {LeaseId}", connectRequest.LeaseId);
                            }
                        }
                    }
                    finally
                    {
                        // Cancelling and awaiting run here ensures the coordinator has finished
                        // its own cleanup before the registrations below are removed. The
                        // cancellation it raises is swallowed because the lifetime was just
                        // cancelled.
                        lifetime.Cancel();
                        try { await run.ConfigureAwait(false); }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                    }
                }
                finally
                {
                    // The traffic entry is removed before the relay is disposed, so queries stop
                    // finding it first. The lease, the active entry and the reservation are
                    // cleared in a nested finally, so they are removed even if disposal throws.
                    lifetime.Cancel();
                    activeTraffic.TryRemove(connectRequest.LeaseId, out _);
                    try { if (relayHandle is not null) { await relayHandle.DisposeAsync().ConfigureAwait(false); } }
                    finally
                    {
                        leases.Revoke(connectRequest.LeaseId);
                        active.TryRemove(connectRequest.LeaseId, out _);
                        if (resourceReserved) { activeResources.TryRemove(resource, out _); }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception failure)
            {
                // The error reply uses whatever session and message were captured and may be a
                // no-op when none were. After this, the outer finally releases the slot.
                logger.LogWarning(failure, "Access broker interactive connection quarantined: {Type}", failure.GetType().Name);
                await AccessBrokerInteractiveError.TryReplyAsync(pipe, session, message, failure, stoppingToken)
                    .ConfigureAwait(false);
            }
            finally { slots.Release(); }
        }
    }

    /// <summary>
    /// Builds "active-plan-", the lease id as 32 hex digits without hyphens, then ".dpapi", inside
    /// the main journal's directory. This is the form ExecuteAsync enumerates and parses at
    /// startup.
    /// </summary>
    private string SessionJournalPath(Guid leaseId)
        => Path.Combine(Path.GetDirectoryName(configuration.JournalPath)!, $"active-plan-{leaseId:N}.dpapi");

    /// <summary>
    /// Without isolation every caller shares the base configuration. Otherwise the caller's SID
    /// selects a profile, and a copy overrides the installation id, tunnel name, listen port and
    /// configuration path.
    /// </summary>
    private AccessBrokerServiceConfiguration ClientConfiguration(VerifiedInteractivePipePeer peer)
    {
        if (userProfiles is null) { return configuration; }
        AccessClientUserProfile profile = userProfiles.GetOrCreate(peer.UserSid);
        return configuration with
        {
            InstallationId = profile.InstallationId,
            AccessTunnelName = profile.TunnelName,
            AccessWireGuardListenPort = profile.ListenPort,
            AccessWireGuardConfigurationPath = userProfiles.ConfigurationPath(profile),
        };
    }

    /// <summary>
    /// Builds the WireGuard tool, tunnel lifecycle and platform from the selected configuration,
    /// falling back to the base one. The configuration path and tunnel name must be set, as they
    /// are asserted non-null.
    /// </summary>
    private AccessClientWireGuardProvisioner CreateProvisioner(AccessApiClient api, AccessBrokerServiceConfiguration? selected = null)
    {
        AccessBrokerServiceConfiguration selectedConfiguration = selected ?? configuration;
        var tool = selectedConfiguration.CreateClientWireGuardTool();
        WireGuardTunnelLifecycle lifecycle = selectedConfiguration.CreateClientLifecycle(
            selectedConfiguration.AccessWireGuardConfigurationPath!,
            selectedConfiguration.AccessTunnelName!);
        AccessClientWireGuardPlatform platform = new(
            tool,
            lifecycle,
            selectedConfiguration.AccessWireGuardConfigurationPath!,
            selectedConfiguration.AccessTunnelName!,
            selectedConfiguration.AccessWireGuardListenPort);
        return new AccessClientWireGuardProvisioner(api, platform);
    }

    /// <summary>
    /// Builds a relay coordinator from several pieces: a UDP runner with direct-upgrade support, a
    /// TCP stream runner, and a UDP datagram runner used for automatic direct mode. These pieces
    /// all share one WireGuard tool. The connectivity requests from the connect message feed a
    /// queued proof source.
    /// </summary>
    private AccessClientRelaySessionCoordinator CreateRelayCoordinator(
        AccessApiClient api,
        IReadOnlyList<AccessGrantStateRequest> requests,
        AccessBrokerServiceConfiguration? selected = null)
    {
        AccessBrokerServiceConfiguration selectedConfiguration = selected ?? configuration;
        var tool = selectedConfiguration.CreateClientWireGuardTool();
        var udpEndpoints = new WireGuardRelayUdpEndpointCoordinator(tool);
        var directUpgrades = new WireGuardDirectUpgradeCoordinator(tool);
        var udpRunner = new WireGuardRelayUdpSessionCoordinator(
            new RelayUdpBinder(), udpEndpoints, directUpgrade: directUpgrades);
        var endpoints = new WireGuardRelayEndpointCoordinator(tool);
        var tcpRunner = new WireGuardRelaySessionCoordinator(
            new RelayStreamConnector(), new RelayLoopbackDatagramPumpFactory(), endpoints);
        var udpDatagramRunner = new WireGuardRelaySessionCoordinator(
            new RelayUdpDatagramConnector(), new RelayLoopbackDatagramPumpFactory(), endpoints);
        return new AccessClientRelaySessionCoordinator(
            api,
            new AccessQueuedConnectivityProofSource(requests),
            tool,
            tool,
            udpRunner,
            tcpRunner,
            selectedConfiguration.AccessTunnelName!,
            selectedConfiguration.AccessWireGuardListenPort,
            new WindowsAccessRouteAdapter(),
            automaticDirect: udpDatagramRunner);
    }

    /// <summary>
    /// Starts a client session and applies a grant built from the lease binding with status
    /// "active" and no direct endpoint. The grant expiry defaults to the lease expiry when the
    /// original is unknown, and the time is cut to whole microseconds as in the relay connect.
    /// </summary>
    private static AccessConnectionSession CreateClientSession(
        AccessBrokerLeaseBinding binding,
        VerifiedInteractivePipePeer peer,
        DateTimeOffset? originalGrantExpiry = null)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        now = new(now.Ticks - (now.Ticks % TimeSpan.TicksPerMicrosecond), TimeSpan.Zero);
        AccessConnectionSession session = AccessConnectionSession.Begin(
            binding.ResourceId, binding.RequestId, peer.WindowsSessionId, peer.UserSid);
        session.ApplyGrant(new AccessGrantResponse(
            binding.GrantId, binding.LeaseId, binding.ResourceId, "active", now,
            originalGrantExpiry ?? binding.ExpiresAt, binding.ExpiresAt, true,
            binding.RdpEndpoint.Host, binding.RdpEndpoint.Port, Direct: null),
            peer.WindowsSessionId, peer.UserSid, now);
        return session;
    }

    /// <summary>
    /// Every reply is serialized with the shared IPC options and written as one frame with a
    /// two-second limit.
    /// </summary>
    private static Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation)
        => IpcFrame.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(value, IpcSession.JsonOptions),
            TimeSpan.FromSeconds(2), cancellation: cancellation);

    /// <summary>
    /// Ties a live relay to the correlation id and peer that started it, which access.relay_traffic
    /// queries must match.
    /// </summary>
    private sealed record LiveTraffic(
        Guid CorrelationId,
        VerifiedInteractivePipePeer Peer,
        AccessClientRelayHandle Relay);
}
