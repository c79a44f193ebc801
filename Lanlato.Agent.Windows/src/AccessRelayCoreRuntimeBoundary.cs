/*
 * Connects the orchestrator to the store pipe and the WireGuard relay runners. ClaimAsync forwards
 * straight to the pipe client. RunSessionAsync can wrap a session in a renewable lease deadline
 * that a background monitor keeps in line with the store, and losing the lease cancels the
 * session. RunSessionCoreAsync tries UDP when the session offers it, either directly or through a
 * broker runner. If UDP fails, it records the session's ticket and fails that run, so the next run
 * for the same session must bring a new ticket and takes the stream path. The stream path clears
 * that record when it ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class AccessRelayCoreRuntimeBoundary : IAccessRelayCoreBoundary
{
    private System.Guid installationId;
    private ExpectedPipePeer storePeer;
    private readonly ServerScope scope;
    private string tunnelName;
    private int wireGuardListenPort;
    private IWireGuardRelayUdpSessionRunner udpSessions;
    private IWireGuardRelaySessionRunner streamSessions;
    private System.Func<BoundAccessRelaySession, IWireGuardEndpointTool> endpointFactory;
    private System.Func<BoundAccessRelaySession, IWireGuardRelaySessionRunner> brokerUdpFactory;
    /// <summary>
    /// When false, no deadline or monitor is created, and the session runs under the caller's token
    /// alone.
    /// </summary>
    private bool enableLeaseRenewal;
    /// <summary>
    /// Maps a session id to the ticket whose UDP attempt failed. A concurrent dictionary is used
    /// because sessions run on separate tasks at once.
    /// </summary>
    private readonly ConcurrentDictionary<System.Guid, string>
        streamFallback = [];
    public AccessRelayCoreRuntimeBoundary(
        System.Guid installationId,
        ExpectedPipePeer storePeer,
        ServerScope scope,
        string tunnelName,
        int wireGuardListenPort,
        IWireGuardRelayUdpSessionRunner udpSessions,
        IWireGuardRelaySessionRunner streamSessions,
        System.Func<BoundAccessRelaySession, IWireGuardEndpointTool>
            endpointFactory = null,
        System.Func<
            BoundAccessRelaySession,
            IWireGuardRelaySessionRunner> brokerUdpFactory = null,
        bool enableLeaseRenewal = false)
    {
        this.installationId = installationId;
        this.storePeer = storePeer;
        this.scope = scope;
        this.tunnelName = tunnelName;
        this.wireGuardListenPort = wireGuardListenPort;
        this.udpSessions = udpSessions;
        this.streamSessions = streamSessions;
        this.endpointFactory = endpointFactory;
        this.brokerUdpFactory = brokerUdpFactory;
        this.enableLeaseRenewal = enableLeaseRenewal;
    }
    /// <summary>
    /// The maximum is passed through unchanged; the orchestrator rejects replies larger than it.
    /// </summary>
    public Task<BoundAccessRelaySession[]> ClaimAsync(
        System.DateTimeOffset nowUtc,
        int maximum,
        System.Threading.CancellationToken cancellation) => AccessStorePipeClient
            .ClaimRelayFromCoreAsync(
                installationId,
                storePeer,
                scope,
                nowUtc,
                maximum,
                cancellation);
    public async Task RunSessionAsync(
        BoundAccessRelaySession value,
        System.Threading.CancellationToken cancellation)
    {
        // The epoch is cast to int for the deadline, so larger values are rejected before the
        // cast.
        if (value.Policy.LeaseEpoch > int.MaxValue)
            throw new System.IO.InvalidDataException(
                "Relay lease epoch exceeds local bounds.");
        // The deadline starts from the lease id, epoch and validated expiry. Its token fires when
        // the deadline lapses or the monitor cancels it.
        using var authority = enableLeaseRenewal ? new RenewableLeaseDeadline(
            System.Guid.ParseExact(value.Policy.LeaseId, "D"),
            (int)value.Policy.LeaseEpoch,
            AccessEnforcementPolicy.ValidateStored(value.Policy).ExpiresAt,
            AccessGrantDuration.ContinuousExpiry) : null;
        // The monitor gets its own linked source so that finally can stop it once the session
        // ends, even if the caller's token is still live.
        using var monitorCancellation = System.Threading.
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellation);
        // The session stops on caller cancellation or on the deadline's token, so losing the lease
        // ends the session.
        using var runtimeCancellation = authority is null
            ? null
            : System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                cancellation,
                authority.Token);
        var monitor = authority is null
            ? Task.CompletedTask
            : AccessRelayLeaseRenewalMonitor.RunAsync(
                value.Policy,
                authority,
                token => AccessStorePipeClient.ReadForCoreAsync(
                    installationId,
                    storePeer,
                    scope,
                    token),
                monitorCancellation.Token);
        try
        {
            await RunSessionCoreAsync(
                value,
                runtimeCancellation?.Token ?? cancellation,
                authority).ConfigureAwait(false);
        }
        finally
        {
            // The monitor is cancelled and awaited here, before the using declarations dispose the
            // deadline it works with.
            monitorCancellation.Cancel();
            await monitor.ConfigureAwait(false);
        }
    }
    private async Task RunSessionCoreAsync(
        BoundAccessRelaySession value,
        System.Threading.CancellationToken cancellation,
        RenewableLeaseDeadline authority)
    {
        var session = value.Session;
        // This is the default stream runner; an endpoint factory replaces it with an
        // endpoint-bound coordinator.
        var runner = streamSessions;
    // Setting only the endpoint factory means stream-only, so a session offering UDP is rejected.
    // A broker factory always needs the endpoint factory too.
    if (endpointFactory is not null && brokerUdpFactory is null && session.Transports.Contains(
        "udp",
        StringComparer.Ordinal))
    {
        throw new InvalidDataException("Broker relay endpoint requires the stream-only profile.");
    }
    if (brokerUdpFactory is not null && endpointFactory is null)
    {
        throw new InvalidDataException("Broker UDP requires the restricted endpoint boundary.");
    }
    var sessionId = System.Guid.ParseExact(session.SessionId, "D");
    // A run after a failed UDP attempt must carry a different ticket than the one recorded.
    if (streamFallback.TryGetValue(sessionId, out var failed) && string.Equals(
        failed,
        session.Ticket,
        StringComparison.Ordinal))
    {
        throw new InvalidDataException("Relay fallback requires a fresh one-shot ticket.");
    }
    // UDP is tried only while no failure is recorded for this session id; otherwise control falls
    // through to the stream path.
    if (session.Transports.Contains("udp", StringComparer.Ordinal) &&
        !streamFallback.ContainsKey(sessionId))
    {
        // This plan is used only on the direct UDP path, not by the broker runner.
        var udp = new WireGuardRelayUdpSessionPlan(
            tunnelName,
            value.Policy.DeviceWireguardPublicKey,
            session.RelayHost,
            session.RelayControlPort,
            session.Ticket,
            "server",
            session.SessionExpiresAt,
            0,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromMilliseconds(100),
            null,
            default,
            null,
            authority);
        try
        {
            if (brokerUdpFactory is not null)
            {
                var brokered = brokerUdpFactory(value);
                // The broker request reuses the stream plan with a 10 s timeout. It carries a
                // rendezvous id only when the session allows a direct upgrade.
                var request = WirePlan(
                    TimeSpan.FromSeconds(10),
                    ref value,
                    session,
                    authority) with
                {
                    RendezvousSessionId = session.DirectUpgrade ? sessionId : null
                };
                await brokered.RunAsync(request, cancellation).ConfigureAwait(false);
            }
            else
                await udpSessions.RunAsync(udp, cancellation).ConfigureAwait(false);
            // A successful UDP run ends the session without trying the stream path.
            return;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Caller cancellation leaves no failure mark, so a later run may try UDP again.
            throw;
        }
        catch
        {
            // Any other failure records the ticket and fails this run; the stream fallback happens
            // on a later run.
            streamFallback[sessionId] = session.Ticket;
            throw;
        }
    }
        try
        {
            // With an endpoint factory, the stream path runs through a coordinator built for this
            // session's endpoint.
            if (endpointFactory is not null)
            {
                var endpoint = endpointFactory(value);
                runner = new WireGuardRelaySessionCoordinator(
                    new RelayStreamConnector(),
                    new RelayLoopbackDatagramPumpFactory(),
                    new WireGuardRelayEndpointCoordinator(endpoint));
            }
            await runner.RunAsync(
                WirePlan(
                    TimeSpan.FromSeconds(5),
                    ref value,
                    session,
                    authority),
                cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The mark is removed whether the stream run succeeds or fails, so the next run for
            // this session can offer UDP again.
            _ = streamFallback.TryRemove(sessionId, out _);
        }
    }
    /// <summary>
    /// Differs from the UDP plan by adding the listen port. Callers pass a 5 s timeout for the
    /// stream path and 10 s for the broker path.
    /// </summary>
    private WireGuardRelaySessionPlan WirePlan(
        System.TimeSpan timeout,
        ref BoundAccessRelaySession value,
        AgentV3AccessRelaySession session,
        RenewableLeaseDeadline authority) => new(
            tunnelName,
            value.Policy.DeviceWireguardPublicKey,
            wireGuardListenPort,
            session.RelayHost,
            session.RelayControlPort,
            session.Ticket,
            "server",
            session.SessionExpiresAt,
            0,
            timeout,
            TimeSpan.FromMilliseconds(100),
            null,
            authority,
            null,
            null);
}
