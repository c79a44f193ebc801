/*
 * Runs access relay sessions in cycles. Each cycle first removes finished session tasks and
 * collects their failures. It then starts deferred sessions whose lease is now free, and finally
 * claims new sessions from the boundary, up to the free capacity. Two dictionaries carry state
 * between cycles: running sessions keyed by session id, and sessions waiting because their id or
 * lease was busy. At most one running session holds any lease. The dictionaries have no locking,
 * so RunCycleAsync and StopAsync need to be called one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public sealed class AccessRelayCoreOrchestrator
{
    private IAccessRelayCoreBoundary boundary;
    /// <summary>
    /// The cap is checked against 1–16 at the start of every cycle rather than in the constructor.
    /// </summary>
    private int maximumConcurrent;
    /// <summary>
    /// Running sessions keyed by session id, with the lease and ticket they were started with.
    /// </summary>
    private readonly Dictionary<Guid, Active> active =
        [];
    /// <summary>
    /// Claimed sessions that could not start because their session id or lease was busy; later
    /// cycles retry them.
    /// </summary>
    private readonly Dictionary<Guid, BoundAccessRelaySession> pending =
        [];
    public AccessRelayCoreOrchestrator(
        IAccessRelayCoreBoundary boundary,
        int maximumConcurrent = 16)
    {
        this.boundary = boundary;
        this.maximumConcurrent = maximumConcurrent;
    }
    public async Task<AccessRelayCycleResult> RunCycleAsync(
        System.DateTimeOffset nowUtc,
        System.Threading.CancellationToken cancellation)
    {
        // Timestamps must be UTC (zero offset), and nothing starts under an out-of-range cap.
        if (nowUtc.Offset != System.TimeSpan.Zero || maximumConcurrent
            is < 1 or > 16)
            throw new ArgumentException(
                "Access relay runtime bounds rejected.");

        var failures = new List<System.Exception>();
        // The list is copied with ToArray because entries are removed inside the loop.
        foreach (var finished in active.Values
            .Where(value => value.Task.IsCompleted)
            .ToArray())
        {
            _ = active.Remove(finished.SessionId);
            try
            {
                // Awaiting a finished task rethrows its fault. Cancellation counts as a normal end
                // only when the caller's token was cancelled; every other exception is reported in
                // the result instead of aborting the cycle.
                await finished.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                cancellation.IsCancellationRequested)
            {
            }
            catch (System.Exception failure)
            {
                failures.Add(failure);
            }
        }

        // The set starts with the leases of sessions still running and grows as sessions start, so
        // one cycle cannot start two sessions on the same lease.
        var activeLeases = active.Values.Select(value => value.LeaseId)
            .ToHashSet();
        var started = 0;
        foreach (var entry in pending.ToArray())
        {
            // A session whose id is still running waits until that earlier run has been removed.
            if (active.ContainsKey(entry.Key))
                continue;
            ValidatedAccessPolicy policy;
            try
            {
                // A waiting session is checked again against nowUtc. If it no longer validates, it
                // is dropped and reported, and the loop moves on.
                policy = AccessRelaySessionProtocol.ValidateBound(
                    entry.Value,
                    nowUtc);
            }
            catch (System.IO.InvalidDataException value)
            {
                _ = pending.Remove(entry.Key);
                failures.Add(value);
                continue;
            }
            // Add returns false when the lease is busy, so the entry stays pending.
            if (!activeLeases.Add(policy.LeaseId))
                continue;
            _ = pending.Remove(entry.Key);
            var work = boundary.RunSessionAsync(entry.Value, cancellation);
            active.Add(
                entry.Key,
                new Active(
                    entry.Key,
                    policy.LeaseId,
                    entry.Value.Session.Ticket,
                    work));
            started++;
            // Reaching the cap ends the cycle without claiming. For example, with a cap of 16 and
            // 15 sessions still running, one pending start fills the last slot.
            if (active.Count == maximumConcurrent)
                return new AccessRelayCycleResult(
                    started,
                    failures.ToArray());
        }
        // Only the free slots are requested. For example, a cap of 16 with 10 running asks for 6.
        var available = maximumConcurrent - active.Count;
        if (available == 0)
            return new AccessRelayCycleResult(
                0,
                failures.ToArray());

        var claimed = await boundary.ClaimAsync(
            nowUtc,
            available,
            cancellation).ConfigureAwait(false);
        if (claimed.Length > available)
            throw new System.IO.InvalidDataException(
                "Access relay Store exceeded the requested claim bound.");
        foreach (var value in claimed)
        {
            // Unlike pending entries, a null claim or one that fails validation throws out of the
            // whole cycle. Sessions already started in this cycle stay in the running set.
            ArgumentNullException.ThrowIfNull(value);
            var policy = AccessRelaySessionProtocol.ValidateBound(
                value,
                nowUtc);
            // "D" expects the hyphenated 36-character form; any other form throws FormatException.
            var sessionId = System.Guid.ParseExact(
                value.Session.SessionId,
                "D");
            var leaseId = System.Guid.ParseExact(
                value.Session.LeaseId,
                "D");
            if (!(policy.LeaseId == leaseId))
                continue;
            // A claim for a busy session or lease is deferred, and a newer claim overwrites an
            // older pending one. The exception is a claim with the same ticket as the running
            // session, which is discarded.
            if (active.ContainsKey(sessionId) || activeLeases.Contains(leaseId))
            {
                if (!active.TryGetValue(sessionId, out var current) ||
                    current.Ticket != value.Session.Ticket)
                    pending[sessionId] = value;
                continue;
            }
            _ = activeLeases.Add(leaseId);
            var work = boundary.RunSessionAsync(value, cancellation);
            active.Add(
                sessionId,
                new Active(
                    sessionId,
                    leaseId,
                    value.Session.Ticket,
                    work));
            started++;
        }
        return new AccessRelayCycleResult(
            started,
            failures.ToArray());
    }
    /// <summary>
    /// Detaches and clears all state first, then waits for every running task and ignores their
    /// failures. Reading Exception marks faulted tasks as observed. The tasks are not cancelled
    /// here; they end on their own or through the token given to RunCycleAsync.
    /// </summary>
    public async Task StopAsync()
    {
        var current = active.Values.Select(value => value.Task).ToArray();
        active.Clear();
        pending.Clear();
        try
        {
            await Task.WhenAll(current).ConfigureAwait(false);
        }
        catch
        {
        }
        foreach (var task in current)
            _ = task.Exception;
    }

    private sealed record Active(
        System.Guid SessionId,
        System.Guid LeaseId,
        string Ticket,
        System.Threading.Tasks.Task Task);
}
