/*
 * Checks access policies sent to the agent and returns ValidatedAccessPolicy values holding the
 * parsed ids, times and addresses. Any malformed, stale or inconsistent input throws
 * InvalidDataException. ValidateBatch checks the batch envelope against the last accepted sequence
 * and the observation clock, then runs Validate on each policy and rejects a repeated lease id.
 * Validate checks, in order, the canonical ids and timestamps, the numeric and state rules, the
 * hash formats, the WireGuard key against its digest and the overlay routes, and last recomputes
 * the policy digest with ComputeDigest. ValidateStored re-runs Validate with the policy's own
 * start time as the clock.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Lanlato.Agent.Core;

public static class AccessEnforcementPolicy
{
    /// <summary>
    /// Requires exactly six fractional digits and a literal Z, so a timestamp without fractions or
    /// with an offset suffix fails to parse.
    /// </summary>
    private const string WireTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";

    public static ValidatedAccessPolicy[] ValidateBatch(AgentV3AccessPolicies batch, DateTimeOffset observedAt, long lastSequence)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (observedAt.Offset != TimeSpan.Zero) throw new ArgumentException("UTC observation time required.", nameof(observedAt));
        // The sequence must be strictly greater than lastSequence, so replaying the same batch
        // fails. Server time must lie within two minutes either side of observedAt, and a batch
        // holds at most 256 policies.
        if (batch.SchemaVersion != 1 || batch.Sequence <= lastSequence || batch.Sequence < 1 || batch.ServerTime.Offset != TimeSpan.Zero ||
            batch.ServerTime < observedAt.AddMinutes(-2) || batch.ServerTime > observedAt.AddMinutes(2) || batch.Policies is null || batch.Policies.Length > 256)
            throw new InvalidDataException("Access policy batch envelope rejected.");
        // Results keep the batch order, and the lease ids are collected here to detect repeats.
        var result = new ValidatedAccessPolicy[batch.Policies.Length]; var ids = new HashSet<Guid>();
        for (var i = 0; i < batch.Policies.Length; i++)
        {
            result[i] = Validate(batch.Policies[i], observedAt);
            // A repeated lease id fails the whole batch, not just the second entry.
            if (!ids.Add(result[i].LeaseId)) throw new InvalidDataException("Duplicate Access lease rejected.");
        }
        return result;
    }
    public static ValidatedAccessPolicy Validate(AgentV3AccessPolicy value, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (observedAt.Offset != TimeSpan.Zero) throw new ArgumentException("UTC observation time required.", nameof(observedAt));
        var grantId = ParseCanonicalGuid(value.GrantId, "grant");
        var leaseId = ParseCanonicalGuid(value.LeaseId, "lease");
        var resourceId = ParseCanonicalGuid(value.ResourceId, "resource");
        var starts = ParseWireUtc(value.StartsAt); var expires = ParseWireUtc(value.ExpiresAt);
        // A lease window lasts at most five minutes and starts no more than 30 seconds after
        // observedAt. For example, a start 20 seconds ahead passes and one 40 seconds ahead fails.
        // An apply must be unexpired and not revoked or expired, and a remove must be revoked or
        // expired.
        if (value.LeaseEpoch < 1 || value.PolicyVersion < 1 || value.RevocationVersion < 0 || value.BindingEpoch < 1 ||
            value.DeviceWireguardPeerEpoch < 1 || value.Action is not ("apply" or "remove") ||
            value.Status is not ("pending_enforcement" or "active" or "revoked" or "expired") || value.Protocol != "rdp" ||
            value.TcpPort is < 1 or > 65535 || expires <= starts || expires - starts > TimeSpan.FromMinutes(5) ||
            starts > observedAt.AddSeconds(30) || (value.Action == "apply" && expires <= observedAt) ||
            (value.Action == "apply" && value.Status is "revoked" or "expired") || (value.Action == "remove" && value.Status is not ("revoked" or "expired")))
            throw new InvalidDataException("Access policy semantics rejected.");
        ValidateLowerHash(value.PolicyDigest, "policy digest");
        ValidateLowerHash(value.DeviceWireguardPublicKeySha256, "WireGuard key digest");
        byte[] devicePublicKey;
        try { devicePublicKey = Convert.FromBase64String(value.DeviceWireguardPublicKey); }
        catch (FormatException exception) { throw new InvalidDataException("WireGuard public key encoding rejected.", exception); }
        // A 32-byte key encodes to exactly 44 Base64 characters with one padding character, so
        // both lengths are checked.
        if (value.DeviceWireguardPublicKey.Length != 44 || devicePublicKey.Length != 32) throw new InvalidDataException("WireGuard public key rejected.");
        // Lowercase hex matches the form ValidateLowerHash already enforced on the supplied
        // digest, so equal keys give byte-identical strings.
        var actualKeyDigest = Convert.ToHexString(SHA256.HashData(devicePublicKey)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actualKeyDigest), Encoding.ASCII.GetBytes(value.DeviceWireguardPublicKeySha256)))
            throw new InvalidDataException("WireGuard public key digest mismatch.");
        var deviceIpv4 = ParseHostRoute(value.DeviceOverlayIpv4HostRoute, 32, "device IPv4");
        var serverIpv4 = ParseHostRoute(value.ServerOverlayIpv4HostRoute, 32, "server IPv4");
        var deviceIpv6 = ParseOptionalHostRoute(value.DeviceOverlayIpv6HostRoute, 128, "device IPv6");
        var serverIpv6 = ParseOptionalHostRoute(value.ServerOverlayIpv6HostRoute, 128, "server IPv6");
        // Both IPv4 routes are required and must differ. The IPv6 routes must be both present or
        // both absent, must not be IPv4, and must differ.
        if (deviceIpv4.AddressFamily != AddressFamily.InterNetwork || serverIpv4.AddressFamily != AddressFamily.InterNetwork ||
            deviceIpv4.Equals(serverIpv4) || (deviceIpv6 is null) != (serverIpv6 is null) ||
            deviceIpv6?.AddressFamily == AddressFamily.InterNetwork || serverIpv6?.AddressFamily == AddressFamily.InterNetwork ||
            (deviceIpv6 is not null && deviceIpv6.Equals(serverIpv6)))
            throw new InvalidDataException("Access overlay route binding rejected.");
        // The digest is checked only after every field has passed, so ComputeDigest always hashes
        // well-formed values.
        var actualDigest = ComputeDigest(value);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actualDigest), Encoding.ASCII.GetBytes(value.PolicyDigest)))
            throw new InvalidDataException("Access policy digest mismatch.");
        return new(value, grantId, leaseId, resourceId, starts, expires, deviceIpv4, deviceIpv6, serverIpv4, serverIpv6);
    }

    public static ValidatedAccessPolicy ValidateStored(AgentV3AccessPolicy value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Using the start time as the clock keeps a stored apply lease valid after it has expired
        // in real time, because expires is always later than starts.
        return Validate(value, ParseWireUtc(value.StartsAt));
    }

    /// <summary>
    /// Keys are written in alphabetical order with relaxed escaping and no indentation. Changing
    /// any key, order, type or the escaping changes every digest.
    /// </summary>
    public static string ComputeDigest(AgentV3AccessPolicy value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The inner using disposes the writer, which flushes it before stream.ToArray reads the
        // bytes. Without it the hash could cover a truncated document.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("action", value.Action);
            writer.WriteNumber("binding_epoch", value.BindingEpoch);
            writer.WriteString("device_overlay_ipv4_host_route", value.DeviceOverlayIpv4HostRoute);
            WriteNullable(writer, "device_overlay_ipv6_host_route", value.DeviceOverlayIpv6HostRoute);
            writer.WriteNumber("device_wireguard_peer_epoch", value.DeviceWireguardPeerEpoch);
            writer.WriteString("device_wireguard_public_key", value.DeviceWireguardPublicKey);
            writer.WriteString("device_wireguard_public_key_sha256", value.DeviceWireguardPublicKeySha256);
            writer.WriteString("expires_at", value.ExpiresAt);
            writer.WriteString("grant_id", value.GrantId);
            writer.WriteNumber("lease_epoch", value.LeaseEpoch);
            writer.WriteString("lease_id", value.LeaseId);
            writer.WriteNumber("policy_version", value.PolicyVersion);
            writer.WriteString("protocol", value.Protocol);
            writer.WriteString("resource_id", value.ResourceId);
            writer.WriteNumber("revocation_version", value.RevocationVersion);
            writer.WriteString("server_overlay_ipv4_host_route", value.ServerOverlayIpv4HostRoute);
            WriteNullable(writer, "server_overlay_ipv6_host_route", value.ServerOverlayIpv6HostRoute);
            writer.WriteString("starts_at", value.StartsAt);
            writer.WriteNumber("tcp_port", value.TcpPort);
            writer.WriteBoolean("udp_enabled", value.UdpEnabled);
            writer.WriteEndObject();
        }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// A missing IPv6 route is written as a JSON null, not omitted, so the key always takes part in
    /// the digest.
    /// </summary>
    private static void WriteNullable(Utf8JsonWriter writer, string name, string? value)
    { if (value is null) writer.WriteNull(name); else writer.WriteString(name, value); }
    /// <summary>
    /// The round-trip comparison accepts only the lowercase hyphenated 36-character form. Uppercase
    /// or braced ids fail.
    /// </summary>
    private static Guid ParseCanonicalGuid(string value, string name) => Guid.TryParseExact(value, "D", out var id) && value == id.ToString("D") ? id : throw new InvalidDataException("Access " + name + " id rejected.");
    private static DateTimeOffset ParseWireUtc(string value)
    {
        if (!DateTimeOffset.TryParseExact(value, WireTimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) || parsed.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Access policy timestamp is not canonical UTC.");
        return parsed;
    }
    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex.
    /// </summary>
    private static void ValidateLowerHash(string value, string name) { if (value.Length != 64 || value.Any(static character => !Uri.IsHexDigit(character) || char.IsUpper(character))) throw new InvalidDataException("Access " + name + " rejected."); }
    private static IPAddress ParseHostRoute(string value, int prefix, string name)
    {
        var suffix = "/" + prefix.ToString(CultureInfo.InvariantCulture);
        // The address text must equal IPAddress.ToString, ignoring case. For example, fd00::1/128
        // passes, but fd00:0:0:0:0:0:0:1/128 fails because the address formats as fd00::1.
        if (!value.EndsWith(suffix, StringComparison.Ordinal) || !IPAddress.TryParse(value[..^suffix.Length], out var address) || !string.Equals(value[..^suffix.Length], address.ToString(), StringComparison.OrdinalIgnoreCase) || !IsUnicastHost(address)) throw new InvalidDataException("Access " + name + " host route rejected.");
        return address;
    }
    /// <summary>
    /// Rejects loopback, unspecified and IPv6 multicast addresses, plus IPv4 addresses whose first
    /// octet is 224 or more.
    /// </summary>
    private static bool IsUnicastHost(IPAddress address) => !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6Multicast && (address.AddressFamily != AddressFamily.InterNetwork || address.GetAddressBytes()[0] < 224);
    /// <summary>
    /// Null means no IPv6 route, and Validate requires both sides to agree on that.
    /// </summary>
    private static IPAddress? ParseOptionalHostRoute(string? value, int prefix, string name) => value is null ? null : ParseHostRoute(value, prefix, name);
}
