/*
 * Validates JSON control payloads for the Windows access broker and turns them into typed values,
 * reporting every rejection as InvalidDataException. Each parser first goes through the shared
 * Deserialize helper, which checks the raw size and shape, and then requires schema version 1 and
 * non-empty identifiers. ParseRegistration also canonicalizes the subject SID and builds a lease
 * binding. ParsePlatformEffect controls which effects may carry a predecessor policy or keep a
 * WireGuard peer.
 */
using Lanlato.Agent.Core;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Parses only the local control messages that can authorize the Windows broker to arm or clear
/// a machine-global access effect.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AccessBrokerControlProtocol
{
    /// <summary>
    /// Upper bound for Deserialize: 16 * 1024 = 16384, compared with the character length of
    /// GetRawText.
    /// </summary>
    public const int MaximumRequestBytes = 16 * 1024;

    public static Lanlato.Access.Core.AccessBrokerLeaseBinding ParseRegistration(JsonElement payload)
    {
        var registration = Deserialize<AccessBrokerLeaseRegisterRequest>(payload);
        // ExpiresAt must carry a zero offset, so a time written with +02:00 is rejected even when
        // it names the same instant.
        if (registration.SchemaVersion != 1
            || registration.CorrelationId == Guid.Empty
            || registration.ResourceId == Guid.Empty
            || registration.RequestId == Guid.Empty
            || registration.GrantId == Guid.Empty
            || registration.LeaseId == Guid.Empty
            || registration.WindowsSessionId <= 0
            || registration.ExpiresAt.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Access broker lease registration rejected.");
        }
        SecurityIdentifier subjectSid;
        try
        {
            // The SecurityIdentifier constructor throws ArgumentException for text it cannot
            // parse, and that is rethrown as InvalidDataException.
            subjectSid = new SecurityIdentifier(registration.SubjectSid);
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException("Access broker lease SID rejected.", error);
        }
        // Comparing against SecurityIdentifier.Value rejects any string that parses but is not
        // already in canonical form. The well-known LocalSystem, LocalService and NetworkService
        // SIDs, and service SIDs under S-1-5-80, are refused.
        if (!string.Equals(subjectSid.Value, registration.SubjectSid, StringComparison.Ordinal)
            || registration.SubjectSid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20"
            || registration.SubjectSid.StartsWith("S-1-5-80-", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Access broker lease requires an interactive SID.");
        }
        // Host and port become an endpoint through AccessRdpEndpoint.Parse, and its failures are
        // not wrapped here.
        return new Lanlato.Access.Core.AccessBrokerLeaseBinding(
            registration.ResourceId,
            registration.RequestId,
            registration.GrantId,
            registration.LeaseId,
            registration.WindowsSessionId,
            subjectSid.Value,
            Lanlato.Access.Core.AccessRdpEndpoint.Parse(registration.RdpHost, registration.RdpPort),
            registration.ExpiresAt);
    }

    public static (Guid CorrelationId, Guid LeaseId) ParseRevocation(JsonElement payload)
    {
        var revoke = Deserialize<AccessBrokerLeaseRevokeRequest>(payload);
        if (revoke.SchemaVersion != 1
            || revoke.CorrelationId == Guid.Empty
            || revoke.LeaseId == Guid.Empty)
        {
            throw new InvalidDataException("Access broker lease revocation rejected.");
        }
        return (revoke.CorrelationId, revoke.LeaseId);
    }

    public static AccessBrokerPlatformEffectRequest ParsePlatformEffect(JsonElement payload)
    {
        var request = Deserialize<AccessBrokerPlatformEffectRequest>(payload);
        // Effect must be one of four names. 'apply' may not retain the WireGuard peer, while
        // 'remove' may.
        if (request.SchemaVersion != 1
            || request.CorrelationId == Guid.Empty
            || request.Effect is not ("apply" or "remove" or "renew" or "renew_cleanup")
            || request.Effect == "apply" && request.RetainWireGuardPeer)
        {
            throw new InvalidDataException("Access broker platform effect rejected.");
        }
        // The stored-policy check runs before the renewal checks, so an invalid Policy fails here
        // whatever the effect.
        Lanlato.Agent.Core.AccessEnforcementPolicy.ValidateStored(request.Policy);
        // A renewal must name its predecessor, may not retain the peer and must pass IsRenewal.
        // Every other effect must leave PreviousPolicy null.
        if (request.Effect is "renew" or "renew_cleanup")
        {
            if (request.PreviousPolicy is null
                || request.RetainWireGuardPeer
                || !Lanlato.Agent.Core.AccessLeaseRenewalTransition.IsRenewal(
                    request.PreviousPolicy,
                    request.Policy))
            {
                throw new InvalidDataException("Access broker renewal scope rejected.");
            }
        }
        else if (request.PreviousPolicy is not null)
        {
            throw new InvalidDataException("Unexpected Access predecessor.");
        }
        // Only 'apply' ties the request effect to the policy's own Action.
        if (request.Effect is "apply" && request.Policy.Action != "apply")
        {
            throw new InvalidDataException("Access broker policy effect mismatch.");
        }
        return request;
    }

    /// <summary>
    /// Shared by all three parsers. The payload must be a JSON object no longer than
    /// MaximumRequestBytes. A null result or a JsonException is turned into InvalidDataException.
    /// </summary>
    private static T Deserialize<T>(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || payload.GetRawText().Length > MaximumRequestBytes)
        {
            throw new InvalidDataException("Access broker control request bounds rejected.");
        }
        try
        {
            return JsonSerializer.Deserialize<T>(payload, IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Access broker control request missing.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Access broker control request shape rejected.", error);
        }
    }
}
