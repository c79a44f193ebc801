/*
 * Parses and validates the relay's JSON direct-offer message for one session and role, producing a
 * peer endpoint, a probe HMAC key and a probe timeout. ParseControl accepts three shapes: "direct"
 * false with only "v" (no direct path), a five-property pending status, and a seven-property
 * offer. Parse rejects the pending status. Any other shape, a duplicate property, a mismatched
 * session id or role, or a timing violation throws InvalidDataException.
 */
using System.Net;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Access.Core;

public sealed class RelayUdpDirectOffer
{
    private readonly byte[] probeKey;

    internal RelayUdpDirectOffer(IPEndPoint peer, byte[] probeKey, TimeSpan timeout)
    {
        Peer = peer;
        this.probeKey = probeKey;
        Timeout = timeout;
    }

    public IPEndPoint Peer { get; }
    internal ReadOnlyMemory<byte> ProbeKey => probeKey;
    public TimeSpan Timeout { get; }

    internal static RelayUdpDirectOffer Parse(ReadOnlyMemory<byte> body, Guid sessionId, string role, DateTimeOffset expiresAt, DateTimeOffset now)
    {
        var control = ParseControl(body, sessionId, role, expiresAt, now);
        if (control.Pending) throw new InvalidDataException("Unexpected pending direct offer.");
        return control.Offer!;
    }

    internal static (bool Pending, RelayUdpDirectOffer? Offer) ParseControl(ReadOnlyMemory<byte> body, Guid sessionId, string role, DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // MaxDepth 2 limits nesting to two levels, so deeper JSON fails to parse.
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid direct offer.");
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Duplicate names are rejected instead of letting one value override another.
        foreach (var property in root.EnumerateObject()) if (!properties.TryAdd(property.Name, property.Value)) throw new InvalidDataException("Duplicate direct offer property.");
        if (!properties.TryGetValue("v", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var offerVersion) || offerVersion != 1 || !properties.TryGetValue("direct", out var direct)) throw new InvalidDataException("Invalid direct offer version.");
        if (direct.ValueKind == JsonValueKind.False)
        {
            // Exactly {"v":1,"direct":false} means that no direct path is offered.
            if (properties.Count == 2) return (false, null);
            // Pending requires exactly v, direct, pending true, and a matching session_id and
            // role, and the session must not have expired.
            if (properties.Count == 5 && properties.TryGetValue("pending", out var pending) && pending.ValueKind == JsonValueKind.True && StringEquals(properties, "session_id", sessionId.ToString("D")) && StringEquals(properties, "role", role) && expiresAt > now) return (true, null);
            throw new InvalidDataException("Direct rendezvous status binding rejected.");
        }
        // An offer needs exactly seven properties: v, direct, session_id, role, peer, probe_key
        // and probe_timeout_ms.
        if (direct.ValueKind != JsonValueKind.True || properties.Count != 7 || !StringEquals(properties, "session_id", sessionId.ToString("D")) || !StringEquals(properties, "role", role))
            throw new InvalidDataException("Direct rendezvous session binding rejected.");
        if (!properties.TryGetValue("peer", out var peer) || peer.ValueKind != JsonValueKind.String || !properties.TryGetValue("probe_key", out var key) || key.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Invalid direct offer properties.");
        var keyText = key.GetString();
        // The key must be 64 hex characters, which is 32 bytes. The timeout must be 100–3000 ms
        // and must end before expiry, so an expiry 2 s away rejects 3000 ms.
        if (keyText is null || keyText.Length != 64 || !properties.TryGetValue("probe_timeout_ms", out var timeout) || timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var timeoutMs) || timeoutMs is < 100 or > 3000 || expiresAt <= now.AddMilliseconds(timeoutMs))
            throw new InvalidDataException("Direct offer binding rejected.");
        var candidate = AccessRelaySessionProtocol.ParseDirectCandidate(peer.GetString());
        // Non-hex key text is rethrown as InvalidDataException.
        try { return (false, new RelayUdpDirectOffer(candidate, Convert.FromHexString(keyText), TimeSpan.FromMilliseconds(timeoutMs))); }
        catch (FormatException ex) { throw new InvalidDataException("Invalid direct probe key.", ex); }
    }

    /// <summary>
    /// Matches only string values, with an ordinal comparison.
    /// </summary>
    private static bool StringEquals(Dictionary<string, JsonElement> properties, string name, string expected) =>
        properties.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
}
