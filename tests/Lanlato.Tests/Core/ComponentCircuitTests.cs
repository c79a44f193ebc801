/*
 * Exercises ComponentCircuit. Consecutive failures up to FailureThreshold move it from Closed to
 * Paused. TryStartProbe admits one probe once the monotonic clock reaches the pause, and progress
 * closes the circuit. Each failed probe doubles the pause until LatchFailedProbes latch it as
 * LatchedDegraded, which only maintenance recovery clears. SupervisorGate wraps a circuit and
 * persists a snapshot at each step, and Restore rebuilds a circuit from a snapshot, refusing
 * inconsistent ones.
 */
using Lanlato.Agent.Core;

namespace Lanlato.Tests.Core;

public sealed class ComponentCircuitTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Monotonic reading paired with T0; the two are moved separately to show which clock each
    /// decision uses.
    /// </summary>
    private static readonly TimeSpan M0 = TimeSpan.FromHours(5);

    /// <summary>Fails a Closed circuit up to the threshold, which pauses it.</summary>
    private static void OpenAt(ComponentCircuit circuit, DateTimeOffset utc, TimeSpan monotonic)
    {
        for (var i = 0; i < ComponentCircuit.FailureThreshold; i++) circuit.Failure(utc, monotonic);
    }

    [Fact]
    public void FailuresOpenTheCircuitAndProgressAfterAProbeClosesIt()
    {
        var circuit = ComponentCircuit.Fresh();
        Assert.Equal(CircuitMode.Closed, circuit.Snapshot.Mode);

        // Two failures leave it Closed and the third pauses it, so these assertions hold for a
        // threshold of three.
        circuit.Failure(T0, M0);
        circuit.Failure(T0, M0);
        Assert.Equal(CircuitMode.Closed, circuit.Snapshot.Mode);
        Assert.Equal(2, circuit.Snapshot.ConsecutiveFailures);

        circuit.Failure(T0, M0);
        var paused = circuit.Snapshot;
        Assert.Equal(CircuitMode.Paused, paused.Mode);
        // The retry time is the failure's wall time plus BasePause.
        Assert.Equal(T0 + ComponentCircuit.BasePause, paused.RetryAfterUtc);

        // The monotonic clock decides: a wall clock already past the retry time does not help,
        // and one still before it does not hold the probe back.
        Assert.False(circuit.TryStartProbe(T0.AddHours(1), M0 + ComponentCircuit.BasePause - TimeSpan.FromSeconds(1)));
        Assert.True(circuit.TryStartProbe(T0, M0 + ComponentCircuit.BasePause));
        Assert.Equal(CircuitMode.Probe, circuit.Snapshot.Mode);
        // Only one probe at a time: a second start during the probe is refused.
        Assert.False(circuit.TryStartProbe(T0, M0 + ComponentCircuit.BasePause));

        // Progress during the probe closes the circuit and clears the failure count, retry time
        // and failed probes.
        circuit.ReportProgress(1, M0 + ComponentCircuit.BasePause);
        var closed = circuit.Snapshot;
        Assert.Equal((CircuitMode.Closed, 0, (DateTimeOffset?)null, 0),
            (closed.Mode, closed.ConsecutiveFailures, closed.RetryAfterUtc, closed.FailedProbesUtc.Length));
        // A stale progress sequence changes nothing.
        circuit.Failure(T0, M0);
        // Sequence 1 was already seen, so the failure count of 1 from the line above stays.
        circuit.ReportProgress(1, M0);
        Assert.Equal(1, circuit.Snapshot.ConsecutiveFailures);
    }

    [Fact]
    public void FailedProbesBackOffThenLatchUntilMaintenance()
    {
        var circuit = ComponentCircuit.Fresh();
        var utc = T0;
        var monotonic = M0;
        OpenAt(circuit, utc, monotonic);
        var expectedPause = ComponentCircuit.BasePause;
        // Each probe starts exactly when its pause ends and then fails. The pause doubles, so the
        // k-th probe waits BasePause times 2^(k-1), and each failure adds one FailedProbesUtc
        // entry.
        for (var probe = 1; probe <= ComponentCircuit.LatchFailedProbes; probe++)
        {
            Assert.Equal(utc + expectedPause, circuit.Snapshot.RetryAfterUtc);
            utc += expectedPause;
            monotonic += expectedPause;
            Assert.True(circuit.TryStartProbe(utc, monotonic));
            circuit.Failure(utc, monotonic);
            Assert.Equal(probe, circuit.Snapshot.FailedProbesUtc.Length);
            expectedPause *= 2;
        }

        var latched = circuit.Snapshot;
        Assert.Equal(CircuitMode.LatchedDegraded, latched.Mode);
        Assert.Null(latched.RetryAfterUtc);
        // Once latched there is no retry time and no probe is admitted even two days later;
        // progress and failures change nothing.
        Assert.False(circuit.TryStartProbe(utc.AddDays(2), monotonic + TimeSpan.FromDays(2)));
        circuit.ReportProgress(10, monotonic);
        circuit.Failure(utc, monotonic);
        Assert.Equal(CircuitMode.LatchedDegraded, circuit.Snapshot.Mode);

        // This call leaves the latch and gives the same state a fresh circuit has.
        circuit.CompleteAuthorizedMaintenanceRecovery(monotonic);
        var fresh = ComponentCircuit.Fresh().Snapshot;
        Assert.Equal((fresh.Mode, fresh.ConsecutiveFailures, fresh.RetryAfterUtc, 0),
            (circuit.Snapshot.Mode, circuit.Snapshot.ConsecutiveFailures, circuit.Snapshot.RetryAfterUtc, circuit.Snapshot.FailedProbesUtc.Length));
    }

    [Fact]
    public void AFlappingComponentLatchesEvenWithProgressBetweenProbes()
    {
        var circuit = ComponentCircuit.Fresh();
        var utc = T0;
        var monotonic = M0;
        long progress = 0;
        // Each cycle fails into Paused, fails one probe, then passes another with new progress
        // that closes the circuit. Waiting MaximumPause covers any pause. The latch is still
        // expected, so failed probes count across the closes.
        for (var cycle = 0; cycle < ComponentCircuit.LatchFailedProbes; cycle++)
        {
            OpenAt(circuit, utc, monotonic);
            utc += ComponentCircuit.MaximumPause;
            monotonic += ComponentCircuit.MaximumPause;
            Assert.True(circuit.TryStartProbe(utc, monotonic));
            circuit.Failure(utc, monotonic);
            // The latching failure ends the cycles before the successful probe.
            if (circuit.Snapshot.Mode == CircuitMode.LatchedDegraded) break;
            utc += ComponentCircuit.MaximumPause;
            monotonic += ComponentCircuit.MaximumPause;
            Assert.True(circuit.TryStartProbe(utc, monotonic));
            circuit.ReportProgress(++progress, monotonic);
            Assert.Equal(CircuitMode.Closed, circuit.Snapshot.Mode);
        }
        Assert.Equal(CircuitMode.LatchedDegraded, circuit.Snapshot.Mode);
    }

    [Fact]
    public void TheGatePersistsEachStepAndRefusesWhilePausedOrLatched()
    {
        var persisted = new List<CircuitSnapshot>();
        var gate = new SupervisorGate(ComponentCircuit.Fresh(), snapshot => { persisted.Add(snapshot); return true; });
        for (var i = 0; i < ComponentCircuit.FailureThreshold; i++)
        {
            Assert.True(gate.TryEnter(T0, M0));
            // Entering again before the attempt completes is refused.
            Assert.False(gate.TryEnter(T0, M0));
            gate.CompleteFailure(T0, M0);
        }
        Assert.Equal(CircuitMode.Paused, gate.State.Mode);
        Assert.False(gate.TryEnter(T0, M0));
        Assert.True(gate.TryEnter(T0 + ComponentCircuit.BasePause, M0 + ComponentCircuit.BasePause));
        // The Probe state is persisted by the time TryEnter returns true.
        Assert.Equal(CircuitMode.Probe, persisted[^1].Mode);
        gate.CompleteSuccess(1, T0, M0 + ComponentCircuit.BasePause);
        Assert.Equal(CircuitMode.Closed, persisted[^1].Mode);

        // A gate that cannot store the probe state does not admit the probe.
        var failing = new SupervisorGate(ComponentCircuit.Restore(new(CircuitMode.Paused, 3, T0, []), T0, M0, true), _ => false);
        Assert.False(failing.TryEnter(T0, M0));
        // Recovery reports true on the first gate, whose persist callback always succeeds.
        Assert.True(gate.CompleteAuthorizedMaintenanceRecovery(M0));
    }

    [Fact]
    public void RestoreRebuildsPausesAndRefusesInconsistentSnapshots()
    {
        // A retry time far in the future (a clock set back) is clamped to one maximal pause.
        var restored = ComponentCircuit.Restore(new(CircuitMode.Paused, 3, T0.AddDays(30), []), T0, M0, genesis: true);
        // Measured from M0, the probe waits exactly MaximumPause; one second less is refused.
        Assert.False(restored.TryStartProbe(T0, M0 + ComponentCircuit.MaximumPause - TimeSpan.FromSeconds(1)));
        Assert.True(restored.TryStartProbe(T0, M0 + ComponentCircuit.MaximumPause));

        // A probe whose outcome a previous process never recorded counts as failed.
        var probe = ComponentCircuit.Restore(new(CircuitMode.Probe, 3, null, [T0.AddMinutes(-5)]), T0, M0, genesis: true);
        // The one recorded failed probe plus the unrecorded one make two, and the circuit returns
        // to Paused.
        Assert.Equal(CircuitMode.Paused, probe.Snapshot.Mode);
        Assert.Equal(2, probe.Snapshot.FailedProbesUtc.Length);

        // Refused snapshots: Paused with no retry time, Closed already at three failures, a
        // negative count, an undefined mode, and a latched snapshot whose two probe times run
        // backwards.
        Assert.Throws<InvalidDataException>(() => ComponentCircuit.Restore(new(CircuitMode.Paused, 3, null, []), T0, M0, true));
        Assert.Throws<InvalidDataException>(() => ComponentCircuit.Restore(new(CircuitMode.Closed, 3, null, []), T0, M0, true));
        Assert.Throws<InvalidDataException>(() => ComponentCircuit.Restore(new(CircuitMode.Closed, -1, null, []), T0, M0, true));
        Assert.Throws<InvalidDataException>(() => ComponentCircuit.Restore(new((CircuitMode)9, 0, null, []), T0, M0, true));
        Assert.Throws<InvalidDataException>(() => ComponentCircuit.Restore(new(CircuitMode.LatchedDegraded, 5, null, [T0, T0.AddMinutes(-1)]), T0, M0, true));
    }
}
