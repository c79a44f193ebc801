/*
 * Limits worker launches to a fixed catalogue and lets only one run at a time behind a circuit
 * breaker. SupervisorCatalog validates definitions at construction and re-checks arguments, root
 * placement and the executable hash on every Resolve. SupervisorGate holds one slot: TryEnter
 * claims it and persists the circuit state, then CompleteSuccess or CompleteFailure reports the
 * outcome, persists again and frees the slot.
 */
namespace Lanlato.Agent.Core;

public enum CircuitMode { Closed, Paused, Probe, LatchedDegraded }

public sealed record WorkerLaunch(
    string Operation,
    string Executable,
    string[] Arguments,
    ulong MemoryLimitBytes,
    uint ActiveProcessLimit,
    TimeSpan Deadline);

/// <summary>Closed catalogue. Requests can select an operation, never a command line or path.</summary>
public sealed class SupervisorCatalog
{
    private readonly string root;
    private readonly Dictionary<string, WorkerDefinition> definitions;

    public SupervisorCatalog(string protectedRoot, IEnumerable<WorkerDefinition> definitions)
    {
        if (!Path.IsPathFullyQualified(protectedRoot) || !Directory.Exists(protectedRoot))
            throw new ArgumentException("Existing absolute worker root required.", nameof(protectedRoot));
        // The trailing separator makes the prefix check match whole directories: with root C:\w\ a
        // worker at C:\w2\x.exe fails, though it would pass a bare C:\w prefix.
        root = Path.GetFullPath(protectedRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Keyed by operation with ordinal comparison, so lookups are case-sensitive, and duplicate
        // operations make ToDictionary throw.
        this.definitions = definitions.ToDictionary(d => d.Operation, StringComparer.Ordinal);
        // Allows between 1 and 32 operations, each 1 to 64 characters long and made only of a-z,
        // '.' and '_', so digits and uppercase letters are rejected.
        if (this.definitions.Count == 0 || this.definitions.Count > 32 || this.definitions.Keys.Any(k =>
                k.Length is < 1 or > 64 || k.Any(c => c is (< 'a' or > 'z') and not '.' and not '_')))
            throw new ArgumentException("Invalid fixed worker catalogue.");
        foreach (var definition in this.definitions.Values) ValidateDefinition(definition);
    }

    public WorkerLaunch Resolve(string operation, IReadOnlyList<string> arguments)
    {
        if (!definitions.TryGetValue(operation, out var definition))
            throw new UnauthorizedAccessException("Operation is not in the fixed catalogue.");
        // The argument budget allows at most MaxArguments entries, each non-null, at most 4096
        // characters long and free of NUL and double quotes.
        if (arguments.Count > definition.MaxArguments || arguments.Any(a => a is null || a.Length > 4096 || a.Contains('\0') || a.Contains('"')))
            throw new InvalidDataException("Worker argument budget rejected.");
        var executable = Path.GetFullPath(definition.Executable);
        // The hash is recomputed on every call, so a file replaced after construction is refused;
        // ToHexString returns uppercase, so the comparison ignores case.
        if (!executable.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(executable) ||
            !string.Equals(Hash(executable), definition.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Worker executable is outside the protected signed catalogue.");
        return new WorkerLaunch(operation, executable, arguments.ToArray(), definition.MemoryLimitBytes, definition.ActiveProcessLimit, definition.Deadline);
    }

    private void ValidateDefinition(WorkerDefinition definition)
    {
        // Accepted ranges: 0 to 16 arguments, 16 MiB to 512 MiB of memory, 1 or 2 active
        // processes, a deadline above zero and at most 30 minutes, 64 hex digits of SHA-256 and a
        // fully qualified path.
        if (definition.MaxArguments is < 0 or > 16 ||
            definition.MemoryLimitBytes is < 16 * 1024 * 1024 or > 512UL * 1024 * 1024 ||
            definition.ActiveProcessLimit is < 1 or > 2 ||
            definition.Deadline <= TimeSpan.Zero || definition.Deadline > TimeSpan.FromMinutes(30) ||
            definition.Sha256.Length != 64 || definition.Sha256.Any(c => !Uri.IsHexDigit(c)) ||
            !Path.IsPathFullyQualified(definition.Executable))
            throw new ArgumentException("Invalid worker definition.");
        if (!Path.GetFullPath(definition.Executable).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Worker executable must stay below protected root.");
    }

    static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}

/// <summary>Allows one worker at a time and persists circuit states.</summary>
public sealed class SupervisorGate
{
    private readonly ComponentCircuit circuit;
    private readonly Func<CircuitSnapshot, bool> persist;
    /// <summary>
    /// 0 when the slot is free and 1 while a worker or a maintenance recovery holds it.
    /// </summary>
    private int active;

    public SupervisorGate(ComponentCircuit circuit, Func<CircuitSnapshot, bool> persist)
    {
        this.circuit = circuit ?? throw new ArgumentNullException(nameof(circuit));
        this.persist = persist ?? throw new ArgumentNullException(nameof(persist));
    }

    public CircuitSnapshot State => circuit.Snapshot;

    public bool TryEnter(DateTimeOffset utc, TimeSpan monotonic)
    {
        // Claims the slot atomically, so a second caller gets false instead of waiting.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return false;
        var snapshot = circuit.Snapshot;
        if (snapshot.Mode == CircuitMode.LatchedDegraded)
        { Volatile.Write(ref active, 0); return false; }
        // A paused circuit admits work only as a probe, and only if the probe state is persisted;
        // the Closed and Probe modes just persist the current snapshot.
        if (snapshot.Mode == CircuitMode.Paused)
        {
            if (!circuit.TryStartProbe(utc, monotonic) || !persist(circuit.Snapshot))
            { Volatile.Write(ref active, 0); return false; }
        }
        else if (!persist(snapshot))
        {
            Volatile.Write(ref active, 0);
            return false;
        }
        // On true the slot stays held until CompleteSuccess or CompleteFailure frees it.
        return true;
    }

    public void CompleteSuccess(long progressSequence, DateTimeOffset utc, TimeSpan monotonic)
    {
        EnsureActive();
        // The finally frees the slot even when persistence fails and the IOException propagates.
        try
        {
            circuit.ReportProgress(progressSequence, monotonic);
            if (!persist(circuit.Snapshot)) throw new IOException("Circuit persistence failed.");
        }
        finally { Volatile.Write(ref active, 0); }
    }

    public void CompleteFailure(DateTimeOffset utc, TimeSpan monotonic)
    {
        EnsureActive();
        try
        {
            circuit.Failure(utc, monotonic);
            if (!persist(circuit.Snapshot)) throw new IOException("Circuit persistence failed.");
        }
        finally { Volatile.Write(ref active, 0); }
    }

    /// <summary>
    /// Claims the slot itself, so it returns false while a worker is running; a circuit that is
    /// already Closed returns true without persisting.
    /// </summary>
    public bool CompleteAuthorizedMaintenanceRecovery(TimeSpan monotonic)
    {
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return false;
        try
        {
            if (circuit.Snapshot.Mode == CircuitMode.Closed) return true;
            circuit.CompleteAuthorizedMaintenanceRecovery(monotonic);
            if (!persist(circuit.Snapshot)) throw new IOException("Circuit persistence failed.");
            return true;
        }
        finally { Volatile.Write(ref active, 0); }
    }

    private void EnsureActive()
    {
        if (Volatile.Read(ref active) != 1) throw new InvalidOperationException("No worker lease.");
    }
}
