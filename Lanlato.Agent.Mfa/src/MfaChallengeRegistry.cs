/*
 * Tracks one-time MFA challenges and short-lived grants, each tied to the exact request that
 * opened it. Begin checks the binding and issues a random nonce that is valid for 120 seconds.
 * Verify hands back an unexpired grant already issued for an identical request. Otherwise it
 * checks the challenge, applies a per-SID attempt limit and verifies a TOTP code, then swaps the
 * challenge for a 5-second grant. Consume marks a matching grant as used only once. All three
 * dictionaries are guarded by one lock, and each public method prunes expired entries inside it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Lanlato.Agent.Mfa;

public sealed record MfaChallenge(string ChallengeNonce, DateTimeOffset ExpiresAt, long PolicyVersion);
public sealed record MfaGrant(Guid GrantId, Guid AttemptId, string ConnectionNonce, DateTimeOffset ExpiresAt, long PolicyVersion);

public sealed class MfaChallengeRegistry
{
    /// <summary>
    /// The limit is checked after pruning, so only unexpired challenges count. At the limit, Begin
    /// throws instead of evicting anything.
    /// </summary>
    public const int MaxOpenChallenges = 50;
    private const int MaxVerificationsPerSid = 5;
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromSeconds(120);
    public static readonly TimeSpan DecisionLifetime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(10);
    private readonly object gate = new();
    private readonly Dictionary<string, ChallengeState> challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by SubjectSid. Each queue holds attempt times, oldest first.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTimeOffset>> verificationTimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by AttemptId and ConnectionNonce, so a later successful Verify for the same pair
    /// overwrites the earlier grant.
    /// </summary>
    private readonly Dictionary<string, GrantState> grants = new(StringComparer.Ordinal);

    public MfaChallenge Begin(MfaBeginRequest request, long policyVersion, DateTimeOffset now)
    {
        Validate(request, policyVersion);
        lock (gate)
        {
            Prune(now);
            if (challenges.Count >= MaxOpenChallenges) throw new InvalidOperationException("MFA challenge capacity reached.");
            var nonce = RandomNonce();
            var challenge = new MfaChallenge(nonce, now.Add(ChallengeLifetime), policyVersion);
            challenges.Add(nonce, new ChallengeState(request, challenge));
            return challenge;
        }
    }

    public MfaDecisionKind Verify(
        MfaBeginRequest request,
        string challengeNonce,
        long policyVersion,
        DateTimeOffset now,
        Func<string, (byte[] Secret, long LastTimeStep)> readSecret,
        Func<string, long, bool> tryAdvanceCounter,
        ReadOnlySpan<char> code,
        out MfaGrant? grant)
    {
        grant = null;
        Validate(request, policyVersion);
        lock (gate)
        {
            Prune(now);
            var grantKey = GrantKey(request);
            // Records compare by value, so a grant is reused only for a field-for-field identical
            // request.
            if (grants.TryGetValue(grantKey, out var existing) && existing.Grant.ExpiresAt > now && existing.Request == request)
            {
                grant = existing.Grant;
                return MfaDecisionKind.Allow;
            }
            // The challenge must be unexpired, issued under the same policy version and opened by
            // an equal request.
            if (!challenges.TryGetValue(challengeNonce, out var state) || state.Challenge.ExpiresAt <= now ||
                state.Challenge.PolicyVersion != policyVersion || state.Request != request) return MfaDecisionKind.Deny;
            if (!verificationTimes.TryGetValue(request.SubjectSid, out var attempts))
                verificationTimes.Add(request.SubjectSid, attempts = new Queue<DateTimeOffset>());
            while (attempts.TryPeek(out var oldest) && oldest <= now.Subtract(RateWindow)) attempts.Dequeue();
            // An attempt is recorded before the code is checked, so correct codes count too. After
            // five attempts within ten minutes, the sixth returns RateLimited until the oldest one
            // ages out.
            if (attempts.Count >= MaxVerificationsPerSid) return MfaDecisionKind.RateLimited;
            attempts.Enqueue(now);
            var enrollment = readSecret(request.SubjectSid);
            try
            {
                // tryAdvanceCounter receives the matched time step. If it returns false, the code
                // is denied even though it matched.
                if (!TotpVerifier.TryVerify(enrollment.Secret, code, now, enrollment.LastTimeStep, out var matchedStep) ||
                    !tryAdvanceCounter(request.SubjectSid, matchedStep)) return MfaDecisionKind.Deny;
            }
            finally
            {
                // The secret buffer is cleared on every exit path, including a deny or an
                // exception.
                CryptographicOperations.ZeroMemory(enrollment.Secret);
            }
            // The challenge is removed only on success, so a wrong code leaves it open for another
            // try within the rate limit.
            challenges.Remove(challengeNonce);
            grant = new MfaGrant(Guid.NewGuid(), request.AttemptId, request.ConnectionNonce, now.Add(DecisionLifetime), policyVersion);
            grants[grantKey] = new GrantState(request, grant, false);
            return MfaDecisionKind.Allow;
        }
    }

    public bool Consume(MfaGrant candidate, DateTimeOffset now)
    {
        lock (gate)
        {
            Prune(now);
            // Uses the same key format as GrantKey.
            var key = $"{candidate.AttemptId:D}|{candidate.ConnectionNonce}";
            // The assignment inside the pattern test always yields a non-null record. It runs only
            // when every earlier check passes, so the grant is marked consumed exactly on a true
            // result.
            return grants.TryGetValue(key, out var state) && !state.Consumed && state.Grant == candidate && state.Grant.ExpiresAt > now &&
                (grants[key] = state with { Consumed = true }) is not null;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // Keys are copied with ToArray first, because removing entries while enumerating a
        // dictionary throws.
        foreach (var key in challenges.Where(x => x.Value.Challenge.ExpiresAt <= now).Select(x => x.Key).ToArray()) challenges.Remove(key);
        foreach (var key in grants.Where(x => x.Value.Grant.ExpiresAt <= now).Select(x => x.Key).ToArray()) grants.Remove(key);
        // Dequeuing changes only the queues, not the dictionary being enumerated.
        foreach (var pair in verificationTimes)
            while (pair.Value.TryPeek(out var oldest) && oldest <= now.Subtract(RateWindow)) pair.Value.Dequeue();
        foreach (var key in verificationTimes.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key).ToArray()) verificationTimes.Remove(key);
    }

    private static void Validate(MfaBeginRequest value, long policyVersion)
    {
        // A ConnectionNonce must have the shape RandomNonce produces: 43 characters of letters,
        // digits, '-' or '_'.
        var malformed = value.AttemptId == Guid.Empty || value.BootId == Guid.Empty || policyVersion < 1 || value.Peer.ProcessId < 1 ||
            value.Peer.ProcessCreationFileTimeUtc < 1 || value.Peer.WindowsSessionId < 0 || value.SubjectSid.Length is < 5 or > 184 ||
            !value.SubjectSid.StartsWith("S-1-", StringComparison.Ordinal) || value.ConnectionNonce.Length != 43 ||
            value.ConnectionNonce.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        if (malformed) throw new ArgumentException("Invalid MFA binding.");
    }

    /// <summary>
    /// 32 bytes encode to 44 Base64 characters ending in one '='. Trimming leaves 43 characters,
    /// and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string RandomNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string GrantKey(MfaBeginRequest value) => $"{value.AttemptId:D}|{value.ConnectionNonce}";
    private sealed record ChallengeState(MfaBeginRequest Request, MfaChallenge Challenge);
    private sealed record GrantState(MfaBeginRequest Request, MfaGrant Grant, bool Consumed);
}
