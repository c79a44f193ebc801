/*
 * Tracks one Windows user's connection to a single resource through a grant lifecycle, and
 * requires every mutating call to come from the Windows session and subject SID that began it.
 * Begin validates the binding and keeps only a SHA-256 hash of the SID, and every later mutator
 * runs AssertCaller first. ApplyGrant merges successive grant responses into the state, refuses
 * any change to the grant, lease or RDP endpoint once they are set, then picks the next phase from
 * the response status. Once TransportReady, a broker lease binding can be created and the RDP
 * launch recorded. After launch, confirmed renewals extend enforcement and raise the lease epoch,
 * and stopping local transport can leave a known grant flagged for remote revocation.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace Lanlato.Access.Core;

public sealed class AccessConnectionSession
{
    /// <summary>
    /// SHA-256 of the ASCII bytes of the SID given to Begin; AssertCaller compares each caller's
    /// hash against it, so the raw SID string is not kept on the object.
    /// </summary>
    private readonly byte[] subjectSidHash;
    /// <summary>
    /// Starts at 1 and changes only through ApplyConfirmedRenewal, which requires the server's
    /// expected epoch to equal this value and the committed epoch to be greater.
    /// </summary>
    public int LeaseEpoch { get; private set; } = 1;
    private AccessConnectionSession(Guid resourceId, Guid requestId,
        int windowsSessionId, byte[] subjectSidHash)
    {
        ResourceId = resourceId; RequestId = requestId;
        WindowsSessionId = windowsSessionId;
        this.subjectSidHash = subjectSidHash;
    }
    public Guid ResourceId { get; }
    public Guid RequestId { get; }
    public int WindowsSessionId { get; }
    /// <summary>
    /// Holds the enum's default value until the first ApplyGrant or MarkLocalTransportStopped
    /// assigns it.
    /// </summary>
    public AccessConnectionPhase Phase { get; private set; }
    public Guid? GrantId { get; private set; }
    public Guid? LeaseId { get; private set; }
    public DateTimeOffset? GrantExpiresAt { get; private set; }
    public DateTimeOffset? EnforcementExpiresAt { get; private set; }
    public AccessRdpEndpoint? RdpEndpoint { get; private set; }
    public bool CanLaunchRdp => Phase == AccessConnectionPhase.TransportReady;
    public bool IsConfirmedRdpLogon => false;
    /// <summary>
    /// True only when local transport has been stopped and a grant was recorded before that, so a
    /// caller can tell a server-side grant is still outstanding.
    /// </summary>
    public bool RequiresRemoteRevocation =>
        Phase == AccessConnectionPhase.LocalTransportStopped && GrantId is not null;
    public static AccessConnectionSession Begin(Guid resourceId,
        Guid requestId, int windowsSessionId, string subjectSid)
    {
        // Session id 0 is accepted; only negative ids and empty GUIDs are rejected.
        if (resourceId == Guid.Empty || requestId == Guid.Empty ||
            windowsSessionId < 0)
            throw new ArgumentException("Invalid Access connection binding.");
        // The SID must be non-blank, start with the ordinal prefix S-1-, contain no whitespace
        // anywhere and be at most 184 characters, otherwise it throws before any hashing.
        if (string.IsNullOrWhiteSpace(subjectSid) || subjectSid.Length > 184 ||
            !subjectSid.StartsWith("S-1-", StringComparison.Ordinal) ||
            subjectSid.Any(char.IsWhiteSpace))
            throw new ArgumentException("Invalid Windows subject SID.",
                nameof(subjectSid));
        // AssertCaller rehashes each caller SID the same way, so the SID match is an exact,
        // case-sensitive byte comparison.
        return new(resourceId, requestId, windowsSessionId,
            SHA256.HashData(Encoding.ASCII.GetBytes(subjectSid)));
    }
    public void ApplyGrant(AccessGrantResponse response,
        int callerWindowsSessionId, string callerSubjectSid,
        DateTimeOffset now)
    {
        AssertCaller(callerWindowsSessionId, callerSubjectSid);
        // Revoked, Denied and Expired accept no further grant responses, but LocalTransportStopped
        // still does.
        if (Phase is AccessConnectionPhase.Revoked or AccessConnectionPhase.Denied
            or AccessConnectionPhase.Expired)
            throw new InvalidOperationException(
                "Access grant cannot update a terminal session.");
        // now must carry a zero offset; a response for another resource or with empty grant or
        // lease ids throws before any state changes.
        if (response.ResourceId != ResourceId ||
            response.GrantId == Guid.Empty || response.LeaseId == Guid.Empty ||
            now.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Access grant binding mismatch.");
        // The first accepted response fixes GrantId and LeaseId, and a later response naming
        // different ones throws; && binds tighter than ||, so each id is checked only once it is
        // set.
        if (GrantId is not null && GrantId.Value != response.GrantId ||
            LeaseId is not null && LeaseId.Value != response.LeaseId)
            throw new InvalidDataException("Access grant identity changed during reconciliation.");
        var endpoint = AccessRdpEndpoint.Parse(response.RdpHost, response.RdpPort);
        // Compared with the endpoint's own != operator; the first parsed endpoint is kept for the
        // session's life.
        if (RdpEndpoint is not null && RdpEndpoint != endpoint)
            throw new InvalidDataException("Access RDP endpoint changed during reconciliation.");
        // Identifiers and times are stored before the expiry check, so an expired response still
        // records them.
        GrantId = response.GrantId;
        LeaseId = response.LeaseId;
        GrantExpiresAt = response.GrantExpiresAt;
        EnforcementExpiresAt = response.EnforcementExpiresAt;
        RdpEndpoint = endpoint;
        // Expiry overrides every status, including denied: an expiry exactly equal to now already
        // counts as expired.
        if (response.GrantExpiresAt <= now ||
            response.EnforcementExpiresAt <= now || response.Status == "expired")
        {
            Phase = AccessConnectionPhase.Expired; return;
        }
        var current = Phase;
        // Each status is valid only with its matching Ready flag, so active with Ready false
        // throws. A pending response leaves LocalTransportStopped unchanged, and active never
        // moves a launched or stopped session back to TransportReady; pending from
        // RdpProcessLaunched does drop to PendingEnforcement.
        var next = response.Status switch
        {
            "pending_enforcement" when !response.Ready &&
                current == AccessConnectionPhase.LocalTransportStopped =>
                current,
            "pending_enforcement" when !response.Ready =>
                AccessConnectionPhase.PendingEnforcement,
            "active" when response.Ready => current is
                AccessConnectionPhase.RdpProcessLaunched or
                AccessConnectionPhase.LocalTransportStopped ? current
                : AccessConnectionPhase.TransportReady,
            "denied" when !response.Ready =>
                AccessConnectionPhase.Denied,
            "revoked" when !response.Ready =>
                AccessConnectionPhase.Revoked,
            _ => throw new InvalidDataException("Access grant readiness mismatch.")
        };
        Phase = next;
    }
    public void ApplyConfirmedRenewal(AccessLeaseRenewalResponse response,
        int callerWindowsSessionId, string callerSubjectSid,
        DateTimeOffset now)
    {
        AssertCaller(callerWindowsSessionId, callerSubjectSid);
        // Allowed only while RDP is launched with both expiries still ahead of now. The server
        // must echo the same resource, grant, lease and grant expiry, have started from the
        // current epoch and committed exactly the proposed one; the new enforcement expiry must
        // move forward, stay within the grant expiry and be at most five minutes past now.
        // Example: LeaseEpoch 3 with ExpectedEpoch 3, ProposedEpoch 4 and LeaseEpoch 4 passes;
        // ProposedEpoch 5 with LeaseEpoch 4 throws.
        if (Phase != AccessConnectionPhase.RdpProcessLaunched ||
            now.Offset != TimeSpan.Zero || EnforcementExpiresAt <= now ||
            GrantExpiresAt <= now || !response.Ready ||
            response.Status != "applied" ||
            response.ResourceId != ResourceId ||
            response.GrantId != GrantId || response.LeaseId != LeaseId ||
            response.ExpectedEpoch != LeaseEpoch ||
            response.LeaseEpoch != response.ProposedEpoch ||
            response.LeaseEpoch <= LeaseEpoch ||
            response.GrantExpiresAt != GrantExpiresAt ||
            response.EnforcementExpiresAt.Offset != TimeSpan.Zero ||
            response.EnforcementExpiresAt <= EnforcementExpiresAt ||
            response.EnforcementExpiresAt > GrantExpiresAt ||
            response.EnforcementExpiresAt > now.AddMinutes(5))
            throw new UnauthorizedAccessException(
                "Confirmed renewal does not match the active RDP session.");
        // Only the enforcement expiry and the epoch change here; the grant expiry keeps the value
        // set by ApplyGrant.
        EnforcementExpiresAt = response.EnforcementExpiresAt;
        LeaseEpoch = response.LeaseEpoch;
    }
    public void MarkRdpProcessLaunched(int callerWindowsSessionId,
        string callerSubjectSid, DateTimeOffset now)
    {
        AssertCaller(callerWindowsSessionId, callerSubjectSid);
        // Requires TransportReady and both expiries present and after now; afterwards CanLaunchRdp
        // is false, so a second call throws.
        if (!CanLaunchRdp || now.Offset != TimeSpan.Zero ||
            GrantExpiresAt is null || EnforcementExpiresAt is null ||
            GrantExpiresAt <= now || EnforcementExpiresAt <= now)
            throw new InvalidOperationException(
                "RDP launch requires a live enforced grant.");
        Phase = AccessConnectionPhase.RdpProcessLaunched;
    }
    public AccessBrokerLeaseBinding CreateBrokerLeaseBinding(
        int callerWindowsSessionId, string callerSubjectSid,
        DateTimeOffset now)
    {
        AssertCaller(callerWindowsSessionId, callerSubjectSid);
        // Shares the launch preconditions, so it must be called while still TransportReady, before
        // MarkRdpProcessLaunched.
        if (!CanLaunchRdp || now.Offset != TimeSpan.Zero ||
            GrantId is null || LeaseId is null || GrantExpiresAt is null ||
            EnforcementExpiresAt is null || RdpEndpoint is null)
            throw new InvalidOperationException(
                "Broker lease requires a ready enforced grant.");
        // The binding ends at the earlier of the two expiries: a grant ending in 30 minutes with
        // enforcement ending in 5 gives 5 minutes.
        var expiresAt = GrantExpiresAt < EnforcementExpiresAt
            ? GrantExpiresAt.Value : EnforcementExpiresAt.Value;
        if (expiresAt <= now)
            throw new InvalidOperationException(
                "Broker lease requires a live enforced grant.");
        // Passes on the caller's SID string, which AssertCaller has just matched against the
        // stored hash.
        return new(ResourceId, RequestId, GrantId.Value,
            LeaseId.Value, WindowsSessionId, callerSubjectSid,
            RdpEndpoint, expiresAt);
    }
    public void MarkLocalTransportStopped(int callerWindowsSessionId,
        string callerSubjectSid)
    {
        AssertCaller(callerWindowsSessionId, callerSubjectSid);
        // Applies from any phase, terminal ones included, so RequiresRemoteRevocation afterwards
        // depends only on whether GrantId was set.
        Phase = AccessConnectionPhase.LocalTransportStopped;
    }
    private void AssertCaller(int windowsSessionId, string subjectSid)
    {
        // The session id is checked first, and a null or empty SID is rejected before hashing.
        if (windowsSessionId != WindowsSessionId || string.IsNullOrEmpty(subjectSid))
            throw new UnauthorizedAccessException(
                "Access session belongs to another Windows session.");
        var callerHash = SHA256.HashData(Encoding.ASCII.GetBytes(subjectSid));
        // FixedTimeEquals compares the full hashes without exiting early at the first differing
        // byte.
        if (!CryptographicOperations.FixedTimeEquals(subjectSidHash, callerHash))
            throw new UnauthorizedAccessException(
                "Access session belongs to another Windows user.");
    }
}
