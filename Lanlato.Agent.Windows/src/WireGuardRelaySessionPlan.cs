/*
 * Carries the inputs for one WireGuard relay session: tunnel and peer, relay address and ticket,
 * expected role and expiry, handshake timing and optional callbacks.
 */
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public sealed record WireGuardRelaySessionPlan(
    string TunnelName,
    string PeerPublicKey,
    int WireGuardListenPort,
    string RelayHost,
    int RelayPort,
    string Ticket,
    string Role,
    DateTimeOffset SessionExpiresAt,
    int OriginalKeepaliveSeconds,
    TimeSpan HandshakeTimeout,
    TimeSpan PollInterval,
    Func<Task>? Activated = null,
    RenewableLeaseDeadline? Authority = null,
    Guid? RendezvousSessionId = null,
    Action<RelayUdpDatagramSession>? DirectSocketReady = null);
