/*
 * Tallies DNS hostnames that match a fixed set of AI provider domains into one record per provider
 * and metadata source, for a single organization and server scope. Observe and Snapshot both take
 * the lock, check the caller's scope and that the clock is UTC and nondecreasing, then drop stale
 * records before acting. A record expires by its first sighting, so even a key seen without pause
 * is reset once per retention span. Nothing is stored unless the window was built with explicit
 * enabling.
 */
namespace Lanlato.Agent.Core;

/// <summary>
/// Deterministic DNS classifier and fixed metadata aggregation over one minute to 24 hours.
/// It never accepts URI, path, body, response, Origin, or Referer data.
/// </summary>
public sealed class AiDiscoveryWindow
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by provider and source, so each pair holds at most one record, and every record
    /// carries the same scope.
    /// </summary>
    private readonly Dictionary<(AiProvider Provider, AiMetadataSource Source), AiDiscoveryObservation> observations = [];
    private readonly ServerScope scope;
    private readonly bool enabled;
    private readonly TimeSpan retention;
    /// <summary>
    /// Last accepted clock value, shared by Observe and Snapshot, so a later call with an earlier
    /// time throws.
    /// </summary>
    private DateTimeOffset? lastClock;

    public AiDiscoveryWindow(ServerScope scope, bool explicitlyEnabled = false, TimeSpan? retention = null)
    {
        if (scope.OrganizationId == Guid.Empty || scope.ServerId == Guid.Empty) throw new ArgumentException("An exact AI observation scope is required.");
        this.scope = scope; enabled = explicitlyEnabled; this.retention = retention ?? TimeSpan.FromHours(24);
        // The check runs on the resolved value, so the 24-hour default always passes and only a
        // caller-supplied span can be out of range.
        if (this.retention < TimeSpan.FromMinutes(1) || this.retention > TimeSpan.FromHours(24)) throw new ArgumentOutOfRangeException(nameof(retention));
    }

    public bool Observe(ServerScope authenticatedScope, AiMetadataSource source, AiVisibility visibility,
        string? hostname, DateTimeOffset now)
    {
        lock (gate)
        {
            // Validation comes before the enabled check, so even a disabled window rejects wrong
            // scopes and backward clocks and advances the stored clock.
            ValidateContext(authenticatedScope, now);
            if (!Enum.IsDefined(source) || !Enum.IsDefined(visibility)) throw new ArgumentException("Unsupported AI metadata type.");
            Expire(now);
            // Collection is disabled by default unless explicitly enabled.
            if (!enabled || visibility != AiVisibility.Available) return false;
            var provider = Match(hostname);
            if (provider is null) return false;
            var key = (provider.Value, source);
            // Repeat sightings keep FirstSeenUtc, so expiry still counts from the first one; the
            // count stops at long.MaxValue instead of wrapping.
            if (observations.TryGetValue(key, out var existing))
                observations[key] = existing with
                {
                    LastSeenUtc = now,
                    Count = existing.Count == long.MaxValue ? long.MaxValue : existing.Count + 1
                };
            else
                observations[key] = new AiDiscoveryObservation(scope, provider.Value, source, now, now, 1);
            return true;
        }
    }

    public AiDiscoveryObservation[] Snapshot(ServerScope authenticatedScope, DateTimeOffset now)
    {
        lock (gate)
        {
            ValidateContext(authenticatedScope, now);
            Expire(now);
            // Sorted by enum value of provider, then source, so equal contents give the same
            // order; the returned array is a new copy.
            return [.. observations.Values.OrderBy(x => x.Provider).ThenBy(x => x.Source)];
        }
    }
    private void ValidateContext(ServerScope authenticatedScope, DateTimeOffset now)
    {
        if (authenticatedScope != scope) throw new UnauthorizedAccessException("AI scope mismatch.");
        // Equal times are accepted, but any nonzero offset fails, so 10:00+02:00 throws even
        // though it is a valid instant.
        if (now.Offset != TimeSpan.Zero || lastClock is { } last && now < last)
            throw new ArgumentException("AI observation clock must be nondecreasing UTC.");
        lastClock = now;
    }
    private void Expire(DateTimeOffset now)
    {
        // Keys are copied to an array first because removing entries while enumerating the
        // dictionary would throw; with a one-hour retention, a record first seen at 09:00 goes at
        // exactly 10:00.
        foreach (var key in observations.Where(x => now - x.Value.FirstSeenUtc >= retention).Select(x => x.Key).ToArray())
            observations.Remove(key);
    }

    private static AiProvider? Match(string? hostname)
    {
        if (hostname is null || hostname.Length is < 1 or > 253) return null;
        // Only one trailing root dot is stripped: "claude.ai." becomes "claude.ai", while
        // "claude.ai.." leaves an empty label that the loop rejects.
        var normalized = hostname.EndsWith('.') ? hostname[..^1] : hostname;
        foreach (var label in normalized.Split('.'))
        {
            // Each label must be 1 to 63 ASCII letters, digits or hyphens and may not begin or end
            // with a hyphen.
            if (label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-' ||
                label.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-'))) return null;
        }
        if (Within(normalized, "chatgpt.com") || Within(normalized, "api.openai.com")) return AiProvider.OpenAi;
        if (Within(normalized, "claude.ai") || Within(normalized, "api.anthropic.com")) return AiProvider.Anthropic;
        if (Within(normalized, "gemini.google.com") || Within(normalized, "generativelanguage.googleapis.com")) return AiProvider.GoogleGemini;
        return null;
    }
    /// <summary>
    /// Matches the domain itself or a subdomain at a label boundary, ignoring case: "x.Claude.ai"
    /// matches, "notclaude.ai" does not.
    /// </summary>
    private static bool Within(string name, string domain) =>
        name.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}
