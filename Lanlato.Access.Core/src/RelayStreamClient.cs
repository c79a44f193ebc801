using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace Lanlato.Access.Core;

/// <summary>
/// Opens relay sessions on the relay's control port. Every session starts the same way: TLS to the
/// relay host (the platform validates its certificate for that name), one framed JSON hello
/// {"v":1,"transport":"stream"|"udp","ticket":…} and one framed JSON answer
/// {"v":1,"role":…,"session_expires_at":…}. A stream session then carries framed datagrams on the
/// same connection.
/// </summary>
public static class RelayStreamClient
{
    public static async Task<RelayStreamSession> ConnectAsync(
        string relayHost,
        int relayPort,
        string ticket,
        string expectedRole,
        DateTimeOffset expectedSessionExpiresAt,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        var control = await OpenAsync(relayHost, relayPort, "stream", ticket, null, expectedRole, expectedSessionExpiresAt, now, cancellationToken).ConfigureAwait(false);
        return new RelayStreamSession(control.Stream, control.Owner, new RelayStreamBinding(expectedRole, expectedSessionExpiresAt));
    }

    internal sealed record RelayControl(SslStream Stream, TcpClient Owner, IPAddress RelayAddress, JsonElement Answer);

    /// <summary>
    /// The expected binding is checked before anything is sent, as RelayUdpDatagramSession checks
    /// it: role client or server, UTC times, an end after now and at most six minutes ahead. The
    /// relay's answer must name the same role and the same Unix second. On any failure the
    /// connection is closed.
    /// </summary>
    internal static async Task<RelayControl> OpenAsync(
        string relayHost, int relayPort, string transport, string ticket, Guid? sessionId, string expectedRole,
        DateTimeOffset expectedSessionExpiresAt, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(relayHost) || relayPort is < 1 or > 65535 || string.IsNullOrEmpty(ticket) ||
            expectedRole is not ("client" or "server") || now.Offset != TimeSpan.Zero || expectedSessionExpiresAt.Offset != TimeSpan.Zero ||
            expectedSessionExpiresAt <= now || expectedSessionExpiresAt > now.AddMinutes(6))
            throw new ArgumentException("Invalid relay session binding.");
        var owner = new TcpClient { NoDelay = true };
        SslStream? stream = null;
        try
        {
            await owner.ConnectAsync(relayHost, relayPort, cancellationToken).ConfigureAwait(false);
            stream = new SslStream(owner.GetStream(), leaveInnerStreamOpen: false);
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = relayHost }, cancellationToken).ConfigureAwait(false);
            var hello = new Dictionary<string, object> { ["v"] = 1, ["transport"] = transport, ["ticket"] = ticket };
            if (sessionId is not null) hello["session_id"] = sessionId.Value.ToString("D");
            await RelayStreamFraming.WriteDatagramAsync(stream, JsonSerializer.SerializeToUtf8Bytes(hello), cancellationToken).ConfigureAwait(false);
            var answer = ParseAnswer(await RelayStreamFraming.ReadDatagramAsync(stream, cancellationToken).ConfigureAwait(false));
            if (answer.GetProperty("role").GetString() != expectedRole ||
                answer.GetProperty("session_expires_at").GetDateTimeOffset().ToUnixTimeSeconds() != expectedSessionExpiresAt.ToUnixTimeSeconds())
                throw new InvalidDataException("Relay session binding rejected.");
            return new RelayControl(stream, owner, ((IPEndPoint)owner.Client.RemoteEndPoint!).Address, answer);
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or FormatException or JsonException)
        {
            stream?.Dispose(); owner.Dispose();
            throw new InvalidDataException("Invalid relay session answer.", error);
        }
        catch { stream?.Dispose(); owner.Dispose(); throw; }
    }

    /// <summary>
    /// A flat object with "v": 1, as the direct offers are.
    /// </summary>
    private static JsonElement ParseAnswer(byte[] body)
    {
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.GetProperty("v").GetInt32() != 1) throw new InvalidDataException("Invalid relay session answer.");
        return root.Clone();
    }
}
