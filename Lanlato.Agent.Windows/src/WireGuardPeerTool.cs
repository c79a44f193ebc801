/*
 * Declares the contracts the Windows agent uses to manage WireGuard: peer and endpoint
 * configuration, key generation and public-key derivation, relay endpoint activation and restore,
 * relay session runners, and tunnel service hosting. Relay activations flow between these
 * contracts: an activation object produced by a coordinator is the input to its restore call and
 * to a direct-upgrade attempt.
 */
using System.Net;

namespace Lanlato.Agent.Windows;

public enum WireGuardRelaySessionEndReason { Expired, Cancelled }
/// <summary>
/// The upgrade attempt starts from an existing relay activation and a direct endpoint, and its
/// result is nullable, so callers must handle getting no activation back.
/// </summary>
public interface IWireGuardDirectUpgradeCoordinator { Task<WireGuardRelayEndpointActivation?> TryUpgradeAsync(string tunnelName, string peerPublicKey, WireGuardRelayEndpointActivation relayActivation, IPEndPoint directEndpoint, TimeSpan handshakeTimeout, TimeSpan pollInterval, CancellationToken cancellation); }
public interface IWireGuardEndpointTool { Task SetPeerEndpointAsync(string tunnelName, string publicKey, IPEndPoint endpoint, int persistentKeepaliveSeconds, CancellationToken cancellation); Task<WireGuardEndpointObservation> ReadPeerEndpointAsync(string tunnelName, string publicKey, CancellationToken cancellation); }
public interface IWireGuardKeyGenerator { Task<WireGuardKeyMaterial> GenerateKeyPairAsync(CancellationToken cancellation); }
public interface IWireGuardPeerTool { Task SetPeerAsync(string tunnelName, string publicKey, IReadOnlyCollection<string> allowedHostRoutes, CancellationToken cancellation); Task RemovePeerAsync(string tunnelName, string publicKey, CancellationToken cancellation); Task<WireGuardPeerObservation[]> ReadAllowedIpsAsync(string tunnelName, CancellationToken cancellation); }
public interface IWireGuardPublicKeyDeriver { Task<string> DerivePublicKeyAsync(byte[] privateKey, CancellationToken cancellation); }
/// <summary>
/// Keep the activation returned by ActivateLoopbackShimAsync, because RestoreAsync needs that same
/// object. A baseline from ReadBaselineAsync may be passed in optionally. RestoreAsync takes no
/// cancellation token.
/// </summary>
public interface IWireGuardRelayEndpointCoordinator { Task<WireGuardEndpointObservation> ReadBaselineAsync(string tunnelName, string peerPublicKey, CancellationToken cancellation); Task<WireGuardRelayEndpointActivation> ActivateLoopbackShimAsync(string tunnelName, string peerPublicKey, IPEndPoint shimEndpoint, int rollbackKeepaliveSeconds, TimeSpan handshakeTimeout, TimeSpan pollInterval, CancellationToken cancellation = default, WireGuardEndpointObservation? baseline = null); Task RestoreAsync(string tunnelName, string peerPublicKey, WireGuardRelayEndpointActivation activation, int keepaliveSeconds); }
public interface IWireGuardRelaySessionRunner { Task<WireGuardRelaySessionOutcome> RunAsync(WireGuardRelaySessionPlan plan, CancellationToken cancellationToken = default); }
/// <summary>
/// Follows the same activate-then-restore pairing as the loopback coordinator, but targets a relay
/// endpoint directly and takes no baseline.
/// </summary>
public interface IWireGuardRelayUdpEndpointCoordinator { Task<WireGuardRelayEndpointActivation> ActivateRelayEndpointAsync(string tunnelName, string peerPublicKey, IPEndPoint relayEndpoint, int rollbackKeepaliveSeconds, TimeSpan handshakeTimeout, TimeSpan pollInterval, CancellationToken cancellation); Task RestoreAsync(string tunnelName, string peerPublicKey, WireGuardRelayEndpointActivation activation, int keepaliveSeconds); }
public interface IWireGuardRelayUdpSessionRunner { Task<WireGuardRelaySessionOutcome> RunAsync(WireGuardRelayUdpSessionPlan plan, CancellationToken cancellation = default); }
/// <summary>
/// Read is synchronous, while install and uninstall are asynchronous. Install is keyed by a
/// configuration path, uninstall by tunnel name.
/// </summary>
public interface IWireGuardTunnelServiceHost { WireGuardTunnelServiceObservation Read(string serviceName); Task InstallAsync(string configurationPath, CancellationToken cancellation); Task UninstallAsync(string tunnelName, CancellationToken cancellation); }
