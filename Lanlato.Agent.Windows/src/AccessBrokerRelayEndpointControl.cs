/*
 * Reads or sets a WireGuard peer endpoint by sending one request to a broker over a local pipe.
 * Each call checks the tunnel and key against the values fixed at construction, builds a version 1
 * request with a fresh correlation id, and runs it through the same Parse the broker side uses. It
 * then connects, sends a hello, verifies the acknowledgement, and sends the request in a new
 * session. The reply is accepted only if it echoes the correlation id, policy digest and key. Each
 * call opens and disposes its own pipe, so calls share no connection state.
 */
using System.IO.Pipes;
using System.Net;
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;
public sealed record AccessBrokerRelayEndpointResult(int SchemaVersion, Guid CorrelationId, string PolicyDigest, string PublicKey, string? Endpoint, DateTimeOffset? LatestHandshake);
public static class AccessBrokerRelayEndpointProtocol
{
    public static AccessBrokerRelayEndpointRequest Parse(JsonElement payload)
    {
        var request = JsonSerializer.Deserialize<AccessBrokerRelayEndpointRequest>(payload, IpcSession.JsonOptions) ?? throw new InvalidDataException("Relay endpoint request missing.");
        AccessEnforcementPolicy.ValidateStored(request.Policy);
        // A request is rejected unless its schema version is 1, its correlation id is non-empty,
        // the policy action is apply, the operation is read or set, and keepalive is 0, 1 or 25.
        var invalid = request.SchemaVersion != 1 || request.CorrelationId == Guid.Empty || request.Policy.Action != "apply" || request.Operation is not ("read" or "set") || request.KeepaliveSeconds is not (0 or 1 or 25);
        var endpointValid = request.Operation == "read" && request.Endpoint is null && request.KeepaliveSeconds == 0
            || request.Operation == "set" && request.Endpoint is not null && IPEndPoint.TryParse(request.Endpoint, out var endpoint) && IPAddress.IsLoopback(endpoint.Address) && endpoint.Port is >= 1 and <= 65535;
        return invalid || !endpointValid ? throw new InvalidDataException("Relay endpoint request rejected.") : request;
    }
}
[SupportedOSPlatform("windows")]
public sealed class AccessBrokerRelayEndpointPipeClient(Guid installationId, ExpectedPipePeer broker, AgentV3AccessPolicy policy, string tunnelName) : IWireGuardEndpointTool
{
    public async Task SetPeerEndpointAsync(string tunnel, string key, System.Net.IPEndPoint endpoint, int keepalive, CancellationToken cancellation) => await ExchangeAsync(tunnel, key, "set", endpoint.ToString(), keepalive, cancellation).ConfigureAwait(false);
    public async Task<WireGuardEndpointObservation?> ReadPeerEndpointAsync(string tunnel, string key, CancellationToken cancellation)
    {
        var result = await ExchangeAsync(tunnel, key, "read", null, 0, cancellation).ConfigureAwait(false);
        // Returns null when the broker reports no endpoint, and throws when the reported endpoint
        // does not parse.
        return result.Endpoint is null ? null : !IPEndPoint.TryParse(result.Endpoint, out var endpoint) ? throw new InvalidDataException("Broker relay observation endpoint rejected.") : new WireGuardEndpointObservation(key, endpoint, result.LatestHandshake, null, null);
    }
    private async Task<AccessBrokerRelayEndpointResult> ExchangeAsync(string tunnel, string key, string operation, string? endpoint, int keepalive, CancellationToken cancellation)
    {
        // Only the tunnel and device key bound at construction may be used, and any other pair is
        // refused before anything is sent.
        if (tunnel != tunnelName || key != policy.DeviceWireguardPublicKey) throw new UnauthorizedAccessException("Relay peer binding rejected.");
        var request = new AccessBrokerRelayEndpointRequest(1, Guid.NewGuid(), operation, policy, endpoint, keepalive);
        var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
        // Validating its own request first means a bad set, such as a non-loopback endpoint,
        // throws before any pipe is opened.
        _ = AccessBrokerRelayEndpointProtocol.Parse(payload);
        using var pipe = await LocalPipeClient.ConnectAsync(installationId, "access-broker-control", broker, cancellation, false).ConfigureAwait(false);
        var hello = IpcSession.Hello("core");
        await WriteAsync(pipe, hello, cancellation).ConfigureAwait(false);
        using var ackFrame = await IpcFrame.ReadAsync(pipe, TimeSpan.FromSeconds(2), 8192, cancellation).ConfigureAwait(false);
        IpcSession.VerifyAck(hello, JsonSerializer.Deserialize<IpcHelloAck>(ackFrame, IpcSession.JsonOptions) ?? throw new InvalidDataException("Broker acknowledgement missing."));
        var session = new IpcSession(hello.SessionId);
        await WriteAsync(pipe, session.Request("access.relay_endpoint", payload), cancellation).ConfigureAwait(false);
        using var response = await IpcFrame.ReadWithInitialWaitAsync(pipe, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(2), 8192, cancellation).ConfigureAwait(false);
        var message = JsonSerializer.Deserialize<IpcMessage>(response, IpcSession.JsonOptions) ?? throw new InvalidDataException("Broker relay result missing.");
        session.Receive(message); if (message.Type != "access.relay_endpoint_result") throw new InvalidDataException("Broker relay result rejected.");
        var result = JsonSerializer.Deserialize<AccessBrokerRelayEndpointResult>(message.Payload, IpcSession.JsonOptions) ?? throw new InvalidDataException("Broker relay observation missing.");
        // The result must echo the correlation id generated above, the policy's digest and the
        // requested key, or it is refused.
        return result.SchemaVersion == 1 && result.CorrelationId == request.CorrelationId && result.PolicyDigest == policy.PolicyDigest && result.PublicKey == key ? result : throw new InvalidDataException("Broker relay result binding rejected.");
    }
    /// <summary>
    /// Every outgoing message is serialized to UTF-8 JSON with the shared IPC options and written
    /// as one frame.
    /// </summary>
    private static Task WriteAsync<T>(Stream stream, T value, CancellationToken cancellation) => IpcFrame.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(value, IpcSession.JsonOptions), TimeSpan.FromSeconds(2), 16384, cancellation);
}
