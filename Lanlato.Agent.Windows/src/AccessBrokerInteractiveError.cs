/*
 * Maps broker failures onto five fixed error codes and carries them across the IPC channel in both
 * directions. Classify walks an exception's inner chain to pick a code. TryReplyAsync wraps that
 * code in a schema-1 error frame and writes it to the stream. ThrowIfError, on the receiving side,
 * accepts only those five codes and rethrows them as AccessBrokerOperationException.
 */
using Lanlato.Agent.Core;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Carries only the validated code, which is also the message. Deriving from IOException lets
/// existing I/O handlers catch it.
/// </summary>
public sealed class AccessBrokerOperationException(string code)
    : IOException(code)
{
    public string Code { get; } = code;
}

public sealed record AccessBrokerErrorPayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("error_code")] string ErrorCode);

public static class AccessBrokerInteractiveError
{
    public static string Classify(Exception error)
    {
        // Unwrap tooling wrappers without discarding the first actionable cause.
        var chain = new List<Exception>();
        // The walk stops after eight links, so a very deep chain is only partly inspected.
        for (Exception? current = error; current is not null && chain.Count < 8; current = current.InnerException)
        {
            chain.Add(current);
        }
        // Checks run in fixed priority rather than chain order. A TimeoutException wrapping an
        // AuthenticationException still yields E_ACCESS_TLS_FAILED, and anything unmatched falls
        // back to E_ACCESS_BROKER_FAILED.
        if (chain.Any(item => item is AuthenticationException)) return "E_ACCESS_TLS_FAILED";
        if (chain.Any(item => item is TimeoutException or OperationCanceledException))
        {
            return "E_ACCESS_TIMEOUT";
        }
        if (chain.Any(item => item is UnauthorizedAccessException)) return "E_ACCESS_DENIED";
        if (chain.Any(item => item is HttpRequestException)) return "E_ACCESS_SERVICE_UNAVAILABLE";
        return "E_ACCESS_BROKER_FAILED";
    }

    public static void ThrowIfError(IpcMessage response)
    {
        // Any response type other than "error" returns without reading the payload.
        if (!string.Equals(response.Type, "error", StringComparison.Ordinal))
        {
            return;
        }
        var error = JsonSerializer.Deserialize<AccessBrokerErrorPayload>(
            response.Payload,
            IpcSession.JsonOptions) ?? throw new InvalidDataException("Access broker error missing.");
        // An unknown code or schema version is treated as malformed data, so only the codes
        // Classify can produce reach callers.
        if (error.SchemaVersion != 1
            || error.ErrorCode is not (
                "E_ACCESS_TLS_FAILED"
                or "E_ACCESS_TIMEOUT"
                or "E_ACCESS_DENIED"
                or "E_ACCESS_SERVICE_UNAVAILABLE"
                or "E_ACCESS_BROKER_FAILED"))
        {
            throw new InvalidDataException("Access broker error rejected.");
        }
        // A sanitized code still crosses the IPC boundary as a failed operation, never success.
        throw new AccessBrokerOperationException(error.ErrorCode);
    }

    public static async Task<bool> TryReplyAsync(
        Stream stream,
        IpcSession session,
        IpcMessage request,
        Exception error,
        CancellationToken cancellation)
    {
        // Returns false instead of throwing when no reply can be sent, which suits use on an error
        // path.
        if (session is null || request is null || session.Closed || cancellation.IsCancellationRequested)
        {
            return false;
        }
        try
        {
            // The frame is deliberately small and routed only by the validated request identity.
            var payload = JsonSerializer.SerializeToElement(
                new AccessBrokerErrorPayload(1, Classify(error)),
                IpcSession.JsonOptions);
            // The original request is passed to Reply so the error frame answers it. The write is
            // limited to two seconds.
            var response = session.Reply(request, "error", payload);
            await IpcFrame.WriteAsync(
                    stream,
                    JsonSerializer.SerializeToUtf8Bytes(response, IpcSession.JsonOptions),
                    TimeSpan.FromSeconds(2),
                    cancellation: cancellation)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception replyError)
            when (replyError is IOException or InvalidDataException or InvalidOperationException
                or TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }
}
