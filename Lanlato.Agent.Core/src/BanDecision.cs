/*
 * Decides whether repeated failed logons from one source address justify a temporary ban. Evaluate
 * checks its inputs and drops ineligible or whitelisted sources. It then counts distinct failure
 * events from that address in the last ten minutes and returns a proposal only at six or more.
 */
using System.Linq;

namespace Lanlato.Agent.Core;

public sealed record FailedLogon(ServerScope Scope, string EventKey, string SourceIp, DateTimeOffset OccurredAt);

public sealed record BanProposal(
    ServerScope Scope,
    string SourceIp,
    int Attempts,
    DateTimeOffset FirstAttempt,
    DateTimeOffset LastAttempt,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

public static class BanDecision
{
    public static BanProposal? Evaluate(
        ServerScope scope,
        string sourceIp,
        IReadOnlyCollection<FailedLogon> events,
        IReadOnlyCollection<string> whitelist,
        DateTimeOffset now) {
        if (scope.OrganizationId == Guid.Empty ||
            scope.ServerId == Guid.Empty) {
            throw new ArgumentException("A bound organization and server are required.");
        }
        // Each input is capped at 10,000 items; 10,001 events throw instead of being trimmed.
        if (events.Count > 10_000 || whitelist.Count > 10_000) {
            throw new ArgumentException("Input budget exceeded.");
        }
        var ip = IpPolicy.Parse(sourceIp);
        if (!IpPolicy.IsEligibleSource(ip)) {
            return null;
        }
        if (IpPolicy.IsAllowed(ip, whitelist)) {
            return null;
        }
        var eviction = now.AddMinutes(-10);
        // The window is (now - 10 min, now], so an event exactly ten minutes old, or one stamped
        // in the future, is dropped. Events sharing an EventKey count once and keep the earliest,
        // so seven events with two sharing a key give Attempts = 6.
        var normalized = events
            .Where(e => e.Scope == scope
                && e.OccurredAt > eviction
                && e.OccurredAt <= now
                && !string.IsNullOrWhiteSpace(e.EventKey)
                && IpPolicy.Parse(e.SourceIp).Equals(ip))
            .GroupBy(e => e.EventKey, StringComparer.Ordinal)
            .Select(group => group.MinBy(e => e.OccurredAt)!)
            .OrderBy(e => e.OccurredAt)
            .ToArray();
        if (normalized.Length < 6) {
            return null;
        }
        // The ban runs for 72 hours from evaluation time, not from the last attempt.
        return new BanProposal(
            scope, ip.ToString(), normalized.Length,
            normalized[0].OccurredAt, normalized[^1].OccurredAt,
            now, now.AddHours(72));
    }
}
