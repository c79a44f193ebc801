/*
 * Runs one relay UDP session to completion. It validates the plan, binds at the relay, switches
 * the WireGuard peer onto the bound endpoint, and may attempt a direct upgrade. It then notifies
 * the plan's Activated callback and holds the session until expiry or cancellation. Whatever
 * happens after activation, the endpoint coordinator is asked exactly once to restore the peer.
 * The result is Expired or Cancelled; errors are rethrown after cleanup, combined with any cleanup
 * error.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed class WireGuardRelayUdpSessionCoordinator :
    IWireGuardRelayUdpSessionRunner
{
    private readonly IRelayUdpBinder binder;
    private readonly IWireGuardRelayUdpEndpointCoordinator endpointCoordinator;
    /// <summary>
    /// Optional; only plans that carry a DirectCandidate need it.
    /// </summary>
    private readonly IWireGuardDirectUpgradeCoordinator? directUpgrade;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<TimeSpan, CancellationToken, Task> wait;

    public WireGuardRelayUdpSessionCoordinator(
        IRelayUdpBinder binder,
        IWireGuardRelayUdpEndpointCoordinator endpointCoordinator,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IWireGuardDirectUpgradeCoordinator? directUpgrade = null)
    {
        this.binder = binder;
        this.endpointCoordinator = endpointCoordinator;
        this.directUpgrade = directUpgrade;
        this.clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.wait = delay ?? Task.Delay;
    }

    public async Task<WireGuardRelaySessionOutcome> RunAsync(
        WireGuardRelayUdpSessionPlan plan,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // One timestamp serves validation and the binder, so both judge the plan against the same
        // instant.
        DateTimeOffset preflight = this.clock();
        Validate(plan, preflight);
        using CancellationTokenSource? authorityCancellation =
            plan.Authority is null
                ? null
                : CancellationTokenSource.CreateLinkedTokenSource(
                    cancellation,
                    plan.Authority.Token);
        // From here the token reflects both the caller and the authority, so the cancellation
        // filter below also treats a revoked authority as cancellation.
        cancellation = authorityCancellation?.Token ?? cancellation;
        WireGuardRelayEndpointActivation? activation = null;
        Exception? failure = null;
        Exception? cleanupFailure = null;
        WireGuardRelaySessionOutcome? outcome = null;
        try
        {
            RelayUdpBinding binding = await this.binder.BindAsync(
                    plan.RelayHost,
                    plan.RelayPort,
                    plan.Ticket,
                    plan.Role,
                    plan.SessionExpiresAt,
                    preflight,
                    cancellation)
                .ConfigureAwait(false);
            // The binding must keep the plan's role and expiry to the whole second; 12:05:00.7 and
            // 12:05:00.2 match, 12:05:01 does not.
            if (binding.Role != plan.Role ||
                binding.SessionExpiresAt.ToUnixTimeSeconds() !=
                    plan.SessionExpiresAt.ToUnixTimeSeconds())
            {
                throw new InvalidDataException("Relay UDP binding was substituted.");
            }

            // Activation stays null if this call throws, so finally has nothing of this session to
            // restore.
            activation =
                await this.endpointCoordinator.ActivateRelayEndpointAsync(
                        plan.TunnelName,
                        plan.PeerPublicKey,
                        binding.Endpoint,
                        plan.OriginalKeepaliveSeconds,
                        plan.HandshakeTimeout,
                        plan.PollInterval,
                        cancellation)
                    .ConfigureAwait(false);
            if (plan.DirectCandidate is not null)
            {
                // This throws after activation, so finally still returns the peer to its original
                // endpoint.
                if (this.directUpgrade is null)
                {
                    throw new InvalidOperationException(
                        "WireGuard direct-upgrade runtime is unavailable.");
                }

                // The upgrade result replaces the relay activation, and cleanup restores from
                // whichever one ends up here.
                activation =
                    await this.directUpgrade.TryUpgradeAsync(
                            plan.TunnelName,
                            plan.PeerPublicKey,
                            activation,
                            plan.DirectCandidate,
                            plan.DirectProbeTimeout,
                            plan.PollInterval,
                            cancellation)
                        .ConfigureAwait(false);
            }

            // The callback runs only after the endpoint is settled; if it throws, cleanup still
            // runs.
            if (plan.Activated is not null)
            {
                await plan.Activated().ConfigureAwait(false);
            }

            // If the session already expired during setup, holding is skipped and it ends as
            // Expired.
            TimeSpan remaining = plan.SessionExpiresAt - this.clock();
            if (remaining > TimeSpan.Zero)
            {
                // Health checks run only when the coordinator also implements the monitor
                // interface, as WireGuardRelayUdpEndpointCoordinator does.
                if (this.endpointCoordinator is IWireGuardRelayUdpHealthMonitor monitor)
                {
                    // The authority form lets lease renewals extend monitoring beyond the plan's
                    // expiry.
                    if (plan.Authority is not null)
                    {
                        await monitor.MonitorAsync(
                                plan.TunnelName,
                                plan.PeerPublicKey,
                                activation.Active,
                                plan.Authority,
                                cancellation)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await monitor.MonitorAsync(
                                plan.TunnelName,
                                plan.PeerPublicKey,
                                activation.Active,
                                plan.SessionExpiresAt,
                                cancellation)
                            .ConfigureAwait(false);
                    }
                }
                else if (plan.Authority is not null)
                {
                    // With an authority but no monitor, the session waits until the linked token
                    // fires, since the lease may be renewed.
                    await this.wait(Timeout.InfiniteTimeSpan, cancellation)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Without either, it simply sleeps until the planned expiry.
                    await this.wait(remaining, cancellation).ConfigureAwait(false);
                }
            }

            // A monitor returning normally also means the expiry was reached.
            outcome = new WireGuardRelaySessionOutcome(
                WireGuardRelaySessionEndReason.Expired,
                activation);
        }
        catch (OperationCanceledException) when (
            cancellation.IsCancellationRequested && activation is not null)
        {
            // A revoked/deactivated session still knows its active binding.
            // Capture it before starting cleanup so Finally restores the exact
            // original WireGuard endpoint instead of leaving a relay endpoint.
            outcome = new WireGuardRelaySessionOutcome(
                WireGuardRelaySessionEndReason.Cancelled,
                activation);
        }
        catch (Exception error)
        {
            // This also takes cancellations from before activation, or from a token other than the
            // session's, such as a read's own timeout; these count as failures.
            failure = error;
        }
        finally
        {
            // Cleanup is attempted exactly once. A rollback failure is reported
            // after business failure instead of hiding the primary cause or
            // reporting success with a still-active relay route.
            if (activation is not null)
            {
                try
                {
                    await this.endpointCoordinator.RestoreAsync(
                            plan.TunnelName,
                            plan.PeerPublicKey,
                            activation,
                            plan.OriginalKeepaliveSeconds)
                        .ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // Kept here rather than thrown from finally, so it cannot replace the session
                    // failure.
                    cleanupFailure = error;
                }
            }
        }

        // Both errors yield an AggregateException; a cleanup error alone fails an otherwise good
        // run, since the relay route may still be active.
        if (cleanupFailure is not null)
        {
            if (failure is not null)
            {
                throw new AggregateException(
                    "Relay UDP session and cleanup failed.",
                    failure,
                    cleanupFailure);
            }

            // ExceptionDispatchInfo rethrows with the original stack trace intact.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupFailure)
                .Throw();
        }

        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // With no recorded failure, one of the two outcomes has been set; this throw guards that
        // rule.
        return outcome ??
            throw new InvalidOperationException("Relay UDP outcome is unavailable.");
    }

    /// <summary>
    /// Expiry must be UTC and at most 6 minutes ahead: at 12:00 UTC, 12:06 passes and 12:06:01
    /// fails. DirectProbeTimeout must stay default without a candidate and be 250 ms–3 s with one.
    /// </summary>
    private static void Validate(
        WireGuardRelayUdpSessionPlan plan,
        DateTimeOffset now)
    {
        if (now.Offset != TimeSpan.Zero ||
            plan.SessionExpiresAt.Offset != TimeSpan.Zero ||
            plan.SessionExpiresAt <= now ||
            plan.SessionExpiresAt > now.AddMinutes(6) ||
            plan.RelayPort is < 1 or > 65535 ||
            plan.OriginalKeepaliveSeconds is < 0 or > 65535 ||
            plan.Role is not ("client" or "server") ||
            string.IsNullOrWhiteSpace(plan.TunnelName) ||
            string.IsNullOrWhiteSpace(plan.PeerPublicKey) ||
            string.IsNullOrWhiteSpace(plan.RelayHost) ||
            string.IsNullOrWhiteSpace(plan.Ticket) ||
            plan.HandshakeTimeout < TimeSpan.FromSeconds(1) ||
            plan.HandshakeTimeout > TimeSpan.FromSeconds(10) ||
            plan.PollInterval < TimeSpan.FromMilliseconds(50) ||
            plan.PollInterval > TimeSpan.FromSeconds(1) ||
            (plan.DirectCandidate is null && plan.DirectProbeTimeout != default) ||
            (plan.DirectCandidate is not null &&
                (plan.DirectProbeTimeout < TimeSpan.FromMilliseconds(250) ||
                    plan.DirectProbeTimeout > TimeSpan.FromSeconds(3))))
        {
            throw new ArgumentException(
                "Invalid WireGuard relay UDP session plan.",
                nameof(plan));
        }
    }
}
