/*
 * Groups the shared parts of a relay session coordinator with a thin UDP binder and the plan
 * record for UDP relay sessions. The coordinator keeps a stream connector, a pump factory, an
 * endpoint coordinator and an injectable clock. Its static helpers check a plan against the
 * clock's current time and turn a task's failure into a returned value.
 */
using Lanlato.Access.Core;
using System.Collections.Concurrent;
using System.Net;

namespace Lanlato.Agent.Windows;
public sealed record WireGuardRelaySessionOutcome(
    WireGuardRelaySessionEndReason Reason,
    WireGuardRelayEndpointActivation Endpoint);

public sealed partial class WireGuardRelaySessionCoordinator : IWireGuardRelaySessionRunner
{
    private readonly IRelayStreamConnector connector;
    private readonly IRelayLoopbackDatagramPumpFactory pumpFactory;
    private readonly IWireGuardRelayEndpointCoordinator endpointCoordinator;
    /// <summary>
    /// When no clock is given, this falls back to DateTimeOffset.UtcNow, which has a zero offset.
    /// An injected clock must also return a zero offset, or ValidatePlan rejects every plan.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    public WireGuardRelaySessionCoordinator(
        IRelayStreamConnector connector,
        IRelayLoopbackDatagramPumpFactory pumpFactory,
        IWireGuardRelayEndpointCoordinator endpointCoordinator,
        Func<DateTimeOffset>? utcNow = null)
    {
        this.connector = connector;
        this.pumpFactory = pumpFactory;
        this.endpointCoordinator = endpointCoordinator;
        clock = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Awaits the task and returns whatever it throws, including OperationCanceledException,
    /// instead of rethrowing it. It returns null on success, so a caller can await a task and
    /// inspect the outcome without its own try block.
    /// </summary>
    private static async Task<Exception?> CaptureFailureAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// Bounds are inclusive. With now at 12:00:00Z, an expiry of 12:06:00Z passes and 12:06:01Z
    /// fails. Ports must be 1 to 65535, the handshake timeout 1 to 10 seconds, and the poll
    /// interval 50 ms to 1 second.
    /// </summary>
    private static void ValidatePlan(WireGuardRelaySessionPlan plan, DateTimeOffset now)
    {
        // Times must carry a zero (UTC) offset, and the session must end after now and no more
        // than six minutes ahead, the cap of every relay session. Role accepts only the exact
        // lowercase "client" or "server".
        if (now.Offset != TimeSpan.Zero
            || plan.SessionExpiresAt.Offset != TimeSpan.Zero
            || plan.SessionExpiresAt <= now
            || plan.SessionExpiresAt > now.AddMinutes(6)
            || plan.WireGuardListenPort is < 1 or > 65535
            || plan.RelayPort is < 1 or > 65535
            || plan.OriginalKeepaliveSeconds is < 0 or > 65535
            || plan.Role is not ("client" or "server")
            || string.IsNullOrWhiteSpace(plan.TunnelName)
            || string.IsNullOrWhiteSpace(plan.PeerPublicKey)
            || string.IsNullOrWhiteSpace(plan.RelayHost)
            || string.IsNullOrWhiteSpace(plan.Ticket)
            || plan.HandshakeTimeout < TimeSpan.FromSeconds(1)
            || plan.HandshakeTimeout > TimeSpan.FromSeconds(10)
            || plan.PollInterval < TimeSpan.FromMilliseconds(50)
            || plan.PollInterval > TimeSpan.FromSeconds(1))
        {
            // Every failed check raises this same exception, so the message does not say which
            // field was out of range.
            throw new ArgumentException(
                "Invalid WireGuard relay session plan.",
                nameof(plan));
        }
    }
}

/// <summary>
/// Passes every argument unchanged to the static RelayUdpClient.BindAsync, so callers can depend on
/// IRelayUdpBinder.
/// </summary>
public sealed class RelayUdpBinder : IRelayUdpBinder
{
    public Task<RelayUdpBinding> BindAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellation) =>
        RelayUdpClient.BindAsync(
            relayHost,
            relayPort,
            ticket,
            expectedRole,
            expectedSessionExpiresAt,
            now,
            cancellation);
}

/// <summary>
/// The last four members are optional. When DirectProbeTimeout is omitted, it is TimeSpan.Zero.
/// </summary>
public sealed record WireGuardRelayUdpSessionPlan(
    string TunnelName,
    string PeerPublicKey,
    string RelayHost,
    int RelayPort,
    string Ticket,
    string Role,
    DateTimeOffset SessionExpiresAt,
    int OriginalKeepaliveSeconds,
    TimeSpan HandshakeTimeout,
    TimeSpan PollInterval,
    IPEndPoint? DirectCandidate = null,
    TimeSpan DirectProbeTimeout = default,
    Func<Task>? Activated = null,
    RenewableLeaseDeadline? Authority = null);
