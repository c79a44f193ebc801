using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The client's side of the broker's WireGuard preparation: the broker makes the key pair and
/// answers with its public key, then binds it with the signed request.
/// </summary>
public interface IAccessClientWireGuardBroker
{
    Task<AccessClientWireGuardPrepared> PrepareAsync(
        AccessClientWireGuardPrepareRequest request,
        CancellationToken cancellation = default);

    Task<AccessDeviceWireGuardBindingResponse> FinalizeAsync(
        Guid correlationId,
        AccessDeviceWireGuardBindRequest binding,
        CancellationToken cancellation = default);
}
