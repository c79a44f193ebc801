using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

public interface IAccessClientWireGuardPlatform
{
    Task<WireGuardKeyMaterial> GenerateKeyPairAsync(CancellationToken cancellation);

    Task ActivateAsync(
        Guid deviceId,
        Guid installationId,
        byte[] privateKey,
        AccessDeviceWireGuardBindingResponse binding,
        CancellationToken cancellation);
}
