/*
 * Checks relay-session batches against the clock and against locally stored Access leases.
 * ValidateBatch checks the envelope and calls Validate on each session, which uses the canonical
 * GUID, lower-case digest, host and direct-candidate checks below. BindToActiveLeases pairs each
 * session with the active local lease whose validated policy it matches. ValidateBound rechecks
 * such a pair at a new observation time and also checks the policy's action and status. Every
 * failure throws InvalidDataException, so one bad session rejects the whole batch.
 */
using System.Net;
using System.Net.Sockets;

namespace Lanlato.Agent.Core;

public static class AccessRelaySessionProtocol
{
    public static BoundAccessRelaySession[] BindToActiveLeases(
        AgentV3AccessRelaySessions? batch, IReadOnlyCollection<AccessLocalLease> localLeases,
        DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(localLeases);
        var sessions = ValidateBatch(batch, observedAt);
        // ValidateStored runs on every lease, so an invalid stored policy aborts binding even when
        // its lease is not active.
        var active = new Dictionary<Guid, (AccessLocalLease Lease, ValidatedAccessPolicy Policy)>();
        foreach (var lease in localLeases)
        {
            ArgumentNullException.ThrowIfNull(lease);
            var policy = AccessEnforcementPolicy.ValidateStored(lease.Policy);
            // Only leases whose Phase is exactly "active" are indexed, and two of them with the
            // same lease id throw.
            if (lease.Phase == "active" && !active.TryAdd(policy.LeaseId, (lease, policy)))
                throw new InvalidDataException("Duplicate active Access lease rejected.");
        }
        // The result keeps session order, one entry per session; a missing lease or a failed
        // MatchesPolicy aborts the whole call.
        return sessions.Select(session =>
        {
            var leaseId = ParseCanonicalGuid(session.LeaseId);
            if (!active.TryGetValue(leaseId, out var localLease) ||
                !MatchesPolicy(session, localLease.Lease.Policy, localLease.Policy))
                throw new InvalidDataException("Access relay session has no exact active lease.");
            return new BoundAccessRelaySession(session, localLease.Lease.Policy);
        }).ToArray();
    }

    /// <summary>
    /// Also requires an "apply" policy in status "pending_enforcement" or "active". The lease,
    /// grant, key and expiry checks repeat parts of MatchesPolicy so each failure gets its own
    /// message, which leaves the final MatchesPolicy call to reject only on candidate addresses.
    /// </summary>
    public static ValidatedAccessPolicy ValidateBound(
        BoundAccessRelaySession value, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(value);
        Validate(value.Session, observedAt);
        var validated = AccessEnforcementPolicy.ValidateStored(value.Policy);
        if (value.Policy.Action != "apply" ||
            value.Policy.Status is not ("pending_enforcement" or "active"))
            throw new InvalidDataException("Access relay session requires an active apply policy.");
        if (value.Session.LeaseId != validated.LeaseId.ToString("D") ||
            value.Session.GrantId != validated.GrantId.ToString("D"))
            throw new InvalidDataException("Access relay session grant or lease binding rejected.");
        if (value.Session.DeviceWireguardPublicKeySha256 != value.Policy.DeviceWireguardPublicKeySha256)
            throw new InvalidDataException("Access relay session peer key binding rejected.");
        if (value.Session.SessionExpiresAt > validated.ExpiresAt)
            throw new InvalidDataException("Access relay session exceeds its policy lifetime.");
        if (!MatchesPolicy(value.Session, value.Policy, validated))
            throw new InvalidDataException("Access relay session direct candidate binding rejected.");
        return validated;
    }

    public static AgentV3AccessRelaySession[] ValidateBatch(AgentV3AccessRelaySessions? batch, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Both times must be UTC and ServerTime within two minutes of observedAt: for 12:00Z,
        // 12:02Z passes and 12:02:01Z fails. At most 256 sessions are allowed.
        if (observedAt.Offset != TimeSpan.Zero || batch.SchemaVersion != 1 ||
            batch.ServerTime.Offset != TimeSpan.Zero || batch.ServerTime < observedAt.AddMinutes(-2) ||
            batch.ServerTime > observedAt.AddMinutes(2) || batch.Sessions is null || batch.Sessions.Length > 256)
            throw new InvalidDataException("Access relay session envelope rejected.");
        // Session ids and lease ids must each be unique, so one lease cannot get two sessions in a
        // batch.
        var ids = new HashSet<Guid>();
        var leases = new HashSet<Guid>();
        foreach (var session in batch.Sessions)
        {
            Validate(session, observedAt);
            if (!ids.Add(ParseCanonicalGuid(session.SessionId)) ||
                !leases.Add(ParseCanonicalGuid(session.LeaseId)))
                throw new InvalidDataException("Duplicate Access relay session rejected.");
        }
        return batch.Sessions;
    }

    public static void Validate(AgentV3AccessRelaySession? value, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(value);
        ParseCanonicalGuid(value.SessionId);
        ParseCanonicalGuid(value.GrantId);
        ParseCanonicalGuid(value.LeaseId);
        ParseCanonicalGuid(value.RelayNodeId);
        // The ticket must expire within (observedAt, +3 min] and the session within (observedAt,
        // +6 min], with the ticket expiring no later than the session. Transports must be exactly
        // ["stream"] or ["udp", "stream"]. At most one direct candidate is allowed. Ticket must be
        // 32 to 8192 characters with no whitespace.
        if (observedAt.Offset != TimeSpan.Zero || value.TicketExpiresAt.Offset != TimeSpan.Zero ||
            value.SessionExpiresAt.Offset != TimeSpan.Zero || value.TicketExpiresAt <= observedAt ||
            value.TicketExpiresAt > observedAt.AddMinutes(3) || value.SessionExpiresAt <= observedAt ||
            value.SessionExpiresAt > observedAt.AddMinutes(6) ||
            value.TicketExpiresAt > value.SessionExpiresAt || value.RelayControlPort is < 1 or > 65535 ||
            value.PersistentKeepaliveSeconds != 25 || value.Transports is null || value.Transports
            is not ["stream"] and not ["udp", "stream"] || value.DirectCandidates is null ||
            value.DirectCandidates.Length > 1 || value.Ticket is null or { Length: < 32 or > 8192 } ||
            value.Ticket.Any(char.IsWhiteSpace) || !ValidHost(value.RelayHost))
            throw new InvalidDataException("Access relay session semantics rejected.");
        ValidateLowerHash(value.DeviceWireguardPublicKeySha256);
        foreach (var candidate in value.DirectCandidates)
        {
            if (candidate is null || candidate.Kind != "relay_observed" ||
                candidate.Endpoint is null or { Length: < 3 or > 272 } ||
                !TryParseDirectCandidate(candidate.Endpoint, out _))
                throw new InvalidDataException("Access relay candidate rejected.");
        }
        // An empty candidate list passes whether or not DirectUpgrade is set.
        if (!value.DirectUpgrade && value.DirectCandidates.Length != 0)
            throw new InvalidDataException("Disabled direct upgrade supplied a candidate.");
    }

    private static Guid ParseCanonicalGuid(string? value)
    {
        // The round trip rejects spellings that "D" parsing accepts but that differ from the
        // formatted text, such as upper-case hex.
        if (!Guid.TryParseExact(value, "D", out var id) || value != id.ToString("D"))
            throw new InvalidDataException("Access relay identity rejected.");
        return id;
    }

    private static void ValidateLowerHash(string? value)
    {
        // IsAsciiHexDigit accepts both cases, so the IsUpper test is what forces lower case.
        if (value is null || value.Length != 64 || value.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c)))
            throw new InvalidDataException("Access relay key digest rejected.");
    }

    private static bool MatchesPolicy(
        AgentV3AccessRelaySession session, AgentV3AccessPolicy policy, ValidatedAccessPolicy validated)
    {
        return session.LeaseId == validated.LeaseId.ToString("D") &&
            session.GrantId == validated.GrantId.ToString("D") &&
            session.DeviceWireguardPublicKeySha256 == policy.DeviceWireguardPublicKeySha256 &&
            session.SessionExpiresAt <= validated.ExpiresAt &&
            session.DirectCandidates.All(candidate =>
            {
                // Both callers run Validate first, so each candidate already parses here and
                // endpoint is not null.
                TryParseDirectCandidate(candidate.Endpoint, out var endpoint);
                return !endpoint.Address.Equals(validated.DeviceOverlayIpv4) &&
                    !endpoint.Address.Equals(validated.ServerOverlayIpv4) &&
                    !endpoint.Address.Equals(validated.DeviceOverlayIpv6) &&
                    !endpoint.Address.Equals(validated.ServerOverlayIpv6);
            });
    }

    public static IPEndPoint ParseDirectCandidate(string? value)
    {
        if (!TryParseDirectCandidate(value, out var endpoint))
            throw new InvalidDataException("Access relay direct candidate rejected.");
        return endpoint;
    }

    private static bool TryParseDirectCandidate(string? value, out IPEndPoint endpoint)
    {
        endpoint = null!;
        // Rejects the unspecified addresses, loopback, and IPv6 multicast, link-local, site-local
        // and Teredo addresses.
        if (!IPEndPoint.TryParse(value, out var parsed) || parsed.Port is < 1 or > 65535 ||
            parsed.Address.Equals(IPAddress.Any) || parsed.Address.Equals(IPAddress.IPv6Any) ||
            IPAddress.IsLoopback(parsed.Address) || parsed.Address.IsIPv6Multicast ||
            parsed.Address.IsIPv6LinkLocal || parsed.Address.IsIPv6SiteLocal ||
            parsed.Address.IsIPv6Teredo)
            return false;
        if (parsed.Address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = parsed.Address.GetAddressBytes();
            if (bytes[0] is 0 or 127 or >= 224 || (bytes[0] == 169 && bytes[1] == 254) ||
                parsed.Address.Equals(IPAddress.Broadcast))
                return false;
        }
        if (!string.Equals(parsed.ToString(), value, StringComparison.OrdinalIgnoreCase)) return false;
        endpoint = parsed;
        return true;
    }

    private static bool ValidHost(string? value)
    {
        // The host must be 1 to 253 characters, have no surrounding whitespace, not be "localhost"
        // in any case, and be a host type that Uri.CheckHostName recognises.
        if (value is not { Length: >= 1 and <= 253 } || value != value.Trim() ||
            value.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            Uri.CheckHostName(value) == UriHostNameType.Unknown)
            return false;
        // Names pass. IP literals pass unless loopback or unspecified, so private addresses are
        // accepted.
        return !IPAddress.TryParse(value, out var literal) ||
            (!IPAddress.IsLoopback(literal) && !literal.Equals(IPAddress.Any) &&
             !literal.Equals(IPAddress.IPv6Any));
    }
}
