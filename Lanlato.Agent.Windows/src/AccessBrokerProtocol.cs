/*
 * Checks that an access broker connect request is sound and that the pipe caller holds the lease
 * it names. ParseConnect runs first on the raw payload and checks its size, shape, schema version
 * and non-empty ids. Authorize then compares the parsed ids with a trusted lease binding, checks
 * expiry in UTC and confirms that the caller's Windows session and user SID own the lease. Size
 * and shape failures raise InvalidDataException; expiry and ownership failures raise
 * UnauthorizedAccessException.
 */
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The wire form uses snake_case names; ParseConnect rejects any of the five ids that is
/// Guid.Empty.
/// </summary>
public sealed record AccessBrokerConnectRequest([property: JsonPropertyName("schema_version")] int SchemaVersion,[property: JsonPropertyName("correlation_id")] Guid CorrelationId,[property: JsonPropertyName("resource_id")] Guid ResourceId,[property: JsonPropertyName("request_id")] Guid RequestId,[property: JsonPropertyName("grant_id")] Guid GrantId,[property: JsonPropertyName("lease_id")] Guid LeaseId);
/// <summary>
/// Produced only by Authorize, after the lease and the caller have both been matched.
/// </summary>
public sealed record AccessBrokerAuthorizedRequest(Guid CorrelationId,AccessBrokerLeaseBinding Binding,VerifiedInteractivePipePeer Peer);
public sealed record AccessBrokerRelayEndpointRequest(int SchemaVersion,Guid CorrelationId,string Operation,AgentV3AccessPolicy Policy,string Endpoint,int KeepaliveSeconds);

[SupportedOSPlatform("windows")]
public static class AccessBrokerProtocol
{
    /// <summary>
    /// Compared with the character length of the payload's raw JSON text.
    /// </summary>
    public const int MaximumRequestBytes = 4096;
    public static AccessBrokerConnectRequest ParseConnect(JsonElement payload)
    {
        // The size check runs before deserializing, so an oversized object is never bound to the
        // record.
        if (payload.ValueKind != JsonValueKind.Object || payload.GetRawText().Length>MaximumRequestBytes) throw new InvalidDataException("Access broker request bounds rejected.");
        AccessBrokerConnectRequest request;
        // A JsonException is wrapped, so callers see InvalidDataException for bad shape as well as
        // bad identity.
        try { request = JsonSerializer.Deserialize<AccessBrokerConnectRequest>(payload, IpcSession.JsonOptions) ?? throw new InvalidDataException("Access broker request missing."); }
        catch (JsonException exception) { throw new InvalidDataException("Access broker request shape rejected.",exception); }
        if (request.SchemaVersion != 1 || request.CorrelationId == Guid.Empty || request.ResourceId == Guid.Empty || request.RequestId == Guid.Empty || request.GrantId == Guid.Empty || request.LeaseId == Guid.Empty) throw new InvalidDataException("Access broker request identity rejected.");
        return request;
    }
    public static AccessBrokerAuthorizedRequest Authorize(AccessBrokerConnectRequest request,AccessBrokerLeaseBinding trustedBinding,VerifiedInteractivePipePeer peer,DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);ArgumentNullException.ThrowIfNull(trustedBinding);ArgumentNullException.ThrowIfNull(peer);
        // Both times must carry a zero offset. A lease expiring at 12:00:00Z is already rejected
        // when now is 12:00:00Z, because equal counts as expired.
        if (now.Offset != TimeSpan.Zero || trustedBinding.ExpiresAt.Offset != TimeSpan.Zero || trustedBinding.ExpiresAt <= now) throw new UnauthorizedAccessException("Access broker lease is expired.");
        // All four ids must match the trusted binding; the correlation id is not part of the
        // binding.
        if (request.ResourceId != trustedBinding.ResourceId || request.RequestId != trustedBinding.RequestId || request.GrantId != trustedBinding.GrantId || request.LeaseId != trustedBinding.LeaseId) throw new UnauthorizedAccessException("Access broker lease identity mismatch.");
        // A malformed SID in the trusted binding is a data fault, not an authorization failure, so
        // it raises InvalidDataException.
        SecurityIdentifier subject; try { subject = new SecurityIdentifier(trustedBinding.SubjectSid); } catch (ArgumentException exception) { throw new InvalidDataException("Trusted Access broker SID is invalid.",exception); }
        // The peer SID is compared ordinally with the parsed SID's canonical string, so any other
        // spelling of the same SID fails.
        if (peer.WindowsSessionId != trustedBinding.WindowsSessionId || !string.Equals(peer.UserSid,subject.Value,StringComparison.Ordinal)) throw new UnauthorizedAccessException("Access broker caller does not own the lease.");
        // The correlation id comes from the request, so replies can be matched to the caller's
        // request.
        return new AccessBrokerAuthorizedRequest(request.CorrelationId,trustedBinding,peer);
    }
}
