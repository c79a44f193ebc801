/*
 * Answers MFA wire requests in three stages (begin, verify, consume) and returns the encoded reply
 * bytes. Every call runs under one lock: it prunes expired challenges and grants, then reads a
 * verified offline policy, and replies PolicyExpired when there is none. Begin checks the request
 * against the policy and the stored subject envelope, gets a challenge from the registry and
 * remembers it by nonce. Verify accepts only a remembered challenge from the same peer, attempt
 * and connection, and hands the TOTP check to the registry. An allowed grant is tied to that peer
 * until Consume redeems it.
 */
using System.Security.Cryptography;

namespace Lanlato.Agent.Mfa;

public sealed class MfaRequestProcessor
{
    private readonly MfaStateStore store;
    private readonly MfaChallengeRegistry registry = new();
    private readonly RSA wrappingKey;
    private readonly RSA policyVerificationKey;
    private readonly MfaStoreBinding binding;
    /// <summary>
    /// Keyed by challenge nonce, with ordinal comparison. An entry leaves only when a verify is
    /// allowed or when it expires.
    /// </summary>
    private readonly Dictionary<string, (MfaBeginRequest Begin, DateTimeOffset ExpiresAt)> challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Each grant keeps the peer that verified it. It is removed when Consume is accepted or when
    /// it expires.
    /// </summary>
    private readonly Dictionary<Guid, BoundGrant> grants = new();
    /// <summary>
    /// One lock serializes every Process call, so the dictionaries and the Last* properties change
    /// together.
    /// </summary>
    private readonly object gate = new();
    private readonly Guid bootId;
    /// <summary>
    /// Reset at the start of each Process call, so it only describes the most recent call.
    /// </summary>
    public MfaProcessingDiagnostic LastDiagnostic { get; private set; }
    public MfaBeginDenial LastBeginDenial { get; private set; }

    public MfaRequestProcessor(MfaStateStore store, RSA wrappingKey, RSA policyVerificationKey, MfaStoreBinding binding, Guid bootId)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.wrappingKey = wrappingKey ?? throw new ArgumentNullException(nameof(wrappingKey));
        this.policyVerificationKey = policyVerificationKey ?? throw new ArgumentNullException(nameof(policyVerificationKey));
        this.binding = binding;
        this.bootId = bootId;
        // Begin compares the request's boot id with this one, so Guid.Empty is refused here. Both
        // RSA keys must be exactly 3072 bits.
        if (bootId == Guid.Empty || wrappingKey.KeySize != 3072 || policyVerificationKey.KeySize != 3072)
        {
            throw new ArgumentException("Invalid MFA processor keys or boot binding.");
        }
    }

    public byte[] Process(MfaWireRequest wire, MfaPeer peer, DateTimeOffset now, bool clockTrusted)
    {
        // The caller must pass UTC time (offset zero) and a peer with a positive process id and
        // creation time.
        if (now.Offset != TimeSpan.Zero || peer.ProcessId < 1 || peer.ProcessCreationFileTimeUtc < 1 || peer.WindowsSessionId < 0)
        {
            throw new ArgumentException("Invalid MFA request context.");
        }

        lock (gate)
        {
            LastDiagnostic = MfaProcessingDiagnostic.None;
            LastBeginDenial = MfaBeginDenial.None;
            PruneExpiredBindings(now);
            MfaOfflinePolicy? policy;
            // A CryptographicException while reading the policy is handled the same as a missing
            // policy.
            try { policy = store.ReadVerifiedPolicy(now, clockTrusted, policyVerificationKey); }
            catch (CryptographicException) { policy = null; }
            if (policy == null)
            {
                LastDiagnostic = MfaProcessingDiagnostic.PolicyUnavailable;
                // There is no policy version here, so the agent epoch is sent, clamped to at least
                // 1. For example, epoch 0 is sent as 1.
                return MfaWireProtocol.Decision(wire.AttemptId, wire.ConnectionNonce, MfaDecisionKind.PolicyExpired, Math.Max(1, binding.AgentEpoch), null);
            }
            return wire.Kind switch
            {
                MfaWireRequestKind.Begin => Begin(wire, peer, policy, now),
                MfaWireRequestKind.Verify => Verify(wire, peer, policy, now),
                MfaWireRequestKind.Consume => Consume(wire, peer, now),
                _ => throw new InvalidDataException("Unknown MFA request kind.")
            };
        }
    }

    private byte[] Begin(MfaWireRequest wire, MfaPeer peer, MfaOfflinePolicy policy, DateTimeOffset now)
    {
        // The first failing check wins. For example, a request with no SubjectSid and a wrong boot
        // id gets SubjectMissing. The envelope lookup only runs once every earlier check passes.
        LastBeginDenial = wire.SubjectSid == null ? MfaBeginDenial.SubjectMissing
            : wire.BootId != bootId ? MfaBeginDenial.BootMismatch
            : wire.WindowsSessionId != peer.WindowsSessionId ? MfaBeginDenial.SessionMismatch
            : wire.Scenario == null ? MfaBeginDenial.ScenarioMissing
            : !policy.SubjectSids.Contains(wire.SubjectSid, StringComparer.Ordinal) ? MfaBeginDenial.SubjectOutsidePolicy
            : !policy.Scenarios.Contains(wire.Scenario.Value) ? MfaBeginDenial.ScenarioOutsidePolicy
            : store.ReadEncryptedSubject(wire.SubjectSid) == null ? MfaBeginDenial.SubjectEnvelopeMissing
            : MfaBeginDenial.None;
        if (LastBeginDenial != MfaBeginDenial.None)
        {
            LastDiagnostic = MfaProcessingDiagnostic.BeginDenied;
            return MfaWireProtocol.Decision(wire.AttemptId, wire.ConnectionNonce, MfaDecisionKind.Deny, policy.PolicyVersion, null);
        }
        // The denial checks above already rule out nulls, so these throws only narrow the nullable
        // types.
        var subject = wire.SubjectSid ?? throw new InvalidOperationException("Accepted MFA subject is missing.");
        var scenario = wire.Scenario ?? throw new InvalidOperationException("Accepted MFA scenario is missing.");
        var begin = new MfaBeginRequest(wire.AttemptId, wire.ConnectionNonce, subject, bootId, scenario, peer);
        var challenge = registry.Begin(begin, policy.PolicyVersion, now);
        // Add throws if the registry ever returns a nonce that is still stored.
        challenges.Add(challenge.ChallengeNonce, (begin, challenge.ExpiresAt));
        LastDiagnostic = MfaProcessingDiagnostic.BeginAccepted;
        return MfaWireProtocol.Challenge(wire.AttemptId, wire.ConnectionNonce, challenge);
    }

    private byte[] Verify(MfaWireRequest wire, MfaPeer peer, MfaOfflinePolicy policy, DateTimeOffset now)
    {
        // The policy is read again on every call, so a subject or scenario removed from the policy
        // since Begin is now denied.
        if (wire.ChallengeNonce == null || wire.Code == null || wire.Method != "totp" ||
            !challenges.TryGetValue(wire.ChallengeNonce, out var challenge) || challenge.Begin.Peer != peer ||
            challenge.Begin.AttemptId != wire.AttemptId || challenge.Begin.ConnectionNonce != wire.ConnectionNonce ||
            !policy.SubjectSids.Contains(challenge.Begin.SubjectSid, StringComparer.Ordinal) ||
            !policy.Scenarios.Contains(challenge.Begin.Scenario))
        {
            LastDiagnostic = MfaProcessingDiagnostic.VerifyBindingDenied;
            return MfaWireProtocol.Decision(wire.AttemptId, wire.ConnectionNonce, MfaDecisionKind.Deny, policy.PolicyVersion, null);
        }
        var begin = challenge.Begin;
        // The registry gets two callbacks. The first decrypts the stored secret with the wrapping
        // key and pairs it with the stored counter. The second asks the store to advance the
        // counter at now.
        var decision = registry.Verify(begin, wire.ChallengeNonce, policy.PolicyVersion, now,
            sid =>
            {
                var encrypted = store.ReadEncryptedSubject(sid) ?? throw new InvalidDataException("MFA subject disappeared during challenge.");
                var secret = MfaSecretCryptography.Decrypt(encrypted, wrappingKey);
                // A subject with no stored counter is reported as -1.
                return (secret, store.ReadCounter(sid) ?? -1);
            },
            (sid, counter) => store.TryAdvanceCounter(sid, counter, now), wire.Code.AsSpan(), out var grant);
        LastDiagnostic = decision switch
        {
            MfaDecisionKind.Allow => MfaProcessingDiagnostic.VerifyAllowed,
            MfaDecisionKind.RateLimited => MfaProcessingDiagnostic.VerifyRateLimited,
            _ => MfaProcessingDiagnostic.VerifyFactorDenied
        };
        // The challenge is dropped only on Allow with a grant. After a denial or rate limit it
        // stays for retries until it expires.
        if (decision == MfaDecisionKind.Allow && grant != null)
        {
            challenges.Remove(wire.ChallengeNonce);
            grants.Add(grant.GrantId, new BoundGrant(grant, peer));
        }
        return MfaWireProtocol.Decision(wire.AttemptId, wire.ConnectionNonce, decision, policy.PolicyVersion, grant);
    }

    private byte[] Consume(MfaWireRequest wire, MfaPeer peer, DateTimeOffset now)
    {
        // A missing GrantId becomes Guid.Empty, which is denied, and that empty id is echoed in
        // the reply.
        var grantId = wire.GrantId ?? Guid.Empty;
        if (grantId == Guid.Empty || !grants.TryGetValue(grantId, out var bound) || bound.Peer != peer ||
            bound.Grant.AttemptId != wire.AttemptId || bound.Grant.ConnectionNonce != wire.ConnectionNonce)
        {
            LastDiagnostic = MfaProcessingDiagnostic.ConsumeDenied;
            return MfaWireProtocol.Consumed(wire.AttemptId, wire.ConnectionNonce, grantId, false);
        }
        var accepted = registry.Consume(bound.Grant, now);
        LastDiagnostic = accepted ? MfaProcessingDiagnostic.ConsumeAllowed : MfaProcessingDiagnostic.ConsumeDenied;
        if (accepted)
        {
            // If the registry refuses the grant, it stays bound until pruning removes it.
            grants.Remove(grantId);
        }
        return MfaWireProtocol.Consumed(wire.AttemptId, wire.ConnectionNonce, grantId, accepted);
    }

    private void PruneExpiredBindings(DateTimeOffset now)
    {
        // The keys are copied with ToArray first, because removing from a Dictionary while
        // enumerating it throws. Expiry is inclusive: ExpiresAt equal to now counts as expired.
        foreach (var nonce in challenges.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToArray())
        {
            challenges.Remove(nonce);
        }
        foreach (var grantId in grants.Where(pair => pair.Value.Grant.ExpiresAt <= now).Select(pair => pair.Key).ToArray())
        {
            grants.Remove(grantId);
        }
    }

    /// <summary>
    /// Pairs a grant with the peer that earned it, so Consume from any other peer is denied.
    /// </summary>
    private sealed record BoundGrant(MfaGrant Grant, MfaPeer Peer);
}
