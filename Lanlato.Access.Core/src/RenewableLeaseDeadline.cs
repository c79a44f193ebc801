/*
 * Watches a lease locally and cancels Token when it runs out. It uses two clocks: a monotonic
 * deadline measured from construction, and the wall-clock expiresAt. The deadline is capped at
 * five minutes and, for non-continuous grants, at the grant's remaining budget, so the token fires
 * if renewals stop. TryAdvanceConfirmed extends the lease, while Cancel or Dispose end it early.
 * Once terminal is set it is never cleared; state changes happen under gate, and the token is
 * cancelled only after the lock is released.
 */
using System.Threading;

namespace Lanlato.Access.Core;

/// <summary>
/// Local, test-injectable device-level watchdog. It cancels only this transport
/// cancellation source; it knows nothing about home-site health or invokes RDP API-only fallback.
/// </summary>
public sealed class RenewableLeaseDeadline : IDisposable
{
    readonly Guid leaseId;
    readonly DateTimeOffset grantExpiresAt;
    readonly TimeProvider time;
    /// <summary>
    /// Monotonic timestamp taken at construction; deadline and elapsed times are measured from it.
    /// </summary>
    readonly long origin;
    readonly TimeSpan? grantBudget;
    readonly ITimer timer;
    readonly CancellationTokenSource lifetime = new();
    readonly object gate = new();
    DateTimeOffset expiresAt;
    /// <summary>
    /// Elapsed time since origin at which the watchdog fires.
    /// </summary>
    TimeSpan deadline;
    int epoch;
    bool terminal;
    bool disposed;

    public RenewableLeaseDeadline(
        Guid leaseId,
        int epoch,
        DateTimeOffset expiresAt,
        DateTimeOffset grantExpiresAt,
        TimeProvider? timeProvider = null)
    {
        time = timeProvider ?? TimeProvider.System;
        var now = time.GetUtcNow();
        // The lease must end within six minutes, and the grant no earlier than the lease; a
        // non-continuous grant must end within 30 minutes, and both times must be UTC.
        if (leaseId == Guid.Empty || epoch < 1
            || expiresAt.Offset != TimeSpan.Zero || grantExpiresAt.Offset != TimeSpan.Zero
            || expiresAt <= now || expiresAt > now.AddMinutes(6)
            || grantExpiresAt < expiresAt
            || (grantExpiresAt != AccessGrantDuration.ContinuousExpiry && grantExpiresAt > now.AddMinutes(30)))
        {
            throw new ArgumentException("Lease watchdog bounds rejected.");
        }
        this.leaseId = leaseId;
        this.epoch = epoch;
        this.expiresAt = expiresAt;
        this.grantExpiresAt = grantExpiresAt;
        origin = time.GetTimestamp();
        grantBudget = grantExpiresAt == AccessGrantDuration.ContinuousExpiry
            ? null : grantExpiresAt - now;
        // For example, a lease expiring in 6 minutes gives a 5-minute deadline.
        deadline = Min(expiresAt - now, TimeSpan.FromMinutes(5));
        // Created disarmed and armed only after assignment, so the callback never runs before the
        // timer field is set.
        timer = time.CreateTimer(_ => CheckDeadline(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        timer.Change(deadline, Timeout.InfiniteTimeSpan);
    }

    public CancellationToken Token => lifetime.Token;
    public DateTimeOffset ExpiresAt { get { lock (gate) return expiresAt; } }
    public int Epoch { get { lock (gate) return epoch; } }

    /// <summary>
    /// Adopts only a response the caller has already parsed and validated. The epoch must advance by
    /// exactly one, both times must already have passed strict response validation, and renewal is capped
    /// absolutely. Call inside an existing live-session failure critical section before enforcement.
    /// </summary>
    public bool TryAdvanceConfirmed(Guid confirmedLeaseId, int expectedEpoch, int newEpoch, DateTimeOffset confirmedExpiry)
    {
        bool cancel = false;
        bool advanced = false;
        lock (gate)
        {
            if (disposed || terminal) return false;
            var elapsed = time.GetElapsedTime(origin);
            // An expired lease is not revived: it becomes terminal and the token is cancelled even
            // though a renewal arrived.
            if (elapsed >= deadline || time.GetUtcNow() >= expiresAt)
            {
                terminal = cancel = true;
            }
            else if (confirmedLeaseId == leaseId && confirmedExpiry.Offset == TimeSpan.Zero)
            {
                // A replay of a renewal already adopted (same epoch and expiry, older expected
                // epoch) reports success without changing anything.
                if (newEpoch == epoch && expectedEpoch < epoch && confirmedExpiry == expiresAt)
                    return true;
                var now = time.GetUtcNow();
                if (expectedEpoch == epoch && newEpoch > epoch && confirmedExpiry > expiresAt
                    && confirmedExpiry <= grantExpiresAt && confirmedExpiry <= now.AddMinutes(6))
                {
                    // For example, with 4 min elapsed, a confirmed expiry 6 min from now and a 20
                    // min budget, the result is min(6, 5, 16) = 5 min, so the deadline becomes 9
                    // min after origin.
                    var advancedDeadline = Min(confirmedExpiry - now, TimeSpan.FromMinutes(5));
                    if (grantBudget is TimeSpan budget) advancedDeadline = Min(advancedDeadline, budget - elapsed);
                    // A non-positive value means the grant budget is spent; the renewal is refused
                    // and the timer keeps its current schedule.
                    if (advancedDeadline > TimeSpan.Zero)
                    {
                        epoch = newEpoch;
                        expiresAt = confirmedExpiry;
                        deadline = elapsed + advancedDeadline;
                        timer.Change(advancedDeadline, Timeout.InfiniteTimeSpan);
                        advanced = true;
                    }
                }
            }
        }
        // Cancelled outside the lock, so registered token callbacks never run while gate is held.
        if (cancel) CancelLifetime();
        return advanced;
    }

    void CheckDeadline()
    {
        lock (gate)
        {
            if (disposed || terminal) return;
            // A callback that fires before the deadline is rearmed for the remainder, unless the
            // wall-clock expiry has already passed.
            var remaining = deadline - time.GetElapsedTime(origin);
            if (remaining > TimeSpan.Zero && time.GetUtcNow() < expiresAt)
            {
                timer.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
            terminal = true;
        }
        CancelLifetime();
    }

    static TimeSpan Min(TimeSpan first, TimeSpan second) => first <= second ? first : second;

    /// <summary>
    /// Swallows ObjectDisposedException in case the source has already been disposed.
    /// </summary>
    void CancelLifetime()
    {
        try { lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Cancel()
    {
        lock (gate)
        {
            if (disposed || terminal) return;
            terminal = true;
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        CancelLifetime();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // Setting terminal stops the timer callback and the other methods from acting; the
            // token is cancelled before disposal so waiters still observe cancellation.
            disposed = terminal = true;
            timer.Dispose();
        }
        CancelLifetime();
        lifetime.Dispose();
    }
}
