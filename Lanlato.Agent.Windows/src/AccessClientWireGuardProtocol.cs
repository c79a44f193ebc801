/*
 * Defines the messages for client WireGuard preparation and finalization and parses them from JSON
 * payloads. Both parsers deserialize with the shared IPC JSON options, reject a null result, and
 * require non-empty correlation, device and installation ids and a non-negative peer epoch.
 * Finalize also checks the shape of the signed binding.
 */
using System.Text.Json;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public sealed record AccessClientWireGuardPrepareRequest(
    Guid CorrelationId,
    Guid DeviceId,
    Guid InstallationId,
    int ExpectedPeerEpoch);

public sealed record AccessClientWireGuardFinalizeRequest(
    Guid CorrelationId,
    AccessDeviceWireGuardBindRequest Binding);

public sealed record AccessClientTunnelCaller(
    string UserSid,
    int WindowsSessionId);

public static class AccessClientWireGuardProtocol
{
    public static AccessClientWireGuardPrepareRequest ParsePrepare(JsonElement payload)
    {
        var request = payload.Deserialize<AccessClientWireGuardPrepareRequest>(Lanlato.Agent.Core.IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Access WireGuard prepare payload missing.");
        Validate(request.CorrelationId, request.DeviceId, request.InstallationId, request.ExpectedPeerEpoch);
        return request;
    }

    public static AccessClientWireGuardFinalizeRequest ParseFinalize(JsonElement payload)
    {
        var request = payload.Deserialize<AccessClientWireGuardFinalizeRequest>(Lanlato.Agent.Core.IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Access WireGuard finalize payload missing.");
        // The outer request can deserialize while its nested binding is absent, so the binding is
        // checked separately.
        var binding = request.Binding ?? throw new InvalidDataException("Access WireGuard binding payload missing.");
        Validate(request.CorrelationId, binding.DeviceId, binding.InstallationId, binding.ExpectedPeerEpoch);
        // Only UTC timestamps are accepted; nonce, signature and public key are checked by length
        // alone (exactly 43, 80 to 256, and exactly 44 characters), not by content.
        if (binding.RequestedAt.Offset != TimeSpan.Zero || binding.ProofNonce is not { Length: 43 } ||
            binding.ProofSignature is not { Length: >= 80 and <= 256 } || binding.WireguardPublicKey is not { Length: 44 })
            throw new InvalidDataException("Access WireGuard finalize payload rejected.");
        return request;
    }

    /// <summary>
    /// Shared by both parsers, so prepare and finalize apply the same scope rule.
    /// </summary>
    private static void Validate(Guid correlationId, Guid deviceId, Guid installationId, int expectedPeerEpoch)
    {
        if (correlationId == Guid.Empty || deviceId == Guid.Empty || installationId == Guid.Empty || expectedPeerEpoch < 0)
            throw new InvalidDataException("Access WireGuard request scope rejected.");
    }
}
