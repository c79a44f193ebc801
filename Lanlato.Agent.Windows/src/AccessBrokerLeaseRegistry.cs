/*
 * Keeps lease bindings in memory until an interactive connection claims each one once. Register
 * validates a binding against the injected clock and stores it by lease ID. AuthorizeAndConsume
 * checks a connect request against that binding and removes it, and Revoke drops one by ID. One
 * lock guards the dictionary. Register, AuthorizeAndConsume and Count prune expired entries first.
 */
using Lanlato.Access.Core;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Holds the cloud-authorised RDP handoff until the interactive client proves its own identity.
/// Entries are removed on authorisation or on an explicit cloud revocation, so replay cannot
/// obtain a second filter pair without a new bound handoff.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccessBrokerLeaseRegistry
{
    /// <summary>
    /// Register rejects a binding that expires more than five minutes after the current clock
    /// reading.
    /// </summary>
    public static readonly TimeSpan MaximumHandoffLifetime = TimeSpan.FromMinutes(5);
    private readonly object sync = new();
    private readonly Dictionary<Guid, AccessBrokerLeaseBinding> leases = new();
    private readonly Func<DateTimeOffset> clock;
    private readonly int maximumEntries;

    public AccessBrokerLeaseRegistry(Func<DateTimeOffset>? utcNow = null, int capacity = 128)
    {
        clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Capacity must lie between 1 and 1024. The clock defaults to DateTimeOffset.UtcNow.
        if (capacity is < 1 or > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        maximumEntries = capacity;
    }

    public void Register(AccessBrokerLeaseBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var now = clock();
        ValidateClock(now);
        ValidateBinding(binding, now);
        lock (sync)
        {
            // Pruning before the capacity check lets expired entries free their slots.
            PruneExpired(now);
            if (leases.TryGetValue(binding.LeaseId, out var existing))
            {
                // An identical re-registration returns quietly. A different binding under the same
                // lease ID throws.
                if (existing != binding)
                {
                    throw new InvalidDataException("Access broker lease identity conflict.");
                }
                return;
            }
            if (leases.Count >= maximumEntries)
            {
                // When every slot holds a live entry, new leases fail until one is consumed,
                // revoked or expires.
                throw new IOException("Access broker lease capacity reached.");
            }
            leases.Add(binding.LeaseId, binding);
        }
    }

    public AccessBrokerAuthorizedRequest AuthorizeAndConsume(
        AccessBrokerConnectRequest request,
        VerifiedInteractivePipePeer peer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(peer);
        var now = clock();
        ValidateClock(now);
        lock (sync)
        {
            PruneExpired(now);
            if (!leases.TryGetValue(request.LeaseId, out var binding))
            {
                throw new UnauthorizedAccessException("Access broker lease is unavailable.");
            }
            // Authorize runs before removal, so a request it rejects by throwing leaves the lease
            // in place. Only a successful authorization consumes it.
            var authorized = AccessBrokerProtocol.Authorize(request, binding, peer, now);
            if (!leases.Remove(request.LeaseId))
            {
                throw new InvalidOperationException("Access broker lease consumption failed.");
            }
            return authorized;
        }
    }

    public bool Revoke(Guid leaseId)
    {
        // Empty IDs are never stored, so they return false without taking the lock.
        if (leaseId == Guid.Empty)
        {
            return false;
        }
        lock (sync)
        {
            return leases.Remove(leaseId);
        }
    }

    public int Count
    {
        get
        {
            // Pruning here means the count covers only entries still unexpired at the current
            // reading.
            var now = clock(); ValidateClock(now);
            lock (sync) { PruneExpired(now); return leases.Count; }
        }
    }

    private static void ValidateClock(DateTimeOffset now)
    {
        // Only a zero-offset clock is accepted, which matches the zero-offset ExpiresAt that
        // bindings must carry.
        if (now.Offset != TimeSpan.Zero)
        {
            throw new InvalidOperationException("Access broker clock must be UTC.");
        }
    }

    private static void ValidateBinding(AccessBrokerLeaseBinding binding, DateTimeOffset now)
    {
        static void Throw()
            => throw new InvalidDataException("Access broker lease handoff rejected.");
        // Example: with now at 12:00:00Z, an expiry of 12:05:00Z passes and 12:05:01Z fails. Any
        // expiry at or before now also fails.
        if (binding.ResourceId == Guid.Empty
            || binding.RequestId == Guid.Empty
            || binding.GrantId == Guid.Empty
            || binding.LeaseId == Guid.Empty
            || binding.WindowsSessionId <= 0
            || binding.ExpiresAt.Offset != TimeSpan.Zero
            || binding.ExpiresAt <= now
            || binding.ExpiresAt - now > MaximumHandoffLifetime
            || string.IsNullOrWhiteSpace(binding.SubjectSid)
            || binding.RdpEndpoint is null)
        {
            Throw();
        }
    }

    private void PruneExpired(DateTimeOffset now)
    {
        // Keys are copied to an array first because the dictionary cannot change while it is being
        // enumerated.
        foreach (var key in leases.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray())
        {
            _ = leases.Remove(key);
        }
    }
}
