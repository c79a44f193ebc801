/*
 * Drives the two-step WireGuard binding for an approved access client. It first checks that the
 * stored state, the server's device status and the signing identity all describe the same device,
 * installation, organization, user and identity epoch. It then asks the broker to prepare a key,
 * signs a binding proof over the returned public key and asks the broker to finalize. The result
 * is a copy of the state moved to schema 4 with the bound peer epoch, key hash and overlay routes.
 */
using Lanlato.Access.Core;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public sealed class AccessClientWireGuardBootstrapCoordinator(IAccessClientWireGuardBroker broker)
{
    public async Task<AccessClientState> ProvisionAsync(AccessClientState state,
        DeviceStatusResponse device, IAccessIdentitySigner identity,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(device); ArgumentNullException.ThrowIfNull(identity);
        if (state.Status != "approved" || device.Status != "approved" || state.DeviceId != device.DeviceId ||
            state.InstallationId != device.InstallationId || identity.DeviceId != state.DeviceId ||
            identity.InstallationId != state.InstallationId || state.OrganizationId != device.OrganizationId ||
            state.UserId != device.UserId || state.IdentityEpoch != device.IdentityEpoch || device.WireguardPeerEpoch < 0)
            throw new InvalidDataException("Access client WireGuard bootstrap scope rejected.");
        // A fresh correlation id ties the prepare and finalize calls together; a prepare response
        // echoing any other id is rejected.
        var correlationId = Guid.NewGuid();
        var prepared = await broker.PrepareAsync(new AccessClientWireGuardPrepareRequest(correlationId, state.DeviceId,
            state.InstallationId, device.WireguardPeerEpoch), cancellation).ConfigureAwait(false);
        if (prepared.CorrelationId != correlationId) throw new InvalidDataException("Access broker preparation correlation mismatch.");
        var proof = AccessOperationProof.PrepareDeviceWireGuardBinding(identity, state.OrganizationId, state.UserId,
            state.IdentityEpoch, device.WireguardPeerEpoch, prepared.WireGuardPublicKey, null);
        var binding = await broker.FinalizeAsync(correlationId, proof, cancellation).ConfigureAwait(false);
        // A missing IPv6 host route is stored as an empty string.
        return state with { Schema = 4, WireGuardPeerEpoch = binding.WireguardPeerEpoch, WireGuardPublicKeySha256 = binding.WireguardPublicKeySha256, OverlayIpv4HostRoute = binding.OverlayIpv4HostRoute, OverlayIpv6HostRoute = binding.OverlayIpv6HostRoute ?? "", UpdatedAt = DateTimeOffset.UtcNow };
    }
}
