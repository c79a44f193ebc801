using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Runs one relay datagram session: connect, start the loopback pump, move the peer onto the
/// pump's shim, hold until expiry or revocation, then restore the endpoint exactly once.
/// </summary>
public sealed partial class WireGuardRelaySessionCoordinator
{
    public async Task<WireGuardRelaySessionOutcome> RunAsync(
        WireGuardRelaySessionPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        DateTimeOffset preflight = clock();
        // One clock reading judges the plan and is handed to the connector.
        ValidatePlan(plan, preflight);
        using CancellationTokenSource? authorityCancellation =
            plan.Authority is null
                ? null
                : CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    plan.Authority.Token);
        // From here on, revoking the authority cancels every step, the pump included.
        cancellationToken = authorityCancellation?.Token ?? cancellationToken;
        // A rendezvous needs the UDP connector's direct form. Any other connector cannot reach a
        // direct path, which is an error rather than a silent relay-only run.
        RelayDatagramConnection connection = plan.RendezvousSessionId is { } rendezvous
            ? await (connector as RelayUdpDatagramConnector ??
                    throw new InvalidOperationException(
                        "Relay direct rendezvous requires the UDP datagram connector."))
                .ConnectForDirectAsync(
                    plan.RelayHost,
                    plan.RelayPort,
                    plan.Ticket,
                    rendezvous,
                    plan.Role,
                    plan.SessionExpiresAt,
                    preflight,
                    cancellationToken,
                    plan.Authority!)
                .ConfigureAwait(false)
            : await connector.ConnectAsync(
                    plan.RelayHost,
                    plan.RelayPort,
                    plan.Ticket,
                    plan.Role,
                    plan.SessionExpiresAt,
                    preflight,
                    cancellationToken,
                    plan.Authority)
                .ConfigureAwait(false);
        IRelayLoopbackDatagramPump pump;
        try
        {
            // Compared at whole-second precision, as the UDP runner does. A connection bound to
            // another role or lease is treated as substituted.
            if (connection.Binding.Role != plan.Role ||
                connection.Binding.SessionExpiresAt.ToUnixTimeSeconds() !=
                    plan.SessionExpiresAt.ToUnixTimeSeconds())
            {
                throw new InvalidDataException("Relay binding was substituted.");
            }

            pump = pumpFactory.Create(plan.WireGuardListenPort, connection.Stream);
        }
        catch
        {
            // No pump took the stream over, so it is released here.
            await connection.Stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        using CancellationTokenSource pumpStop =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The pump runs before the shim is activated, since the handshake that verifies the shim
        // travels through it. Without an authority the pump ends itself at the session expiry.
        Task<Exception?> pumped = CaptureFailureAsync(plan.Authority is null
            ? pump.RunAsync(plan.SessionExpiresAt, clock(), pumpStop.Token)
            : pump.RunAsync(plan.Authority, pumpStop.Token));
        Task<Exception?>? direct = null;
        WireGuardRelayEndpointActivation? activation = null;
        Exception? failure = null;
        Exception? cleanupFailure = null;
        WireGuardRelaySessionOutcome? outcome = null;
        try
        {
            activation = await endpointCoordinator.ActivateLoopbackShimAsync(
                    plan.TunnelName,
                    plan.PeerPublicKey,
                    pump.LocalEndpoint,
                    plan.OriginalKeepaliveSeconds,
                    plan.HandshakeTimeout,
                    plan.PollInterval,
                    cancellationToken)
                .ConfigureAwait(false);
            if (plan.RendezvousSessionId is not null &&
                connection.Stream is RelayUdpDatagramSession session)
            {
                plan.DirectSocketReady?.Invoke(session);
                // The direct probe runs beside the pump and stops with it. A probe that fails
                // leaves the traffic on the relay, which still carries the session.
                direct = CaptureFailureAsync(session.TrySelectDirectAsync(pumpStop.Token));
            }

            if (plan.Activated is not null)
            {
                // The callback runs only after the shim is verified. If it throws, the endpoint
                // is still restored.
                await plan.Activated().ConfigureAwait(false);
            }

            // The pump ends only by failure or cancellation. Cancellation that did not come from
            // the caller or the authority is the session deadline.
            Exception? pumpFailure = await pumped.ConfigureAwait(false);
            if (pumpFailure is OperationCanceledException &&
                cancellationToken.IsCancellationRequested)
            {
                outcome = new(WireGuardRelaySessionEndReason.Cancelled, activation);
            }
            else if (pumpFailure is null or OperationCanceledException)
            {
                outcome = new(WireGuardRelaySessionEndReason.Expired, activation);
            }
            else
            {
                failure = pumpFailure;
            }
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested && activation is not null)
        {
            outcome = new(WireGuardRelaySessionEndReason.Cancelled, activation);
        }
        catch (Exception error)
        {
            // Includes cancellation before the shim was active: no endpoint changed, so it is
            // simply rethrown.
            failure = error;
        }
        finally
        {
            // The pump stops before the endpoint goes back. Its dispose also covers a run that
            // failed before it started forwarding.
            pumpStop.Cancel();
            await pumped.ConfigureAwait(false);
            if (direct is not null)
            {
                await direct.ConfigureAwait(false);
            }

            await pump.DisposeAsync().ConfigureAwait(false);
            // Cleanup is attempted exactly once, with the activation that is still ours.
            if (activation is not null)
            {
                try
                {
                    await endpointCoordinator.RestoreAsync(
                            plan.TunnelName,
                            plan.PeerPublicKey,
                            activation,
                            plan.OriginalKeepaliveSeconds)
                        .ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    cleanupFailure = error;
                }
            }
        }

        // As in the UDP runner: the primary cause comes first, and a restore failure is never
        // hidden behind a reported outcome.
        if (cleanupFailure is not null)
        {
            if (failure is not null)
            {
                throw new AggregateException(
                    "Relay session and cleanup failed.",
                    failure,
                    cleanupFailure);
            }

            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupFailure)
                .Throw();
        }

        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        return outcome ??
            throw new InvalidOperationException("Relay session outcome is unavailable.");
    }
}
