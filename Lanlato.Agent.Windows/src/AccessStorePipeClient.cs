/*
 * Carries Access operations between the transport or core role and the local Access Store over a
 * pipe, one request per connection. Each operation builds a snake_case payload with organization,
 * server, a fresh request id and the operation name, and sends it through ExchangeAsync, which
 * connects, performs the hello handshake, writes one request frame and reads one reply.
 * ValidateEnvelope then requires exactly the expected keys and matching scope, request id and
 * operation. Operation checks follow, such as echoed sequences, times or digests and result counts
 * within the requested bound. A failed check throws InvalidDataException instead of returning
 * partial data.
 */
using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AccessStorePipeClient
{
    /// <summary>
    /// Stages a policy batch as transport. The Store's staged flag is returned as given, so false
    /// is a normal result; only a wrong echoed sequence is an error.
    /// </summary>
    public static async Task<AccessStoreStageResult> StageFromTransportAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        AgentV3AccessPolicies batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation)
    {
        // A new id per call lets ValidateEnvelope reject a reply that belongs to any other
        // request.
        Guid requestId = Guid.NewGuid();
        // The anonymous member names become the wire keys; the options decide how the nested batch
        // and times are written.
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.policy_stage",
            batch,
            received_utc = receivedUtc
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "transport", "access.policy_stage", payload, cancellation).ConfigureAwait(false);
        // With the two extras the reply must have exactly six keys, no more and no fewer.
        ValidateEnvelope(response, scope, requestId, "access.policy_stage", "sequence", "staged");
        long sequence = response.GetProperty("sequence").GetInt64();
        // For example, a batch with Sequence 42 and a reply echoing 41 throws, even if staged is
        // true.
        if (sequence != batch.Sequence) throw new InvalidDataException("Access Store stage sequence mismatch.");
        return new AccessStoreStageResult(sequence, response.GetProperty("staged").GetBoolean());
    }

    /// <summary>
    /// Reads the same snapshot as ReadForCoreAsync; only the hello role differs.
    /// </summary>
    public static Task<AccessStoreSnapshot> ReadForTransportAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        CancellationToken cancellation) =>
        ReadAsync(installationId, expectedStore, scope, "transport", cancellation);

    /// <summary>
    /// Stages relay sessions as transport; the reply must echo the batch's ServerTime instead of a
    /// sequence.
    /// </summary>
    public static async Task<AccessStoreRelayStageResult> StageRelayFromTransportAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        AgentV3AccessRelaySessions batch,
        DateTimeOffset receivedUtc,
        CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.relay_stage",
            batch,
            received_utc = receivedUtc
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "transport", "access.relay_stage", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.relay_stage", "server_time", "staged");
        DateTimeOffset serverTime = response.GetProperty("server_time").GetDateTimeOffset();
        // DateTimeOffset equality compares instants only, so the offset test adds a UTC-form rule:
        // 10:00+02:00 equals 08:00Z but is still rejected.
        if (serverTime != batch.ServerTime || serverTime.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Access relay Store stage time mismatch.");
        return new AccessStoreRelayStageResult(serverTime, response.GetProperty("staged").GetBoolean());
    }

    /// <summary>
    /// Claims up to maximum relay sessions as core, bound to the supplied time.
    /// </summary>
    public static async Task<BoundAccessRelaySession[]> ClaimRelayFromCoreAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope,
        DateTimeOffset nowUtc, int maximum, CancellationToken cancellation)
    {
        // Both rules are checked before any connection: nowUtc must carry a zero offset and
        // maximum must lie in 1..16, so 0 or 17 fails here.
        if (nowUtc.Offset != TimeSpan.Zero || maximum is < 1 or > 16) throw new ArgumentException("Access relay claim bounds rejected.");
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.relay_claim",
            now_utc = nowUtc,
            maximum
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(
            installationId, expectedStore, "core", "access.relay_claim", payload,
            cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.relay_claim", "sessions");
        // A JSON null for sessions deserializes to null and is turned into an error; an empty
        // array is accepted.
        BoundAccessRelaySession[] sessions = JsonSerializer.Deserialize<BoundAccessRelaySession[]>(
            response.GetProperty("sessions"), IpcSession.JsonOptions) ??
            throw new InvalidDataException("Access relay Store claim list missing.");
        // The Store may return fewer sessions than asked, never more; three sessions for maximum 2
        // throws.
        if (sessions.Length > maximum) throw new InvalidDataException("Access relay Store claim result exceeds request bound.");
        // Each session is checked against the same nowUtc that was sent, so the Store and this
        // side judge it at one instant.
        foreach (BoundAccessRelaySession session in sessions)
            AccessRelaySessionProtocol.ValidateBound(session, nowUtc);
        return sessions;
    }

    /// <summary>
    /// Reads the snapshot as core; shares ReadAsync with the transport read.
    /// </summary>
    public static Task<AccessStoreSnapshot> ReadForCoreAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        CancellationToken cancellation) =>
        ReadAsync(installationId, expectedStore, scope, "core", cancellation);

    /// <summary>
    /// Asks the Store to prepare a local lease for an enforcement intent; beyond the envelope, only
    /// a null lease is rejected.
    /// </summary>
    public static async Task<AccessLocalLease> PrepareFromCoreAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        AccessEnforcementIntent intent,
        DateTimeOffset nowUtc,
        CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.effect_prepare",
            intent,
            now_utc = nowUtc
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "core", "access.effect_prepare", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.effect_prepare", "lease");
        return JsonSerializer.Deserialize<AccessLocalLease>(response.GetProperty("lease"), IpcSession.JsonOptions) ??
               throw new InvalidDataException("Access Store prepared lease missing.");
    }

    /// <summary>
    /// Reports the outcome of an effect for a lease, identified by lease id and policy digest; the
    /// effect string is passed through unchecked.
    /// </summary>
    public static async Task<AccessStoreEffectResult> CompleteEffectFromCoreAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        Guid leaseId,
        string policyDigest,
        string effect,
        DateTimeOffset nowUtc,
        CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.effect_complete",
            lease_id = leaseId,
            policy_digest = policyDigest,
            effect,
            now_utc = nowUtc
        });
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "core", "access.effect_complete", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.effect_complete", "completion");
        return JsonSerializer.Deserialize<AccessStoreEffectResult>(response.GetProperty("completion"), IpcSession.JsonOptions) ??
               throw new InvalidDataException("Access Store completion missing.");
    }

    /// <summary>
    /// Tells the Store that the batch with this sequence is finished; nothing is returned on
    /// success.
    /// </summary>
    public static async Task CompleteBatchFromCoreAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        long sequence,
        CancellationToken cancellation)
    {
        // Sequences start at 1, so 0 or a negative value is rejected before connecting.
        if (sequence < 1) throw new ArgumentOutOfRangeException(nameof(sequence));
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.batch_complete",
            sequence
        });
        JsonElement response = await ExchangeAsync(installationId, expectedStore, "core", "access.batch_complete", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.batch_complete", "sequence", "completed");
        // A reply with completed false is treated as an error, unlike the staging calls, which
        // return their flag.
        if (response.GetProperty("sequence").GetInt64() != sequence || !response.GetProperty("completed").GetBoolean())
            throw new InvalidDataException("Access Store batch completion mismatch.");
    }

    /// <summary>
    /// Queues an acknowledgement for one policy of a batch and returns whether the Store enqueued
    /// it.
    /// </summary>
    public static async Task<bool> EnqueueAcknowledgementFromCoreAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        ServerScope scope,
        long batchSequence,
        AgentV3AccessPolicy policy,
        string status,
        string? errorCode,
        DateTimeOffset nowUtc,
        CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.ack_enqueue",
            batch_sequence = batchSequence,
            policy,
            status,
            error_code = errorCode,
            now_utc = nowUtc
        }, IpcSession.JsonOptions);
        JsonElement response = await ExchangeAsync(
            installationId, expectedStore, "core", "access.ack_enqueue", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.ack_enqueue", "policy_digest", "enqueued");
        // The echoed digest ties the reply to this policy; a differing or null digest throws.
        if (response.GetProperty("policy_digest").GetString() != policy.PolicyDigest)
            throw new InvalidDataException("Access Store acknowledgement digest mismatch.");
        return response.GetProperty("enqueued").GetBoolean();
    }

    /// <summary>
    /// Reads pending acknowledgements as transport, up to maximum entries.
    /// </summary>
    public static async Task<AccessStoreAcknowledgement[]> ReadAcknowledgementsForTransportAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope,
        int maximum, CancellationToken cancellation)
    {
        // The range is 1..64, so 0 or 65 throws before connecting.
        if (maximum is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(maximum));
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.ack_read",
            maximum
        });
        JsonElement response = await ExchangeAsync(
            installationId, expectedStore, "transport", "access.ack_read", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.ack_read", "acknowledgements");
        AccessStoreAcknowledgement[] result = JsonSerializer.Deserialize<AccessStoreAcknowledgement[]>(
            response.GetProperty("acknowledgements"), IpcSession.JsonOptions) ??
            throw new InvalidDataException("Access Store acknowledgement list missing.");
        // For example, maximum 10 and eleven entries returned throws instead of truncating.
        if (result.Length > maximum) throw new InvalidDataException("Access Store acknowledgement result exceeds request bound.");
        return result;
    }

    /// <summary>
    /// Marks one acknowledgement done by id and digest; the completed flag is returned as given.
    /// </summary>
    public static async Task<bool> CompleteAcknowledgementFromTransportAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope,
        Guid acknowledgementId, string policyDigest, CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.ack_complete",
            ack_id = acknowledgementId,
            policy_digest = policyDigest
        });
        JsonElement response = await ExchangeAsync(
            installationId, expectedStore, "transport", "access.ack_complete", payload, cancellation).ConfigureAwait(false);
        ValidateEnvelope(response, scope, requestId, "access.ack_complete", "completed");
        return response.GetProperty("completed").GetBoolean();
    }

    /// <summary>
    /// The role string goes into the hello, so the Store sees whether transport or core is asking.
    /// </summary>
    private static async Task<AccessStoreSnapshot> ReadAsync(
        Guid installationId, ExpectedPipePeer expectedStore, ServerScope scope, string role, CancellationToken cancellation)
    {
        Guid requestId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = scope.OrganizationId,
            server_id = scope.ServerId,
            request_id = requestId,
            operation = "access.state"
        });
        JsonElement response = await ExchangeAsync(installationId, expectedStore, role, "access.state", payload, cancellation).ConfigureAwait(false);
        // The reply must hold exactly these three state keys plus the envelope keys.
        ValidateEnvelope(response, scope, requestId, "access.state", "pending_batch", "local_leases", "last_server_sequence");
        JsonElement batch = response.GetProperty("pending_batch");
        // An explicit JSON null means no pending batch; any other value that still deserializes to
        // null is an error.
        AgentV3AccessPolicies? pending = batch.ValueKind == JsonValueKind.Null
            ? null
            : JsonSerializer.Deserialize<AgentV3AccessPolicies>(batch, IpcSession.JsonOptions) ??
              throw new InvalidDataException("Access Store pending batch missing.");
        AccessLocalLease[] leases = JsonSerializer.Deserialize<AccessLocalLease[]>(response.GetProperty("local_leases"), IpcSession.JsonOptions) ??
                                    throw new InvalidDataException("Access Store lease state missing.");
        // More than 256 leases is treated as malformed state.
        if (leases.Length > 256) throw new InvalidDataException("Access Store lease state exceeds bounds.");
        long sequence = response.GetProperty("last_server_sequence").GetInt64();
        // The last sequence must be non-negative and, with a pending batch, equal its sequence:
        // pending 7 with last 6 fails, while no batch and 0 passes.
        if (sequence < 0 || (pending is not null && pending.Sequence != sequence))
            throw new InvalidDataException("Access Store server sequence rejected.");
        return new AccessStoreSnapshot(pending, leases, sequence);
    }

    // The verified connection to the Store; the tests put an unverified Store end here.
    internal static Func<Guid, ExpectedPipePeer, CancellationToken, Task<Stream>> ConnectStore =
        async (installationId, expectedStore, cancellation) => await LocalPipeClient.ConnectAsync(
            installationId, "store", expectedStore, cancellation, false).ConfigureAwait(false);

    /// <summary>
    /// Opens a connection for this one exchange and disposes it on return. Hello and ack must
    /// finish before the request, and each frame write and read is limited to two seconds and
    /// IpcFrame.MaximumBytes.
    /// </summary>
    public static async Task<JsonElement> ExchangeAsync(
        Guid installationId,
        ExpectedPipePeer expectedStore,
        string role,
        string type,
        JsonElement payload,
        CancellationToken cancellation)
    {
        using Stream pipe = await ConnectStore(installationId, expectedStore, cancellation).ConfigureAwait(false);
        // The hello names the caller's role and carries the session id reused below.
        IpcHello hello = IpcSession.Hello(role);
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(hello), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        using JsonDocument ackFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        // The ack is checked against the hello before any request is sent, so a mismatched peer
        // never sees the payload.
        IpcHelloAck ack = JsonSerializer.Deserialize<IpcHelloAck>(ackFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                          throw new InvalidDataException("Missing Store IPC acknowledgement.");
        IpcSession.VerifyAck(hello, ack);
        // The session is keyed to the hello's id; Request builds the outgoing message and Receive
        // checks the reply against that session.
        IpcSession session = new(hello.SessionId);
        IpcMessage request = session.Request(type, payload);
        await IpcFrame.WriteAsync(
            pipe, JsonSerializer.SerializeToUtf8Bytes(request), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        using JsonDocument responseFrame = await IpcFrame.ReadAsync(
            pipe, TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        IpcMessage message = JsonSerializer.Deserialize<IpcMessage>(responseFrame.RootElement.GetRawText(), IpcSession.JsonOptions) ??
                             throw new InvalidDataException("Missing Store IPC response.");
        session.Receive(message);
        // A Store-side refusal raises InvalidOperationException, separate from the
        // InvalidDataException used for malformed replies.
        if (message.Type == "error") throw new InvalidOperationException("Store rejected Access IPC operation.");
        // The frame's JsonDocument is disposed when this method returns, so the payload is cloned
        // to stay readable for the caller.
        return message.Payload.Clone();
    }

    /// <summary>
    /// Checks a reply against the request: object kind, a size limit, the exact key set and
    /// matching organization, server, request id and operation.
    /// </summary>
    public static void ValidateEnvelope(
        JsonElement value,
        ServerScope scope,
        Guid requestId,
        string operation,
        params string[] extras)
    {
        // The limit counts characters of the raw JSON text, up to 65,536, not bytes.
        if (value.ValueKind != JsonValueKind.Object || value.GetRawText().Length > 65_536)
            throw new InvalidDataException("Access Store response bounds rejected.");
        // The four envelope keys plus the extras form the required set, compared with ordinal,
        // case-sensitive names.
        HashSet<string> expected = new(new[] { "organization_id", "server_id", "request_id", "operation" }.Concat(extras), StringComparer.Ordinal);
        // SetEquals fails on both missing and extra keys; a value of the wrong JSON kind makes its
        // Get call throw rather than fail the comparison.
        if (!value.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal).SetEquals(expected) ||
            value.GetProperty("organization_id").GetGuid() != scope.OrganizationId ||
            value.GetProperty("server_id").GetGuid() != scope.ServerId ||
            value.GetProperty("request_id").GetGuid() != requestId ||
            value.GetProperty("operation").GetString() != operation)
            throw new InvalidDataException("Access Store response scope or shape mismatch.");
    }
}
