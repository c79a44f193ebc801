using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Transport;

/// <summary>
/// The LanlatoTransport service: one pass over the agent API every HeartbeatSeconds the server
/// gives, and the heartbeat file the Supervisor reads every 5 seconds.
/// </summary>
internal sealed class TransportWorker : BackgroundService
{
    /// <summary>The Store's LocalProtectionQueue reads and writes the spool with these options.</summary>
    private static readonly JsonSerializerOptions SpoolJson = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
    private readonly TransportConfiguration config;
    private readonly ILogger<TransportWorker> logger;
    private readonly ITransportLocalBoundary local;
    private readonly AgentV3ApiClient api;
    private AgentV3Credentials? credentials;
    private Guid bootId;
    /// <summary>
    /// The trust bundle last verified, as received: update commands carry it to the Supervisor,
    /// which verifies it again.
    /// </summary>
    private byte[]? trustBundle;
    private long policyVersionWritten;
    private bool accessResourceRegistered;

    [SupportedOSPlatform("windows")]
    public TransportWorker(TransportConfiguration config, ILogger<TransportWorker> logger)
        : this(config, logger,
            new HttpClient(TransportHttp.CreatePinnedHandler(config.CertificateSha256)),
            new TransportLocalRuntimeBoundary(config))
    {
    }

    internal TransportWorker(
        TransportConfiguration config, ILogger<TransportWorker> logger, HttpClient http, ITransportLocalBoundary local)
    {
        this.config = config;
        this.logger = logger;
        this.local = local;
        // One client for the process: resource samples are pipelined through its state, and its
        // base path stays the configured one. The Supervisor writes its Windows observations beside
        // the heartbeat files, where the heartbeat reads them.
        api = new AgentV3ApiClient(
            http, config.ApiBaseUrl, Path.GetDirectoryName(config.HeartbeatPath), config.WindowsUpdateInstallEnabled, config.CollectionNotBeforeUtc);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var status = "active";
        var next = DateTimeOffset.MinValue;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        do
        {
            if (DateTimeOffset.UtcNow >= next)
            {
                try
                {
                    var state = await RunCycleAsync(stoppingToken);
                    status = "active";
                    next = DateTimeOffset.UtcNow.AddSeconds(state.HeartbeatSeconds);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed pass marks the heartbeat degraded, which the Supervisor reports
                    // without restarting, and is retried after 30 seconds.
                    status = "degraded";
                    next = DateTimeOffset.UtcNow.AddSeconds(30);
                    logger.LogWarning("Transport cycle failed: {Type}", exception.GetType().Name);
                }
            }
            // "…|pid=4120|transport=active", the one-line form the Supervisor and the gap-recovery
            // runtime read.
            await AtomicTextFile.WriteAsync(
                config.HeartbeatPath,
                $"{DateTimeOffset.UtcNow:O}|pid={Environment.ProcessId}|transport={status}{Environment.NewLine}",
                stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// One pass: credentials, renewal, heartbeat, then each part the configuration enables. Every
    /// call that returns credentials is persisted before the next one, since sequences are
    /// committed only in the returned state.
    /// </summary>
    internal async Task<AgentV3Credentials> RunCycleAsync(CancellationToken cancellation)
    {
        // No stored credentials means a first start, which enrols with the bootstrap credential.
        var state = credentials ?? local.ReadCredentials()
            ?? Persist(await api.EnrollAsync(
                config.InstallationId, local.ReadBootstrapKey(), AgentV3ApiClient.ProductVersion, cancellation));
        AgentV3Wire.ValidateCredentials(state, config.InstallationId);
        if (bootId == Guid.Empty)
            bootId = AgentBootIdentity.Derive(config.InstallationId, local.ReadBootCounter());
        // Renewed while two heartbeat intervals still remain on the access token.
        if (state.AccessTokenExpiresAt - DateTimeOffset.UtcNow < TimeSpan.FromSeconds(2 * state.HeartbeatSeconds))
            state = Persist(await api.RenewAsync(state, cancellation));
        state = Persist(await api.HeartbeatAsync(state, [], "active", null, bootId, [], cancellation));

        var scope = new ServerScope(state.OrganizationId, state.ServerId);
        if (config.AccessEnforcementEnabled)
        {
            // The WireGuard identity and listener are reconciled, and the node registered as an
            // access resource, once per process.
            if (!accessResourceRegistered)
            {
                var registering = state;
                state = Persist((await local.ReconcileAccessResourceAsync(
                    (publicKey, token) => api.RegisterAccessResourceAsync(
                        registering, publicKey, config.AccessRdpTcpPort, config.AccessRdpUdpEnabled, token),
                    cancellation)).Credentials);
                accessResourceRegistered = true;
            }
            state = await AccessTransportCoordinator.RunCycleAsync(
                state, local.AccessBoundary(api, scope, value => Persist(value)), cancellation);
        }
        if (config.AccessRelayEnabled)
        {
            await AccessRelayTransportCoordinator.RunCycleAsync(
                state, local.RelayBoundary(api, scope), DateTimeOffset.UtcNow, cancellation);
        }

        if (config.CollectorEnabled)
        {
            // The spool is the Store's outbox: it applies policy.ready and publishes events as
            // *.event.ready, and a receipt per delivered event lets it mark the event sent.
            if (state.PolicyVersion != policyVersionWritten)
            {
                var policy = await api.FetchPolicyAsync(state, cancellation);
                await AtomicTextFile.WriteAsync(
                    Path.Combine(config.SpoolPath, "policy.ready"),
                    JsonSerializer.Serialize(policy, AgentV3Wire.Json),
                    cancellation);
                policyVersionWritten = policy.PolicyVersion;
            }
            var ready = Directory.EnumerateFiles(config.SpoolPath, "*.event.ready").Take(64).ToArray();
            if (ready.Length > 0)
            {
                var spooled = ready
                    .Select(path => JsonSerializer.Deserialize<TransportSpoolEvent>(File.ReadAllBytes(path), SpoolJson)
                        ?? throw new InvalidDataException("Transport spool event is empty."))
                    .ToArray();
                state = Persist(await api.EventsAsync(state, [.. spooled.Select(item => item.Event)], cancellation));
                for (var index = 0; index < ready.Length; index++)
                {
                    await AtomicTextFile.WriteAsync(
                        Path.Combine(config.SpoolPath, $"{spooled[index].OutboxId:D}.event.receipt"),
                        JsonSerializer.Serialize(new TransportEventReceipt(spooled[index].OutboxId), SpoolJson),
                        cancellation);
                    File.Delete(ready[index]);
                }
            }
        }

        // A new bundle version from the heartbeat, or none verified since start, fetches the
        // bundle; the verifier trusts its command keys only once the version is acknowledged.
        if (trustBundle is null || state.TrustAcknowledgedVersion != state.TrustBundleVersion)
        {
            var raw = await api.FetchTrustBundleAsync(state, cancellation);
            var bundle = AgentV3Trust.Verify(raw, config.TrustRoots, DateTimeOffset.UtcNow);
            state = state with { TrustedBundleVersion = bundle.BundleVersion, TrustedCommandKeys = bundle.CommandKeys };
            state = Persist(state.TrustAcknowledgedVersion == bundle.BundleVersion
                ? state
                : await api.AcknowledgeTrustAsync(state, bundle.BundleVersion, cancellation));
            trustBundle = raw;
        }

        var batch = await api.FetchCommandsAsync(state, cancellation);
        var done = state.CompletedCommandIds ?? [];
        // The portal sends a command once; one the Supervisor still runs is kept and handed on
        // again with each pass, each answer with the next result sequence, until one is final.
        var running = (state.RunningCommands ?? []).ToDictionary(item => item.CommandId);
        var handed = new Dictionary<Guid, JsonElement>();
        var results = new List<AgentV3CommandResult>();
        long NextResultSeq(Guid id) => running.TryGetValue(id, out var prior) ? prior.ResultSeq + 1 : 1;
        foreach (var signed in running.Values.Select(item => item.SignedCommand).Concat(batch.Commands))
        {
            AgentV3VerifiedCommand command;
            try
            {
                command = AgentV3CommandVerifier.Verify(
                    Encoding.UTF8.GetBytes(signed.GetRawText()), state, DateTimeOffset.UtcNow);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or
                FormatException or InvalidOperationException or KeyNotFoundException)
            {
                // A command that fails verification is never handed on; it is answered as rejected
                // when its id can be read.
                if (signed.ValueKind == JsonValueKind.Object
                    && signed.TryGetProperty("command_id", out var id) && id.ValueKind == JsonValueKind.String
                    && id.TryGetGuid(out var commandId) && !done.Contains(commandId) && handed.TryAdd(commandId, signed))
                    results.Add(Result(commandId, "rejected", "E_COMMAND_REJECTED", [], NextResultSeq(commandId)));
                continue;
            }
            if (!done.Contains(command.CommandId) && handed.TryAdd(command.CommandId, signed))
                results.Add(await HandOnAsync(command, signed, state, NextResultSeq(command.CommandId), cancellation));
        }
        foreach (var chunk in results.Chunk(10))
            state = Persist(await api.SendCommandResultsAsync(state, chunk, cancellation));
        // FetchCommandsAsync leaves the command sequence to its caller: it moves on once the batch
        // is answered, and the finally answered ids keep a resent command from running twice.
        static bool Final(AgentV3CommandResult result) => result.Status is not ("running" or "awaiting_reboot");
        state = Persist(state with
        {
            LastServerCommandSequence = batch.Sequence,
            CompletedCommandIds = [.. done.Concat(results.Where(Final).Select(result => result.CommandId)).TakeLast(128)],
            RunningCommands = [.. results.Where(result => !Final(result))
                .Select(result => new AgentV3RunningCommand(result.CommandId, handed[result.CommandId], result.ResultSeq))]
        });

        // The MFA service answers with its machine key, registered here, and applies a bundle the
        // server makes available; both requests carry the server time the heartbeat observed.
        if (config.MfaPeer is not null
            && state.LastServerTimeUtc is { } serverTime && state.LastServerTimeObservedAtUtc is { } observedAt)
        {
            var (keyId, publicKey) = await local.ReadMfaCapabilityAsync(serverTime, observedAt, cancellation);
            state = Persist(await api.RegisterMfaCapabilityAsync(state, keyId, publicKey, cancellation));
            var download = await api.FetchMfaProvisioningAsync(state, cancellation);
            if (download is { State: "available", Bundle: { } bundle, BundleSha256: { } digest })
            {
                var (result, errorCode) = await local.ApplyMfaProvisioningAsync(
                    serverTime, observedAt, digest, bundle, cancellation);
                state = Persist(await api.AcknowledgeMfaProvisioningAsync(
                    state, download.ProvisioningVersion, digest, result, errorCode, cancellation));
            }
        }
        return state;
    }

    /// <summary>
    /// Privileged commands go to the Supervisor, which verifies them again against the credentials
    /// it reads itself; update commands carry the trust bundle their key came from. The read-only
    /// commands need nothing more, since what they ask for goes out with the heartbeats.
    /// </summary>
    private async Task<AgentV3CommandResult> HandOnAsync(
        AgentV3VerifiedCommand command, JsonElement signed, AgentV3Credentials state, long resultSeq, CancellationToken cancellation)
    {
        var type = command.Type switch
        {
            "collector.gap_recover" => "recovery.submit",
            "agent.update.install" => "agent_update.submit",
            "windows.update.check" or "windows.update.install" or "windows.reboot" or "windows.reboot.review"
                or "windows.defender.quick_scan" => "windows_update.submit",
            _ => null
        };
        if (type is null) return Result(command.CommandId, "succeeded", null, []);
        if (config.SupervisorPeer is null)
            return Result(command.CommandId, "rejected", "E_PRIVILEGED_EXECUTOR_UNAVAILABLE", []);
        var payload = new Dictionary<string, object>
        {
            ["organization_id"] = state.OrganizationId,
            ["server_id"] = state.ServerId,
            ["request_id"] = command.CommandId,
            ["operation"] = command.Type,
            ["signed_command"] = signed
        };
        if (type != "recovery.submit")
        {
            using var bundle = JsonDocument.Parse(trustBundle);
            payload["trust_bundle"] = bundle.RootElement.Clone();
        }
        var reply = await local.SubmitToSupervisorAsync(
            type, command.CommandId, JsonSerializer.SerializeToElement(payload), cancellation);
        // Recovery answers its status at the top level, the update paths inside "result"; the
        // other fields of the answer go back as evidence.
        var outcome = reply.TryGetProperty("result", out var inner) ? inner : reply;
        return Result(
            command.CommandId,
            outcome.GetProperty("status").GetString() ?? throw new InvalidDataException("Supervisor status is missing."),
            outcome.TryGetProperty("error_code", out var code) ? code.GetString() : null,
            outcome.EnumerateObject()
                .Where(item => item.Name is not ("request_id" or "status" or "error_code"))
                .ToDictionary(item => item.Name, item => (object)item.Value.Clone()),
            resultSeq);
    }

    private static AgentV3CommandResult Result(
        Guid commandId, string status, string? errorCode, Dictionary<string, object> evidence, long resultSeq = 1) =>
        new(commandId, resultSeq, status, evidence, DateTimeOffset.UtcNow, errorCode);

    private AgentV3Credentials Persist(AgentV3Credentials state)
    {
        local.WriteCredentials(state);
        return credentials = state;
    }
}
