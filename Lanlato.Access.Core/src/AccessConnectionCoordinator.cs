/*
 * Coordinates a client's Access connections to catalogue resources. It signs each server call with
 * the current identity, requests a grant, and polls grant status until the session reports that
 * RDP can launch. It revokes the grant on disconnect or failure. Every public operation first
 * takes commandGate, so only one command at a time touches the sessions map and the identity. Each
 * resource has at most one session, and callers use ConnectAsync, then
 * MarkRdpProcessLaunchedAsync, then DisconnectAsync. Failures surface as
 * AccessConnectionException, which records whether cleanup was confirmed.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;

namespace Lanlato.Access.Core;

/// <summary>
/// Reports a failed Access operation with its resource and request IDs; CleanupConfirmed is true
/// only when revoking the grant succeeded.
/// </summary>
public sealed class AccessConnectionException : Exception
{
    public AccessConnectionException(string message, Guid resourceId, Guid requestId, bool cleanupConfirmed, Exception? innerException = null) : base(message, innerException)
    {
        ResourceId = resourceId; RequestId = requestId; CleanupConfirmed = cleanupConfirmed;
    }

    public Guid ResourceId { get; }
    public Guid RequestId { get; }
    public bool CleanupConfirmed { get; }
}

// One client instance has one subject authority. Create another instance for another OS user.
public sealed partial class AccessConnectionCoordinator
{
    private readonly IAccessOperationsApi api;
    /// <summary>
    /// Not readonly because UpdateIdentityAsync replaces it, but only with a signer for the same
    /// device and installation.
    /// </summary>
    private IAccessIdentitySigner identity;
    private readonly int windowsSessionId;
    private readonly string subjectSid;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Serializes every public command, which is what keeps the plain Dictionary below safe to use.
    /// </summary>
    private readonly SemaphoreSlim commandGate = new(1, 1);
    /// <summary>
    /// Keyed by resource ID; an entry stays while its grant has not been confirmed revoked,
    /// including after a failed connect.
    /// </summary>
    private readonly Dictionary<Guid, AccessConnectionSession> sessions = [];

    public AccessConnectionCoordinator(IAccessOperationsApi api, IAccessIdentitySigner identity,
        int windowsSessionId, string subjectSid, Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
        if (windowsSessionId < 0) throw new ArgumentOutOfRangeException(nameof(windowsSessionId));
        // The built session is discarded, so this call only matters for any exception Begin raises
        // for this session ID and SID, at construction rather than on first connect.
        _ = AccessConnectionSession.Begin(Guid.NewGuid(), Guid.NewGuid(), windowsSessionId, subjectSid);
        this.windowsSessionId = windowsSessionId;
        this.subjectSid = subjectSid;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
    }

    public async Task<IReadOnlyList<AccessCatalogueResourceResponse>> GetCatalogueAsync(CancellationToken cancellationToken = default)
    {
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await api.GetCatalogueAsync(AccessOperationProof.PrepareCatalogue(identity, CanonicalNow()), cancellationToken).ConfigureAwait(false); }
        finally { commandGate.Release(); }
    }

    public async Task UpdateIdentityAsync(IAccessIdentitySigner replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // Has no cancellation token and waits behind any in-flight command, so one connect never
        // signs some calls with the old identity and others with the new.
        await commandGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rejects a signer for another device or installation, so existing sessions keep being
            // signed for the same device.
            if (replacement.DeviceId != identity.DeviceId || replacement.InstallationId != identity.InstallationId)
                throw new InvalidOperationException("Replacement identity belongs to another device.");
            identity = replacement;
        }
        finally { commandGate.Release(); }
    }

    public async Task<AccessConnectionSession> ConnectAsync(AccessCatalogueResourceResponse resource,
        int durationSeconds = AccessGrantDuration.Standard, TimeSpan? enforcementTimeout = null, TimeSpan? pollInterval = null,
        CancellationToken cancellationToken = default)
    {
        ValidateResource(resource);
        var timeout = enforcementTimeout ?? TimeSpan.FromSeconds(45);
        var interval = pollInterval ?? TimeSpan.FromSeconds(1);
        // Enforcement timeout must be 1 s to 5 min and the poll interval 100 ms to 5 s; the
        // defaults are 45 s and 1 s.
        if (timeout < TimeSpan.FromSeconds(1) || timeout > TimeSpan.FromMinutes(5) ||
            interval < TimeSpan.FromMilliseconds(100) || interval > TimeSpan.FromSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(enforcementTimeout));
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        AccessConnectionSession? session = null;
        var requestId = Guid.NewGuid();
        try
        {
            if (sessions.TryGetValue(resource.ResourceId, out var retained))
            {
                if (retained.Phase != AccessConnectionPhase.LocalTransportStopped || retained.GrantId is null || retained.LeaseId is null)
                    throw new InvalidOperationException("An Access operation already owns this resource.");
                // The old grant must be confirmed revoked before its slot is reused; if it is not,
                // the retained session stays registered and this exception passes the catch below
                // unchanged.
                if (!await TryRevokeAsync(retained, cancellationToken).ConfigureAwait(false))
                    throw new AccessConnectionException("Previous Access cleanup is not confirmed; retry when the server is available.", retained.ResourceId, retained.RequestId, false);
                sessions.Remove(resource.ResourceId);
            }
            // Registered before the grant request, so the catch block can still try to revoke
            // after a later failure.
            session = AccessConnectionSession.Begin(resource.ResourceId, requestId, windowsSessionId, subjectSid);
            sessions.Add(resource.ResourceId, session);
            var request = AccessOperationProof.PrepareGrant(identity, resource.ResourceId, durationSeconds, requestId, CanonicalNow());
            var grant = await RequestGrantWithOneReplayAsync(request, cancellationToken).ConfigureAwait(false);
            session.ApplyGrant(grant, windowsSessionId, subjectSid, CanonicalNow());
            // The deadline starts after the first grant response, so a slow grant request does not
            // shorten the enforcement wait; with the defaults, there are at most about 45
            // one-second polls.
            var deadline = CanonicalNow() + timeout;
            while (!session.CanLaunchRdp)
            {
                ThrowIfTerminal(session);
                if (CanonicalNow() >= deadline) { throw new TimeoutException("Endpoint enforcement acknowledgement timed out."); }
                await delay(interval, cancellationToken).ConfigureAwait(false);
                if (session.GrantId is null || session.LeaseId is null) throw new InvalidDataException("Grant identifiers are unavailable.");
                var state = AccessOperationProof.PrepareGrantState(identity, "status", session.GrantId.Value, session.LeaseId.Value, CanonicalNow());
                grant = await api.GetGrantStatusAsync(session.GrantId.Value, resource.ResourceId, state, cancellationToken).ConfigureAwait(false);
                session.ApplyGrant(grant, windowsSessionId, subjectSid, CanonicalNow());
            }
            return session;
        }
        catch (Exception error) when (error is not AccessConnectionException)
        {
            // Revocation uses CancellationToken.None, so a cancelled connect still tries to
            // release its grant; the session is dropped only when revocation is confirmed, and
            // otherwise it stays registered.
            var cleanup = session is not null && await TryRevokeAsync(session, CancellationToken.None).ConfigureAwait(false);
            if (cleanup) { sessions.Remove(resource.ResourceId); }
            throw new AccessConnectionException("Access connection was not established.", resource.ResourceId, requestId, cleanup, error);
        }
        finally { commandGate.Release(); }
    }

    public async Task MarkRdpProcessLaunchedAsync(Guid resourceId, CancellationToken cancellationToken = default)
    {
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { RequiredSession(resourceId).MarkRdpProcessLaunched(windowsSessionId, subjectSid, CanonicalNow()); }
        finally { commandGate.Release(); }
    }

    public async Task DisconnectAsync(Guid resourceId, CancellationToken cancellationToken = default)
    {
        await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = RequiredSession(resourceId);
            // The local stop is recorded first; a later ConnectAsync retries revocation only for a
            // retained session in LocalTransportStopped.
            session.MarkLocalTransportStopped(windowsSessionId, subjectSid);
            if (!await TryRevokeAsync(session, cancellationToken).ConfigureAwait(false))
                throw new AccessConnectionException("Local transport stopped, but remote revocation is not confirmed.", resourceId, session.RequestId, false);
            sessions.Remove(resourceId);
        }
        finally { commandGate.Release(); }
    }

    /// <summary>
    /// Retries only once, after 250 ms, and only on HttpRequestException, resending the same signed
    /// request with the same request ID and timestamp; a second failure, or a cancellation during
    /// the delay, goes to ConnectAsync's cleanup.
    /// </summary>
    private async Task<AccessGrantResponse> RequestGrantWithOneReplayAsync(AccessGrantRequest request, CancellationToken cancellationToken)
    {
        try { return await api.RequestGrantAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException)
        {
            await delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            return await api.RequestGrantAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    private AccessConnectionSession RequiredSession(Guid resourceId) => sessions.TryGetValue(resourceId, out var s) ? s : throw new InvalidOperationException("No Access session owns this resource.");

    /// <summary>
    /// Converts to UTC and truncates to whole microseconds (10 ticks); for example, ticks ending in
    /// 1237 become 1230.
    /// </summary>
    private DateTimeOffset CanonicalNow()
    {
        var value = utcNow().ToUniversalTime();
        return new DateTimeOffset(value.Ticks - (value.Ticks % 10), TimeSpan.Zero);
    }

    /// <summary>
    /// Only Failed, CleanupPending and Revoked stop the poll loop; any other phase keeps it waiting
    /// until the deadline.
    /// </summary>
    private static void ThrowIfTerminal(AccessConnectionSession session)
    {
        if (session.Phase is AccessConnectionPhase.Failed or AccessConnectionPhase.CleanupPending or AccessConnectionPhase.Revoked)
            throw new InvalidOperationException($"Access grant became {session.Phase}.");
    }

    private static void ValidateResource(AccessCatalogueResourceResponse resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Accepts only an available rdp resource with a non-empty ID, a TCP port from 1 to 65535
        // and a policy version of at least 1; for example, port 0 is rejected.
        if (resource.ResourceId == Guid.Empty || resource.Protocol != "rdp" || resource.TcpPort is < 1 or > 65535 || resource.Status != "available" || resource.PolicyVersion < 1)
            throw new ArgumentException("Invalid Access catalogue resource.", nameof(resource));
    }
}
