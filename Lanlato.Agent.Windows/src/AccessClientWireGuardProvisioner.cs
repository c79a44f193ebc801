/*
 * Hands out WireGuard key pairs in two steps per correlation ID and caller. PrepareAsync generates
 * and holds a key pair, returning only its public key. FinalizeAsync checks that the submitted
 * bind request matches that key and scope, calls the binding API, activates the platform tunnel
 * with the private key and then zeroes it. One semaphore serializes both steps and Dispose over
 * the shared pending and receipts dictionaries. Pending entries and receipts expire two minutes
 * after being stored and are pruned at the start of each call, and a receipt lets an identical
 * repeated finalize get the stored response.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Returned by a prepare step: the correlation ID echoed back, with the Base64 public key the
/// caller must put into its bind request.
/// </summary>
public sealed record AccessClientWireGuardPrepared(Guid CorrelationId, string WireGuardPublicKey);

public sealed class AccessClientWireGuardProvisioner : IDisposable
{
    /// <summary>
    /// Lifetime of a pending key pair and also of a finalize receipt, counted from when each is
    /// stored.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);
    private readonly IAccessDeviceWireGuardApi api;
    private readonly IAccessClientWireGuardPlatform platform;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Held across each whole prepare and finalize, including the awaited platform and API calls,
    /// so at most one operation runs at a time.
    /// </summary>
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Key pairs awaiting finalize, keyed by correlation ID; at most 16 at once, and private keys
    /// are zeroed whenever an entry is pruned, finalized or disposed.
    /// </summary>
    private readonly Dictionary<Guid, Pending> pending;
    /// <summary>
    /// Completed finalizes kept for replay until they expire; while an ID is here it cannot be
    /// prepared again.
    /// </summary>
    private readonly Dictionary<Guid, Receipt> receipts;
    private bool disposed;

    public AccessClientWireGuardProvisioner(
        IAccessDeviceWireGuardApi api,
        IAccessClientWireGuardPlatform platform,
        Func<DateTimeOffset>? utcNow = null)
    {
        // utcNow lets the caller supply the time; expiry stamps and pruning both read it through
        // clock.
        this.api = api; this.platform = platform; clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        gate = new SemaphoreSlim(1, 1);
        pending = []; receipts = [];
    }

    public async Task<AccessClientWireGuardPrepared> PrepareAsync(
        AccessClientWireGuardPrepareRequest request,
        AccessClientTunnelCaller caller,
        CancellationToken cancellation = default)
    {
        // Validation runs before waiting on the gate, so malformed input fails without touching
        // shared state.
        Validate(request, caller);
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Pruning first means an expired correlation ID can be prepared again and does not
            // count toward capacity.
            Prune(clock());
            if (receipts.ContainsKey(request.CorrelationId))
            {
                throw new InvalidOperationException(
                    "WireGuard preparation is already complete.");
            }
            // A repeated prepare with the same request and caller returns the same public key
            // without generating a new pair; the same ID with a different request or caller is
            // refused.
            if (pending.TryGetValue(request.CorrelationId, out var existing))
            {
                if (existing.Request != request || existing.Caller != caller)
                {
                    throw new InvalidOperationException(
                        "WireGuard preparation identity conflict.");
                }
                return new AccessClientWireGuardPrepared(
                    request.CorrelationId,
                    existing.Key.PublicKey);
            }
            // Only unexpired entries are counted because Prune ran above; with 16 pending, a 17th
            // prepare fails until one finishes or expires.
            if (pending.Count >= 16)
            {
                throw new InvalidOperationException(
                    "WireGuard preparation capacity exceeded.");
            }
            var key = await platform.GenerateKeyPairAsync(cancellation).ConfigureAwait(false);
            // A rejected key has its private bytes zeroed before the exception propagates.
            try { ValidateKey(key); } catch { CryptographicOperations.ZeroMemory(key.PrivateKey); throw; }
            pending.Add(
                request.CorrelationId,
                new Pending(request, caller, key, clock().Add(PendingLifetime)));
            return new AccessClientWireGuardPrepared(request.CorrelationId, key.PublicKey);
        }
        finally { gate.Release(); }
    }

    public async Task<AccessDeviceWireGuardBindingResponse> FinalizeAsync(
        Guid correlationId,
        AccessDeviceWireGuardBindRequest submitted,
        AccessClientTunnelCaller caller,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(submitted);
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            var now = clock();
            Prune(now);
            // A completed ID replays the stored response only for the identical caller and
            // request; anything else is refused rather than bound a second time.
            if (receipts.TryGetValue(correlationId, out var completed))
            {
                if (completed.Caller != caller || completed.Submitted != submitted)
                {
                    throw new UnauthorizedAccessException(
                        "WireGuard completion replay mismatch.");
                }
                return completed.Response;
            }
            // Only the caller that prepared may finalize; an unknown, expired or foreign ID all
            // give the same error.
            if (!pending.TryGetValue(correlationId, out var value) || value.Caller != caller)
            {
                throw new UnauthorizedAccessException(
                    "WireGuard preparation is unavailable.");
            }
            // The bind request must name the prepared device, installation and peer epoch and
            // carry exactly the public key generated for it, compared in fixed time.
            if (submitted.DeviceId != value.Request.DeviceId ||
                submitted.InstallationId != value.Request.InstallationId ||
                submitted.ExpectedPeerEpoch != value.Request.ExpectedPeerEpoch ||
                !FixedKeyEquals(submitted.WireguardPublicKey, value.Key.PublicKey))
            {
                throw new UnauthorizedAccessException("WireGuard completion binding mismatch.");
            }
            // Submitted is pinned before the API call, so if binding or activation throws, the
            // entry stays pending and a retry must send the identical request.
            if (value.Submitted is not null && value.Submitted != submitted)
            {
                throw new UnauthorizedAccessException("WireGuard completion request changed.");
            }
            value.Submitted = submitted;
            var response = await api.BindDeviceWireGuardAsync(submitted, cancellation).ConfigureAwait(false);
            // Only after both the bind and activation succeed is the entry moved from pending to
            // receipts and its private key zeroed.
            await platform.ActivateAsync(
                    value.Request.DeviceId,
                    value.Request.InstallationId,
                    value.Key.PrivateKey,
                    response,
                    cancellation)
                .ConfigureAwait(false);
            pending.Remove(correlationId);
            CryptographicOperations.ZeroMemory(value.Key.PrivateKey);
            receipts.Add(
                correlationId,
                new Receipt(
                    value.Request,
                    caller,
                    submitted,
                    response,
                    now.Add(PendingLifetime)));
            return response;
        }
        finally { gate.Release(); }
    }

    private void Prune(DateTimeOffset now)
    {
        // ToArray snapshots the expired entries so the dictionary can be modified inside the loop.
        foreach (var item in pending.Where(item => item.Value.ExpiresAt <= now).ToArray())
        {
            pending.Remove(item.Key);
            CryptographicOperations.ZeroMemory(item.Value.Key.PrivateKey);
        }
        foreach (var item in receipts.Where(item => item.Value.ExpiresAt <= now).ToArray())
        {
            receipts.Remove(item.Key);
        }
    }

    private static void Validate(
        AccessClientWireGuardPrepareRequest request,
        AccessClientTunnelCaller caller)
    {
        // Rejects empty IDs, a negative epoch or session ID, and a user SID that is null, under 5
        // or over 184 characters, not starting with S-1- or containing whitespace; for example
        // S-1-5-18 passes.
        if (request.CorrelationId == Guid.Empty ||
            request.DeviceId == Guid.Empty ||
            request.InstallationId == Guid.Empty ||
            request.ExpectedPeerEpoch < 0 ||
            caller.WindowsSessionId < 0 ||
            caller.UserSid?.Length is null or < 5 or > 184 ||
            !caller.UserSid.StartsWith("S-1-", StringComparison.Ordinal) ||
            caller.UserSid.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("Invalid client WireGuard preparation scope.");
        }
    }

    private static void ValidateKey(WireGuardKeyMaterial key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The private key must be 32 bytes not all zero, and the public key 44 Base64 characters,
        // which is 43 data characters plus one pad and decodes to 32 bytes.
        if (key.PrivateKey is not { Length: 32 } ||
            key.PrivateKey.All(item => item == 0) ||
            key.PublicKey is not { Length: 44 })
        {
            throw new InvalidDataException("WireGuard key material rejected.");
        }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(key.PublicKey); }
        catch (FormatException error)
        {
            throw new InvalidDataException("WireGuard public key rejected.", error);
        }
        // Re-encoding must reproduce the string exactly, which refuses 32-byte decodes written in
        // a non-canonical form; an all-zero public key is refused too.
        if (bytes.Length != 32 ||
            bytes.All(item => item == 0) ||
            Convert.ToBase64String(bytes) != key.PublicKey)
        {
            throw new InvalidDataException("WireGuard public key rejected.");
        }
    }

    /// <summary>
    /// The length check comes first so the fixed-time comparison runs only on equal-length byte
    /// arrays.
    /// </summary>
    private static bool FixedKeyEquals(string left, string right) =>
        left.Length == right.Length &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));

    private void ThrowIfDisposed()
    {
        if (disposed) throw new ObjectDisposedException(nameof(AccessClientWireGuardProvisioner));
    }

    /// <summary>
    /// The unlocked check lets a repeat Dispose return early, and the re-check under the gate
    /// covers two racing calls. Pending private keys are zeroed, and the semaphore is disposed
    /// after release, so later calls throw ObjectDisposedException when they wait on it.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        gate.Wait();
        try
        {
            if (disposed) return;
            disposed = true;
            foreach (var value in pending.Values) CryptographicOperations.ZeroMemory(value.Key.PrivateKey);
            pending.Clear(); receipts.Clear();
        }
        finally { gate.Release(); gate.Dispose(); }
    }

    /// <summary>
    /// Snapshot of a finished finalize: the caller and exact request a replay must match, and the
    /// response to return.
    /// </summary>
    private sealed record Receipt(
        AccessClientWireGuardPrepareRequest Prepare,
        AccessClientTunnelCaller Caller,
        AccessDeviceWireGuardBindRequest Submitted,
        AccessDeviceWireGuardBindingResponse Response,
        DateTimeOffset ExpiresAt);
    /// <summary>
    /// Holder for a prepared key pair; Submitted is its only settable member and pins the first
    /// bind request that passed the binding checks.
    /// </summary>
    private sealed class Pending
    {
        public Pending(
            AccessClientWireGuardPrepareRequest request,
            AccessClientTunnelCaller caller,
            WireGuardKeyMaterial key,
            DateTimeOffset expiresAt)
        {
            Request = request; Caller = caller; Key = key; ExpiresAt = expiresAt;
        }
        public AccessClientWireGuardPrepareRequest Request { get; }
        public AccessClientTunnelCaller Caller { get; }
        public WireGuardKeyMaterial Key { get; }
        public DateTimeOffset ExpiresAt { get; }
        public AccessDeviceWireGuardBindRequest? Submitted { get; set; }
    }
}
