/*
 * Plain records pairing WireGuard key material, and an observed peer's public key with its routes.
 */
using System.Buffers;
using System.Net.Sockets;

namespace Lanlato.Agent.Windows;

public sealed record WireGuardKeyMaterial(
    byte[] PrivateKey,
    string PublicKey);

public sealed record WireGuardPeerObservation(
    string PublicKey,
    string[] AllowedHostRoutes);
