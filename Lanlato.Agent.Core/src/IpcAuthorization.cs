/*
 * Turns an IPC message from an authenticated peer role into an AuthorizedIpcCommand, or throws.
 * Authorize checks the dispatch context first, then the message header and the role-to-type table
 * in Allowed, then the JSON payload. The payload checks cover its size, its exact key set (four
 * required keys plus a per-type extra list), the GUID and operation fields, organization and
 * server against the context scope, operation against type via OperationMatches, and size bounds
 * on nested signed command and trust bundle objects. UnauthorizedAccessException marks context,
 * role or scope failures, and InvalidDataException marks malformed payloads.
 */
namespace Lanlato.Agent.Core;

using System.Linq;

/// <summary>
/// Authorize rejects this context unless the installation, organization and server ids are
/// non-empty, both epochs are at least 1, and the role is one of the six names in KnownRole.
/// </summary>
public sealed record IpcDispatchContext(
    string AuthenticatedRole,
    ServerScope Scope,
    Guid InstallationId,
    long PolicyEpoch,
    long ProtocolEpoch);

/// <summary>
/// By the time this is built, Scope equals the payload's organization and server ids, and Payload
/// is a Clone, so it stays usable after the message's JsonDocument is disposed.
/// </summary>
public sealed record AuthorizedIpcCommand(
    string Type,
    string Operation,
    Guid RequestId,
    ServerScope Scope,
    System.Text.Json.JsonElement Payload);

public static class IpcDispatcher
{
    /// <summary>
    /// Every payload must carry these keys whatever its type, and they are always accepted
    /// alongside the type's extra keys.
    /// </summary>
    private static readonly string[] Required = [
        "organization_id",
        "server_id",
        "request_id",
        "operation"
    ];
    public static AuthorizedIpcCommand Authorize(
        IpcDispatchContext context,
        IpcMessage message)
    {
        // A null context or message is reported as an authorization failure rather than as an
        // ArgumentNullException.
        if (context is null
            || message is null
            || context.InstallationId == Guid.Empty
            || context.Scope.OrganizationId == Guid.Empty
            || context.Scope.ServerId == Guid.Empty
            || context.PolicyEpoch < 1
            || context.ProtocolEpoch < 1
            || !KnownRole(context.AuthenticatedRole))
        {
            throw new UnauthorizedAccessException("Invalid IPC authorization context.");
        }
        // A request must carry session and message ids and must not be a reply. Allowed then
        // limits the type to the peer's role, so a collector may send collector.ingest but not
        // store.transaction.
        if (message.SessionId == Guid.Empty
            || message.MessageId == Guid.Empty
            || message.ReplyTo is not null
            || !Allowed(context.AuthenticatedRole, message.Type))
        {
            throw new UnauthorizedAccessException("IPC command is not permitted for this role.");
        }
        // GetRawText().Length counts UTF-16 characters of the raw JSON, so the 65536 limit applies
        // to characters rather than bytes.
        if (message.Payload.ValueKind != System.Text.Json.JsonValueKind.Object
            || message.Payload.GetRawText().Length > 65536)
        {
            throw new InvalidDataException("IPC command payload bounds rejected.");
        }
        // Keys are compared ordinally, so "Server_id" does not satisfy "server_id", and a repeated
        // key adds only one name to the set.
        var fields = message.Payload.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        // Any type not listed here gets no extras, so its payload may hold only the four required
        // keys.
        string[] allowedExtras = message.Type switch
        {
            "collector.ingest" => ["batch", "clock_trusted", "received_utc"],
            "recovery.submit" => ["signed_command"],
            "windows_update.submit" or "agent_update.submit"
                => ["signed_command", "trust_bundle"],
            "access.policy_stage" => ["batch", "received_utc"],
            "access.effect_prepare"
                => ["intent", "now_utc"],
            "access.effect_complete"
                => ["lease_id", "policy_digest", "effect", "now_utc"],
            "access.batch_complete" => ["sequence"],
            "access.ack_enqueue"
                => ["batch_sequence", "policy", "status", "error_code", "now_utc"],
            "access.ack_read" => ["maximum"],
            "access.ack_complete" => ["ack_id", "policy_digest"],
            "access.relay_stage" => ["batch", "received_utc"],
            "access.relay_claim" => ["now_utc", "maximum"],
            _ => []
        };
        // This fails when a required key is missing, or when a key outside both lists is also not
        // 1 to 64 printable ASCII characters.
        if (!Required.All(fields.Contains)
            || fields.Any(p => !IsAsciiKey(p)
                && !Required.Contains(p, StringComparer.Ordinal)
                && !allowedExtras.Contains(p, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("IPC command envelope is incomplete.");
        }
        // Any remaining key outside the required and extra lists fails here, so a printable
        // unknown key such as "debug" passes the previous check but is rejected at this one.
        if (fields.Any(p =>
            !Required.Contains(p, StringComparer.Ordinal)
            && !allowedExtras.Contains(p, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("IPC command envelope contains an unknown field.");
        }
        // ParseGuid yields Guid.Empty for a non-string or non-"D" value. Because the context ids
        // are known to be non-empty, a malformed organization or server id surfaces below as a
        // scope mismatch.
        var organization = ParseGuid(message.Payload, "organization_id");
        var server = ParseGuid(message.Payload, "server_id");
        var request = ParseGuid(message.Payload, "request_id");
        var operation = message.Payload.GetProperty("operation").GetString();
        // The operation must be 1 to 64 characters drawn only from a-z, '_' and '.'; "state.read"
        // passes, while "State.Read" or "state-read" fails.
        if (request == Guid.Empty || operation is null
            || operation.Length is < 1 or > 64
            || operation.Any(c =>
                c is < 'a' or > 'z' && c is not '_' and not '.'))
        {
            throw new InvalidDataException("IPC operation identity rejected.");
        }
        if (organization != context.Scope.OrganizationId
            || server != context.Scope.ServerId)
        {
            throw new UnauthorizedAccessException("IPC scope mismatch.");
        }
        // Each type fixes its operation, except windows_update.submit, which permits one of five
        // windows.* operations.
        if (!OperationMatches(message.Type, operation))
        {
            throw new InvalidDataException("IPC operation does not match message type.");
        }
        // Only the kind and size of the nested signed_command are checked here. An object needs at
        // least "{}", which is 2 characters. GetProperty throws KeyNotFoundException if the key
        // was omitted, because it is only an allowed extra and not a required key.
        if (message.Type is "recovery.submit"
            or "windows_update.submit" or "agent_update.submit")
        {
            var command = message.Payload.GetProperty("signed_command");
            if (command.ValueKind != System.Text.Json.JsonValueKind.Object
                || command.GetRawText().Length is < 2 or > 49152)
            {
                throw new InvalidDataException("Signed command envelope bounds rejected.");
            }
            if (message.Type is "windows_update.submit"
                or "agent_update.submit")
            {
                // Both update types also need a trust_bundle object of at most 24576 characters,
                // and it too throws KeyNotFoundException when absent.
                var bundle = message.Payload.GetProperty("trust_bundle");
                if (bundle.ValueKind != System.Text.Json.JsonValueKind.Object
                    || bundle.GetRawText().Length > 24576)
                {
                    throw new InvalidDataException("Windows Update trust bundle bounds rejected.");
                }
            }
        }
        return new AuthorizedIpcCommand(
            message.Type,
            operation,
            request,
            context.Scope,
            message.Payload.Clone());
    }
    /// <summary>
    /// Maps each role to the message types it may send. Unknown roles and unlisted types give
    /// false, and some types, such as access.state, are open to more than one role.
    /// </summary>
    private static bool Allowed(string role, string type) => role switch
    {
        "collector" => type is "collector.ingest" or "collector.checkpoint",
        "core" => type is "collector.read" or "store.transaction"
            or "state.request" or "access.state"
            or "access.effect_prepare" or "access.batch_complete"
            or "access.effect_complete" or "access.ack_enqueue"
            or "access.relay_claim",
        "store" => type is "store.transaction" or "health.request",
        "transport" => type is "health.request" or "state.request"
            or "recovery.submit" or "access.ack_read"
            or "windows_update.submit" or "agent_update.submit"
            or "access.policy_stage" or "access.ack_complete"
            or "access.state" or "access.relay_stage",
        "supervisor" => type is "health.request" or "state.request",
        "mfa" => type is "health.request" or "state.request",
        _ => false
    };
    /// <summary>
    /// The "D" format is 32 hex digits in hyphenated groups, 36 characters in all, so braced or
    /// unhyphenated forms yield Guid.Empty. The key is known to be present after the Required
    /// check.
    /// </summary>
    private static Guid ParseGuid(System.Text.Json.JsonElement payload, string name)
    {
        var value = payload.GetProperty(name);
        return value.ValueKind == System.Text.Json.JsonValueKind.String
            && Guid.TryParseExact(value.GetString(), "D", out var parsed)
            ? parsed : Guid.Empty;
    }
    /// <summary>
    /// Accepts 1 to 64 characters from '!' to '~', which is printable ASCII without the space.
    /// </summary>
    private static bool IsAsciiKey(string key) =>
        key.Length is > 0 and <= 64 && key.All(c => c is >= '!' and <= '~');
    private static bool KnownRole(string role) => role is
        "supervisor" or "core" or "store" or "collector"
        or "transport" or "mfa";
    /// <summary>
    /// Most types require an operation equal to the type name. The exceptions are state.request and
    /// health.request, which map to state.read and health.read, and recovery.submit, which maps to
    /// collector.gap_recover.
    /// </summary>
    private static bool OperationMatches(string type, string operation) => type switch
    {
        "collector.batch" => operation == "collector.batch",
        "collector.ingest" => operation == "collector.ingest",
        "collector.checkpoint" => operation == "collector.checkpoint",
        "collector.read" => operation == "collector.read",
        "store.transaction" => operation == "store.transaction",
        "state.request" => operation == "state.read",
        "health.request" => operation == "health.read",
        "recovery.submit" => operation == "collector.gap_recover",
        "windows_update.submit" => operation is
            "windows.update.check" or "windows.update.install"
            or "windows.reboot" or "windows.reboot.review"
            or "windows.defender.quick_scan",
        "agent_update.submit" => operation == "agent.update.install",
        "access.policy_stage" => operation == "access.policy_stage",
        "access.relay_stage" => operation == "access.relay_stage",
        "access.relay_claim" => operation == "access.relay_claim",
        "access.state" => operation == "access.state",
        "access.effect_prepare" => operation == "access.effect_prepare",
        "access.effect_complete" => operation == "access.effect_complete",
        "access.batch_complete" => operation == "access.batch_complete",
        "access.ack_enqueue" => operation == "access.ack_enqueue",
        "access.ack_read" => operation == "access.ack_read",
        "access.ack_complete" => operation == "access.ack_complete",
        _ => false
    };
}
