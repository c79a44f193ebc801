/*
 * Declares how a relayed WireGuard tunnel's UDP health is watched for a given peer, either until a
 * fixed expiry or under a renewable lease deadline.
 */
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public interface IWireGuardRelayUdpHealthMonitor
{
    Task MonitorAsync(
        string tunnelName,
        string peerPublicKey,
        WireGuardEndpointObservation activation,
        DateTimeOffset expiresAt,
        CancellationToken cancellation);

    /// <summary>
    /// This overload has a default body that throws NotSupportedException, so an implementer that
    /// supplies only the fixed-expiry overload rejects renewable authority when it is called.
    /// </summary>
    Task MonitorAsync(
        string tunnelName,
        string peerPublicKey,
        WireGuardEndpointObservation activation,
        RenewableLeaseDeadline authority,
        CancellationToken cancellation) =>
        throw new NotSupportedException("This UDP monitor does not support renewed authority.");
}
