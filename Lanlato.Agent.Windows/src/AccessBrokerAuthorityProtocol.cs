/*
 * Parse checks a JSON payload's kind and size, deserializes it with the shared
 * IpcSession.JsonOptions, validates the ids, session number and SID, and copies the result into an
 * AccessBrokerAuthorityQuery. JSON and SID parse errors are rethrown as InvalidDataException with
 * the original error as the inner exception.
 */
using System.Security.Principal;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The SubjectSid held here is the canonical string from SecurityIdentifier.Value, which the checks
/// in Parse have already required to equal the input.
/// </summary>
public sealed record AccessBrokerAuthorityQuery(
    Guid CorrelationId,
    AccessBrokerAuthorizationRequest Request,
    int WindowsSessionId,
    string SubjectSid
);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AccessBrokerAuthorityProtocol
{
    public static AccessBrokerAuthorityQuery Parse(JsonElement payload)
    {
        // The size limit counts characters of the raw JSON text, so a 4097-character object is
        // rejected before it is deserialized.
        if (payload.ValueKind != JsonValueKind.Object || payload.GetRawText().Length > 4096)
            throw new InvalidDataException("Access broker authority request bounds rejected.");
        AccessBrokerAuthorityWireRequest request;
        try
        {
            request = JsonSerializer.Deserialize<AccessBrokerAuthorityWireRequest>(payload, IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Access broker authority request missing.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Access broker authority request shape rejected.", error);
        }

        // Only schema version 1 is accepted, and every id must be a non-empty Guid.
        if (request.SchemaVersion != 1 || request.CorrelationId == Guid.Empty ||
            request.ResourceId == Guid.Empty || request.RequestId == Guid.Empty ||
            request.GrantId == Guid.Empty || request.LeaseId == Guid.Empty ||
            request.WindowsSessionId <= 0)
            throw new InvalidDataException("Access broker authority request rejected.");
        SecurityIdentifier sid;
        try
        {
            sid = new SecurityIdentifier(request.SubjectSid);
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException("Access broker authority SID rejected.", error);
        }
        // Rejects a SID whose canonical form differs from the text sent, the well-known
        // LocalSystem, LocalService and NetworkService SIDs, and per-service SIDs under S-1-5-80.
        if (!string.Equals(sid.Value, request.SubjectSid, StringComparison.Ordinal) ||
            request.SubjectSid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20" ||
            request.SubjectSid.StartsWith("S-1-5-80-", StringComparison.Ordinal))
            throw new InvalidDataException("Access broker authority requires an interactive SID.");

        return new AccessBrokerAuthorityQuery(
            request.CorrelationId,
            new AccessBrokerAuthorizationRequest(
                request.ResourceId,
                request.RequestId,
                request.GrantId,
                request.LeaseId
            ),
            request.WindowsSessionId,
            sid.Value
        );
    }
}
