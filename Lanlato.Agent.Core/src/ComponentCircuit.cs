namespace Lanlato.Agent.Core;

/// <summary>
/// The persisted state of one ComponentCircuit. RetryAfterUtc is set only while Paused;
/// FailedProbesUtc lists, oldest first, the failed probes of the last ComponentCircuit.ProbeWindow.
/// Default JSON names, so CircuitBootstrap can round-trip it.
/// </summary>
public sealed record CircuitSnapshot(
    CircuitMode Mode,
    int ConsecutiveFailures,
    DateTimeOffset? RetryAfterUtc,
    DateTimeOffset[] FailedProbesUtc);

/// <summary>
/// Restart circuit for one supervised component.
/// <list type="bullet">
/// <item>Closed: restarts are allowed. Each failure counts; the FailureThreshold-th consecutive
/// failure pauses the circuit.</item>
/// <item>Paused: nothing runs until the retry time, then TryStartProbe admits one probe. The pause
/// is BasePause doubled for each failed probe in the window, at most MaximumPause.</item>
/// <item>Probe: progress closes the circuit; a failure is a failed probe and pauses it again.</item>
/// <item>LatchedDegraded: reached when LatchFailedProbes probes fail within ProbeWindow (progress in
/// between does not clear them, so a flapping component latches too). Only an authorized
/// maintenance recovery leaves it.</item>
/// </list>
/// The retry time is kept twice: RetryAfterUtc is persisted, and a monotonic deadline decides,
/// so a wall-clock change while running neither shortens nor stretches a pause.
/// </summary>
public sealed class ComponentCircuit
{
    public const int FailureThreshold = 3;
    public const int LatchFailedProbes = 3;
    public static readonly TimeSpan BasePause = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaximumPause = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan ProbeWindow = TimeSpan.FromHours(24);

    private CircuitMode mode;
    private int consecutiveFailures;
    private DateTimeOffset? retryAfterUtc;
    private TimeSpan retryAfterMonotonic;
    private readonly List<DateTimeOffset> failedProbesUtc = [];
    private long lastProgressSequence;

    private ComponentCircuit() { }

    public static ComponentCircuit Fresh() => new();

    /// <summary>
    /// Rebuilds a circuit from a persisted snapshot, refusing an inconsistent one. A pause keeps
    /// its remaining time measured on the wall clock, clamped to 0..MaximumPause, so a clock set
    /// back cannot hold a component paused for longer than one maximal pause. With genesis (the
    /// snapshot comes from an earlier process), a Probe whose outcome was never recorded counts as
    /// a failed probe at utc.
    /// </summary>
    public static ComponentCircuit Restore(CircuitSnapshot snapshot, DateTimeOffset utc, TimeSpan monotonic, bool genesis)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        RequireUtc(utc);
        var probes = snapshot.FailedProbesUtc ?? throw new InvalidDataException("Circuit probe history missing.");
        var consistent = Enum.IsDefined(snapshot.Mode) &&
            snapshot.ConsecutiveFailures >= 0 &&
            probes.Length <= LatchFailedProbes &&
            probes.All(value => value.Offset == TimeSpan.Zero) &&
            probes.Zip(probes.Skip(1)).All(pair => pair.First <= pair.Second) &&
            (snapshot.RetryAfterUtc is null) == (snapshot.Mode != CircuitMode.Paused) &&
            (snapshot.RetryAfterUtc is not { } retry || retry.Offset == TimeSpan.Zero) &&
            (snapshot.Mode != CircuitMode.Closed || snapshot.ConsecutiveFailures < FailureThreshold);
        if (!consistent) throw new InvalidDataException("Circuit snapshot rejected.");
        var circuit = new ComponentCircuit
        {
            mode = snapshot.Mode,
            consecutiveFailures = snapshot.ConsecutiveFailures,
            retryAfterUtc = snapshot.RetryAfterUtc,
        };
        circuit.failedProbesUtc.AddRange(probes);
        if (circuit.mode == CircuitMode.Paused)
        {
            var remaining = snapshot.RetryAfterUtc!.Value - utc;
            circuit.retryAfterMonotonic = monotonic + Clamp(remaining, TimeSpan.Zero, MaximumPause);
        }
        if (genesis && circuit.mode == CircuitMode.Probe) circuit.Failure(utc, monotonic);
        return circuit;
    }

    public CircuitSnapshot Snapshot => new(mode, consecutiveFailures, retryAfterUtc, failedProbesUtc.ToArray());

    /// <summary>Paused → Probe once the retry time has come (monotonic); false in every other case.</summary>
    public bool TryStartProbe(DateTimeOffset utc, TimeSpan monotonic)
    {
        if (mode != CircuitMode.Paused || monotonic < retryAfterMonotonic) return false;
        mode = CircuitMode.Probe;
        retryAfterUtc = null;
        return true;
    }

    /// <summary>
    /// Progress from Closed or Probe closes the circuit and clears the failure count. A sequence
    /// not above the last one seen by this instance is stale and changes nothing, as is progress
    /// while Paused or LatchedDegraded (nothing was admitted to make it).
    /// </summary>
    public void ReportProgress(long progressSequence, TimeSpan monotonic)
    {
        if (progressSequence <= lastProgressSequence) return;
        lastProgressSequence = progressSequence;
        if (mode is not (CircuitMode.Closed or CircuitMode.Probe)) return;
        mode = CircuitMode.Closed;
        consecutiveFailures = 0;
        retryAfterUtc = null;
    }

    /// <summary>Counts a failure: see the class summary for where it leads. LatchedDegraded stays latched.</summary>
    public void Failure(DateTimeOffset utc, TimeSpan monotonic)
    {
        RequireUtc(utc);
        if (mode == CircuitMode.LatchedDegraded) return;
        consecutiveFailures++;
        // Probes stamped after utc (a clock set back) are kept, so a clock change cannot clear them.
        failedProbesUtc.RemoveAll(value => value <= utc - ProbeWindow);
        if (mode == CircuitMode.Probe)
        {
            failedProbesUtc.Add(utc);
            failedProbesUtc.Sort();
            if (failedProbesUtc.Count >= LatchFailedProbes)
            {
                mode = CircuitMode.LatchedDegraded;
                retryAfterUtc = null;
                return;
            }
        }
        else if (mode == CircuitMode.Closed && consecutiveFailures < FailureThreshold)
        {
            return;
        }
        // Closed at the threshold, a failed probe, or a failure reported while already Paused:
        // (re)start the pause from now.
        var pause = BasePause * Math.Pow(2, failedProbesUtc.Count);
        if (pause > MaximumPause) pause = MaximumPause;
        mode = CircuitMode.Paused;
        retryAfterUtc = utc + pause;
        retryAfterMonotonic = monotonic + pause;
    }

    /// <summary>An authorized maintenance recovery resets the circuit to Fresh, from any mode.</summary>
    public void CompleteAuthorizedMaintenanceRecovery(TimeSpan monotonic)
    {
        mode = CircuitMode.Closed;
        consecutiveFailures = 0;
        retryAfterUtc = null;
        failedProbesUtc.Clear();
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan minimum, TimeSpan maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;

    private static void RequireUtc(DateTimeOffset utc)
    {
        if (utc.Offset != TimeSpan.Zero) throw new ArgumentException("UTC required.", nameof(utc));
    }
}
