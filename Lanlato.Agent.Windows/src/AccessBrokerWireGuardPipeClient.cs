/*
 * Sends requests to a local access broker over a named pipe. Each call connects to the broker's
 * pipe for the installation, checking the expected peer, then does a hello/acknowledgement
 * handshake and sends one typed JSON request. It then checks the reply against the identifiers it
 * sent. Relay connect keeps its pipe open and hands it to the returned connection. Prepare,
 * finalize and traffic calls go through ExchangeAsync, which closes the pipe after one round trip.
 * The only mutable state is a flag that, once set, stops status reads from asking the broker to
 * report the traffic path.
 */
using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AccessBrokerWireGuardPipeClient : IAccessClientWireGuardBroker
{
    /// <summary>
    /// Installation id that request payloads are checked against before any pipe is opened.
    /// </summary>
    private readonly Guid deviceInstallation;
    /// <summary>
    /// Starts false and is only ever set to true, after a status read falls back to the request
    /// without a path; it then stays true for this instance.
    /// </summary>
    private bool trafficPathUnsupported;
    private Guid installation;
    private ExpectedPipePeer expectedPeer;

    public AccessBrokerWireGuardPipeClient(Guid installationId, ExpectedPipePeer expectedBroker,
        Guid? deviceInstallationId = null)
    {
        installation = installationId;
        expectedPeer = expectedBroker;
        // With no separate device id, payloads must carry the same id used to find the pipe;
        // constructing with only X makes both X.
        deviceInstallation = deviceInstallationId ?? installation;
    }

    public async Task<AccessBrokerRelayConnection> ConnectRelayAsync(
        AccessClientRelayConnectRequest request, CancellationToken cancellation = default)
    {
        // Every connectivity request must match too; an empty ConnectivityRequests array passes
        // because Any returns false.
        if (request.AuthorizationRequest.InstallationId != deviceInstallation || request.ConnectivityRequests.Any(
                value => value.InstallationId != deviceInstallation))
            throw new ArgumentException("Access relay installation binding mismatch.");

        // Not wrapped in using: on success the pipe is owned by the returned relay connection and
        // must stay open.
        var pipe = await LocalPipeClient
            .ConnectAsync(installation, "access-broker", expectedPeer, cancellation, false)
            .ConfigureAwait(false);
        try
        {
            var session = await HandshakeAsync(pipe, cancellation).ConfigureAwait(false);
            var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
            var startup = await SendAsync(pipe, session, "access.relay_connect", payload,
                    TimeSpan.FromSeconds(30), cancellation)
                .ConfigureAwait(false);
            // The original request is passed so the broker's startup reply is parsed with the
            // request it answers.
            var result = AccessClientRelayConnectProtocol.ParseResult(startup, request);
            return new AccessBrokerRelayConnection(pipe, session, request, result);
        }
        catch
        {
            // Handshake, send or parse failed before the connection took ownership, so the pipe is
            // closed here before the exception continues.
            pipe.Dispose();
            throw;
        }
    }

    public async Task<AccessClientWireGuardPrepared> PrepareAsync(AccessClientWireGuardPrepareRequest request,
        CancellationToken cancellation = default)
    {
        if (request.InstallationId != deviceInstallation)
            throw new ArgumentException("Access broker installation binding mismatch.");
        var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
        var data = await ExchangeAsync(installation, expectedPeer, "access.wireguard_prepare", payload, cancellation)
            .ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<AccessClientWireGuardPrepared>(data, IpcSession.JsonOptions)
                     ?? throw new InvalidDataException("Access broker prepare response missing.");
        // A null key fails too, since null?.Length is null and not 44; 44 characters is the base64
        // length of a 32-byte WireGuard key.
        if (result.CorrelationId != request.CorrelationId || result.WireGuardPublicKey?.Length != 44)
            throw new InvalidDataException("Access broker prepare response mismatch.");
        return result;
    }

    public async Task<AccessClientTrafficSample> ReadTrafficAsync(Guid correlationId, Guid leaseId,
        CancellationToken cancellation)
    {
        // Passing null for the path request means any reply that carries a path is rejected by
        // RequestTrafficAsync.
        var result = await RequestTrafficAsync(correlationId, leaseId, null, cancellation).ConfigureAwait(false);
        return result.Sample;
    }

    public async Task<AccessClientTrafficResult> ReadConnectionStatusAsync(
        Guid correlationId, Guid leaseId, CancellationToken cancellation)
    {
        // Asks for the path first; if the broker answers with E_ACCESS_BROKER_FAILED, the request
        // is repeated without the path. Other errors, and a failing retry, propagate and leave the
        // flag unset.
        if (!trafficPathUnsupported)
        {
            try
            {
                return await RequestTrafficAsync(correlationId, leaseId, true, cancellation).ConfigureAwait(false);
            }
            catch (AccessBrokerOperationException exception)
                when (string.Equals(exception.Code, "E_ACCESS_BROKER_FAILED",
                    StringComparison.Ordinal))
            {
                var compatible = await RequestTrafficAsync(correlationId, leaseId, null, cancellation)
                    .ConfigureAwait(false);
                // Set only after the retry succeeded, so a failed retry means the path request is
                // tried again next time.
                trafficPathUnsupported = true;
                return compatible;
            }
        }

        return await RequestTrafficAsync(correlationId, leaseId, null, cancellation).ConfigureAwait(false);
    }

    private async Task<AccessClientTrafficResult> RequestTrafficAsync(Guid correlationId, Guid leaseId,
        bool? reportPath, CancellationToken cancellation)
    {
        // Rejected before connecting, so an empty lease never reaches the broker.
        if (correlationId == Guid.Empty || leaseId == Guid.Empty)
            throw new ArgumentException("Access traffic sampling requires a live lease.");

        var request = new AccessClientTrafficRequest(correlationId, leaseId, reportPath);
        var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
        var data = await ExchangeAsync(installation, expectedPeer, "access.relay_traffic", payload, cancellation)
            .ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<AccessClientTrafficResult>(data, IpcSession.JsonOptions)
                     ?? throw new InvalidDataException("Access traffic sample missing.");
        // The reply must echo both ids, and a path, if present, must be exactly "direct" or
        // "relay".
        if (result.CorrelationId != correlationId || result.LeaseId != leaseId ||
            result.Path is not null && result.Path is not ("direct" or "relay"))
            throw new InvalidDataException("Access traffic sample binding mismatch.");
        var sample = result.Sample;
        // A path is accepted only when reportPath was true. A null sample skips the sample checks.
        // Byte counts must not be negative, and the handshake time must have a zero UTC offset and
        // be no more than 5 seconds ahead of local time: now+3s passes, now+6s fails.
        if (!(reportPath == true || result.Path is null) || sample is not null &&
            (sample.ReceivedBytes < 0 || sample.SentBytes < 0 ||
             sample.LatestHandshake.Offset != TimeSpan.Zero ||
             sample.LatestHandshake > DateTimeOffset.UtcNow.AddSeconds(5)))
            throw new InvalidDataException("Access traffic sample binding mismatch.");
        return result;
    }

    public async Task<AccessDeviceWireGuardBindingResponse> FinalizeAsync(Guid correlationId,
        AccessDeviceWireGuardBindRequest binding, CancellationToken cancellation = default)
    {
        // Checked before opening a pipe; an empty correlation id would leave the finalize reply
        // unmatched.
        if (binding.InstallationId != deviceInstallation || correlationId == Guid.Empty)
            throw new ArgumentException("Access broker finalize binding mismatch.");
        var request = new AccessClientWireGuardFinalizeRequest(correlationId, binding);
        var payload = JsonSerializer.SerializeToElement(request, IpcSession.JsonOptions);
        var data = await ExchangeAsync(installation, expectedPeer, "access.wireguard_finalize", payload, cancellation)
            .ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<AccessDeviceWireGuardBindingResponse>(data, IpcSession.JsonOptions)
                     ?? throw new InvalidDataException("Access broker finalize response missing.");
        // Status is compared ordinally against "bound"; any other value, including null, is
        // treated as a failed binding.
        if (result.DeviceId != binding.DeviceId || result.Status != "bound")
            throw new InvalidDataException("Access broker finalize response mismatch.");
        return result;
    }

    /// <summary>
    /// The pipe is disposed when this returns, so every call pays for a fresh connection and
    /// handshake.
    /// </summary>
    private static async Task<JsonElement> ExchangeAsync(Guid installationId, ExpectedPipePeer expectedBroker,
        string type, JsonElement payload, CancellationToken cancellation)
    {
        using var pipe = await LocalPipeClient
            .ConnectAsync(installationId, "access-broker", expectedBroker, cancellation, false)
            .ConfigureAwait(false);
        var session = await HandshakeAsync(pipe, cancellation).ConfigureAwait(false);
        return await SendAsync(pipe, session, type, payload, TimeSpan.FromSeconds(30), cancellation)
            .ConfigureAwait(false);
    }

    private static async Task<IpcSession> HandshakeAsync(NamedPipeClientStream pipe,
        CancellationToken cancellation)
    {
        // A new hello is made per connection; its SessionId becomes the session's id once the
        // acknowledgement checks out.
        var hello = IpcSession.Hello("access-client");
        await IpcFrame.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(hello, IpcSession.JsonOptions),
                TimeSpan.FromSeconds(2), 8192, cancellation)
            .ConfigureAwait(false);
        using var ackDocument = await AccessBrokerInteractiveFrames.ReadAsync(pipe, cancellation)
            .ConfigureAwait(false);
        var acknowledgement = JsonSerializer.Deserialize<IpcHelloAck>(ackDocument, IpcSession.JsonOptions)
                              ?? throw new InvalidDataException("Access broker acknowledgement missing.");
        // Runs before the session is created, so a mismatched acknowledgement stops the exchange
        // before any request is written.
        IpcSession.VerifyAck(hello, acknowledgement);
        return new IpcSession(hello.SessionId);
    }

    private static async Task<JsonElement> SendAsync(NamedPipeClientStream pipe, IpcSession session,
        string type, JsonElement payload, TimeSpan responseTimeout, CancellationToken cancellation)
    {
        // The session builds the request envelope and later checks the reply through Receive.
        var request = session.Request(type, payload);
        await IpcFrame.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(request, IpcSession.JsonOptions),
                TimeSpan.FromSeconds(2), 16384, cancellation)
            .ConfigureAwait(false);
        // Every caller passes 30 seconds as responseTimeout, so a slow broker operation is not cut
        // off by the 2-second value.
        using var document = await IpcFrame.ReadWithInitialWaitAsync(pipe, responseTimeout, TimeSpan.FromSeconds(2),
                16384, cancellation)
            .ConfigureAwait(false);
        var response = JsonSerializer.Deserialize<IpcMessage>(document, IpcSession.JsonOptions)
                       ?? throw new InvalidDataException("Access broker response missing.");
        // Receive runs before the error check, so error replies also pass through the session.
        session.Receive(response);
        AccessBrokerInteractiveError.ThrowIfError(response);
        // Cloned because the JsonDocument is disposed when this method returns, and an element
        // from a disposed document cannot be read.
        return response.Payload.Clone();
    }
}

/// <summary>
/// Wire form of the relay connect request, with snake_case names. ReportPath is left out when null
/// and PromptForCredentials when false, so those keys appear only when set.
/// </summary>
public sealed record AccessClientRelayConnectRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("correlation_id")]
    Guid CorrelationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("resource_id")]
    Guid ResourceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("request_id")]
    Guid RequestId,
    [property: System.Text.Json.Serialization.JsonPropertyName("grant_id")]
    Guid GrantId,
    [property: System.Text.Json.Serialization.JsonPropertyName("lease_id")]
    Guid LeaseId,
    [property: System.Text.Json.Serialization.JsonPropertyName("authorization_request")]
    AccessGrantStateRequest AuthorizationRequest,
    [property: System.Text.Json.Serialization.JsonPropertyName("connectivity_requests")]
    AccessGrantStateRequest[] ConnectivityRequests,
    [property: System.Text.Json.Serialization.JsonPropertyName("report_path")]
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    bool? ReportPath = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("prompt_for_credentials")]
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    bool PromptForCredentials = false);

/// <summary>
/// Wire form of the broker's relay startup result; Path is left out when null on writing.
/// </summary>
public sealed record AccessClientRelayConnectResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("correlation_id")]
    Guid CorrelationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("lease_id")]
    Guid LeaseId,
    [property: System.Text.Json.Serialization.JsonPropertyName("process_id")]
    int ProcessId,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")]
    string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("path")]
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? Path = null);
