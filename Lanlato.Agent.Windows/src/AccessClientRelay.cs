/*
 * Validates the IPC messages of a client relay session and wraps the running tunnel in a closable
 * handle. The protocol class parses the connect request and then checks each later renewal, result
 * and disconnect against it, so they all share its correlation, resource, grant and lease
 * identifiers. An accepted grant becomes a broker lease binding whose expiry is the earlier of two
 * deadlines. The handle reports traffic only while its runtime task runs, and closes once by
 * cancelling, awaiting the runtime and then running cleanup. Two proof sources provide
 * connectivity requests, either signed fresh on each call or taken in order from a fixed list.
 */
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

public sealed record AccessClientTrafficSample(long ReceivedBytes, long SentBytes, DateTimeOffset LatestHandshake);
/// <summary>
/// Path is left out of the serialized JSON when it is null.
/// </summary>
public sealed record AccessClientTrafficResult(Guid CorrelationId, Guid LeaseId, AccessClientTrafficSample Sample, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Path = null);

public static class AccessClientRelayConnectProtocol
{
    /// <summary>
    /// A renewal must repeat the active request's correlation, resource, grant, lease, device and
    /// installation identifiers. Its proposed epoch must be greater than the expected epoch: with
    /// an expected epoch of 1, a proposal of 1 fails and 2 passes.
    /// </summary>
    public static AccessClientRelayRenewRequest ParseRenewal(JsonElement payload, AccessClientRelayConnectRequest activeRequest)
    {
        var value = payload.Deserialize<AccessClientRelayRenewRequest>(IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Relay renewal missing.");
        var authorization = value.AuthorizationRequest;
        if (value.SchemaVersion != 1
            || value.CorrelationId != activeRequest.CorrelationId
            || value.ResourceId != activeRequest.ResourceId
            || value.GrantId != activeRequest.GrantId
            || value.LeaseId != activeRequest.LeaseId
            || value.ProposedEpoch < 2
            || authorization is null
            || authorization.LeaseId != activeRequest.LeaseId
            || authorization.RequestId == Guid.Empty
            || authorization.DeviceId != activeRequest.AuthorizationRequest.DeviceId
            || authorization.InstallationId != activeRequest.AuthorizationRequest.InstallationId
            || authorization.ExpectedEpoch < 1
            || value.ProposedEpoch <= authorization.ExpectedEpoch
            || authorization.RequestedAt.Offset != TimeSpan.Zero
            || authorization.ProofSignature is not { Length: >= 80 and <= 128 })
            throw new UnauthorizedAccessException("Relay renewal scope rejected.");
        // The decoded bytes are discarded, so only whether this call throws matters here.
        Base64Url.Decode(authorization.ProofNonce, 32);
        return value;
    }

    public static AccessClientRelayConnectRequest Parse(JsonElement payload, Guid installationId)
    {
        // The raw JSON text is limited to 16,384 characters before any deserialization happens.
        if (payload.ValueKind != JsonValueKind.Object || payload.GetRawText().Length > 16_384)
            throw new InvalidDataException("Access relay connect payload bounds rejected.");
        // JSON shape errors are rewrapped so that every malformed payload surfaces to callers as
        // InvalidDataException.
        AccessClientRelayConnectRequest value; try
        { value = payload.Deserialize<AccessClientRelayConnectRequest>(IpcSession.JsonOptions) ?? throw new InvalidDataException("Access relay connect payload missing."); }
        catch (JsonException error) { throw new InvalidDataException("Access relay connect payload shape rejected.", error); }
        // Exactly two connectivity requests are required, and none of the identifiers may be the
        // empty GUID.
        if (value.SchemaVersion != 1 || value.CorrelationId == Guid.Empty || value.ResourceId == Guid.Empty || value.RequestId == Guid.Empty || value.GrantId == Guid.Empty || value.LeaseId == Guid.Empty || value.ConnectivityRequests is not { Length: 2 })
            throw new InvalidDataException("Access relay connect identity rejected.");
        // The authorization request and the two connectivity requests make three proofs, and each
        // one is checked by the same rule.
        var requests = new[] { value.AuthorizationRequest }.Concat(value.ConnectivityRequests!).ToArray();
        var device = value.AuthorizationRequest.DeviceId; var nonces = new HashSet<string>(StringComparer.Ordinal);
        // All proofs must share one non-empty device, this installation and the lease, and carry a
        // UTC timestamp within two minutes of now in either direction. Each nonce must be 43
        // characters, which is the unpadded base64url length of 32 bytes, and the ordinal set
        // rejects any nonce that repeats within the batch.
        foreach (var proof in requests)
            if (proof.DeviceId == Guid.Empty || proof.DeviceId != device || proof.InstallationId != installationId || proof.LeaseId != value.LeaseId || proof.RequestedAt.Offset != TimeSpan.Zero || proof.RequestedAt < DateTimeOffset.UtcNow.AddMinutes(-2) || proof.RequestedAt > DateTimeOffset.UtcNow.AddMinutes(2) || proof.ProofNonce is not { Length: 43 } || !nonces.Add(proof.ProofNonce) || proof.ProofSignature is not { Length: >= 80 and <= 256 })
                throw new InvalidDataException("Access relay connectivity proof rejected.");
        return value;
    }

    public static AccessBrokerLeaseBinding BindAuthorizedGrant(AccessClientRelayConnectRequest request, AccessGrantResponse grant, VerifiedInteractivePipePeer peer, DateTimeOffset now)
    {
        // The grant must match the request's identifiers, be "active" and ready, and every
        // timestamp, including the caller's now, must have a zero UTC offset.
        if (grant.GrantId != request.GrantId || grant.LeaseId != request.LeaseId || grant.ResourceId != request.ResourceId || grant.Status != "active" || !grant.Ready || grant.GrantExpiresAt.Offset != TimeSpan.Zero || grant.EnforcementExpiresAt.Offset != TimeSpan.Zero || now.Offset != TimeSpan.Zero)
            throw new UnauthorizedAccessException("Access relay grant authority rejected.");
        // The earlier deadline wins. For example, a grant expiring at 10:30 with enforcement
        // ending at 10:20 gives 10:20, and a now of 10:20 or later is rejected.
        var expires = grant.GrantExpiresAt < grant.EnforcementExpiresAt ? grant.GrantExpiresAt : grant.EnforcementExpiresAt; if (expires <= now) throw new UnauthorizedAccessException("Access relay grant authority expired.");
        return new(request.ResourceId, request.RequestId, request.GrantId, request.LeaseId, peer.WindowsSessionId, peer.UserSid, AccessRdpEndpoint.Parse(grant.RdpHost, grant.RdpPort), expires);
    }

    /// <summary>
    /// Copies the request's identifiers under schema version 1 and drops the proofs.
    /// </summary>
    public static AccessBrokerConnectRequest ToAuthorityRequest(AccessClientRelayConnectRequest value) =>
        new(1, value.CorrelationId, value.ResourceId, value.RequestId, value.GrantId, value.LeaseId);

    public static AccessClientRelayConnectResult ParseResult(JsonElement payload, AccessClientRelayConnectRequest request)
    {
        var value = payload.Deserialize<AccessClientRelayConnectResult>(IpcSession.JsonOptions) ?? throw new InvalidDataException("Access relay connect result missing.");
        // When the request asked for a path report, the path must be "direct" or "relay".
        // Otherwise it must be absent.
        if (value.SchemaVersion != 1 || value.CorrelationId != request.CorrelationId || value.LeaseId != request.LeaseId || value.ProcessId < 1 ||
            value.Status != "started" || (request.ReportPath is true ? value.Path is not ("direct" or "relay") : value.Path is not null)) throw new InvalidDataException("Access relay connect result mismatch.");
        return value;
    }

    public static AccessClientRelayDisconnectRequest ParseDisconnect(JsonElement payload, AccessClientRelayConnectRequest active)
    {
        var value = payload.Deserialize<AccessClientRelayDisconnectRequest>(IpcSession.JsonOptions) ?? throw new InvalidDataException("Access relay disconnect payload missing.");
        // Every scope identifier must equal the active connect request's, so a disconnect cannot
        // end a different session.
        if (value.SchemaVersion != 1 || value.CorrelationId != active.CorrelationId || value.ResourceId != active.ResourceId || value.GrantId != active.GrantId || value.LeaseId != active.LeaseId) throw new UnauthorizedAccessException("Access relay disconnect binding mismatch.");
        return value;
    }
}

public sealed record AccessTunnelBinding(Guid LeaseId, string PeerPublicKey, string Ipv4Route, string Ipv6Route)
{
    /// <summary>
    /// Carries the relay's peer key and the device's overlay host routes; ReadTrafficAsync compares
    /// the key against observations.
    /// </summary>
    public static AccessTunnelBinding FromRelay(AccessConnectivityResponse value) => new(value.LeaseId, value.PeerWireguardPublicKey, value.DeviceOverlayIpv4HostRoute, value.DeviceOverlayIpv6HostRoute);
}
public sealed class AccessClientRelayHandle : IAsyncDisposable
{
    private readonly CancellationTokenSource cancellation; private readonly Func<Task> cleanup;
    private readonly Func<CancellationToken, Task<WireGuardEndpointObservation?>> observePeer; private readonly Func<bool>? isDirect;
    internal AccessClientRelayHandle(AccessTunnelBinding binding, string path, Task runtime, CancellationTokenSource cancellation, Func<Task> cleanup, Func<CancellationToken, Task<WireGuardEndpointObservation?>> observePeer, Func<bool>? isDirect = null)
    {
        Binding = binding; initialPath = path; this.isDirect = isDirect; Runtime = runtime;
        this.cancellation = cancellation; this.cleanup = cleanup; this.observePeer = observePeer;
        // ExecutionAndPublication lets DisposeAsync and CloseAndVerifyAsync share one close task
        // no matter how many times or threads call them.
        close = new(CloseCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }
    public AccessTunnelBinding Binding { get; }
    /// <summary>
    /// Once the isDirect probe returns true, the reported path switches to "direct". Without a
    /// probe, the path given at construction stands.
    /// </summary>
    public string Path => isDirect?.Invoke() == true ? "direct" : initialPath;
    public Task Runtime { get; }
    private readonly string initialPath;
    public async Task<AccessClientTrafficSample?> ReadTrafficAsync(CancellationToken token)
    {
        if (Runtime.IsCompleted) return null;
        // Returns null if the runtime finished during the observation, if the observed key is not
        // the bound peer, or if any counter is missing or negative.
        var handshake = await observePeer(token).ConfigureAwait(false); if (Runtime.IsCompleted || handshake?.PublicKey != Binding.PeerPublicKey || handshake.LatestHandshake is not { } seen || handshake.ReceivedBytes is not { } received || handshake.TransmittedBytes is not { } sent || received < 0 || sent < 0) return null;
        return new(received, sent, seen);
    }
    private readonly Lazy<Task<Exception?>> close;
    public async ValueTask DisposeAsync()
    {
        // Runtime failures returned by the close task are rethrown here with their original stack.
        var failure = await close.Value.ConfigureAwait(false); if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// Awaits the same close task but ignores a returned runtime failure, so only cleanup failures
    /// propagate.
    /// </summary>
    public async ValueTask CloseAndVerifyAsync() => await close.Value.ConfigureAwait(false);
    private async Task<Exception?> CloseCoreAsync()
    {
        // Cancellation comes first so the runtime can stop. An OperationCanceledException counts
        // as normal shutdown only because this source was cancelled.
        cancellation.Cancel(); Exception? runtimeFailure = null; try { await Runtime.ConfigureAwait(false); } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch (Exception error) { runtimeFailure = error; }
        // Cleanup still runs after a runtime failure, so resources are released either way.
        Exception? cleanupFailure = null; try { await cleanup().ConfigureAwait(false); } catch (Exception error) { cleanupFailure = error; }
        // When both steps fail they are thrown together. A cleanup failure alone is thrown, and a
        // runtime failure alone is returned. Because the Lazy caches the task, every later caller
        // sees the same outcome.
        cancellation.Dispose(); if (runtimeFailure is not null && cleanupFailure is not null) throw new AggregateException("Client relay runtime and cleanup failed.", runtimeFailure, cleanupFailure);
        if (cleanupFailure is not null) throw cleanupFailure;
        return runtimeFailure;
    }
}

public sealed class AccessIdentityConnectivityProofSource(IAccessIdentitySigner identity, Func<DateTimeOffset>? utcNow = null) : IAccessConnectivityProofSource
{
    private IAccessIdentitySigner identity = identity; private readonly Func<DateTimeOffset> clock = utcNow ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Each call signs a new "connectivity" proof for the grant and lease, timestamped by the
    /// injectable clock, which defaults to UTC now.
    /// </summary>
    public AccessGrantStateRequest Next(Guid grantId, Guid leaseId) => AccessOperationProof.PrepareGrantState(identity, "connectivity", grantId, leaseId, clock());
}

public sealed class AccessQueuedConnectivityProofSource(IReadOnlyList<AccessGrantStateRequest> requests) : IAccessConnectivityProofSource
{
    private int index;
    public AccessGrantStateRequest Next(Guid grantId, Guid leaseId)
    {
        // Once the queue is used up, no further proof can be produced.
        if (index >= requests.Count) throw new InvalidOperationException("Fresh connectivity proof is unavailable.");
        // The index advances before the lease check, so a mismatched entry is consumed even though
        // it is rejected.
        var request = requests[index++]; if (request.LeaseId != leaseId) throw new UnauthorizedAccessException("Connectivity proof lease mismatch.");
        return request;
    }
}
