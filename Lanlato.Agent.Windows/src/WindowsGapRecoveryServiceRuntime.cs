/*
 * Drives the Windows side of a gap recovery. It publishes a maintenance lease file beside the
 * Supervisor health file, waits for the health JSON to acknowledge that exact lease, stops and
 * starts the two allowed worker services through the Service Control Manager, waits for heartbeats
 * and closed circuits, and finally renames the lease aside. Every path is resolved once at
 * construction and must lie below a protected data root with no reparse point above it. Progress
 * stages are written under the recovery id captured in PublishLeaseAsync.
 * WaitForFreshHealthyHeartbeatAsync needs StartAsync to have run for the same service on this
 * instance first.
 */
namespace Lanlato.Agent.Windows;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class WindowsGapRecoveryServiceRuntime : IGapRecoveryServiceRuntime
{
    /// <summary>
    /// Only these two names may be passed to the SCM methods or counted when checking circuits;
    /// every membership test against them is ordinal, so case matters.
    /// </summary>
    private static readonly string[] AllowedServices = ["LanlatoCollector", "LanlatoStore"];
    /// <summary>
    /// Lease reads and writes reject JSON members the lease type does not map and enforce required
    /// constructor parameters, so a lease with extra or absent fields fails to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
    };
    /// <summary>
    /// All four are full paths checked to be under dataRoot in the constructor; later methods use
    /// them without checking again.
    /// </summary>
    private readonly string dataRoot, supervisorHealthPath, leasePath, progressPath;
    private readonly IReadOnlyDictionary<string, string> heartbeats;
    /// <summary>
    /// Set by PublishLeaseAsync; while it is still Guid.Empty the circuit check writes no progress.
    /// </summary>
    private Guid activeRecoveryId;
    /// <summary>
    /// Per-service time recorded by StartAsync, handed to the heartbeat check as the restart time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> starts = new(StringComparer.Ordinal);

    // The Supervisor reads the lease beside its health file.
    public static string LeasePath(string supervisorHealthPath) =>
        Path.Combine(Path.GetDirectoryName(supervisorHealthPath)!, "gap-recovery-maintenance.json");

    /// <summary>
    /// Throws before any file is read if not on Windows, if the root is not an existing absolute
    /// directory, or if any derived path escapes it. The heartbeat map must hold exactly the
    /// Collector and Store keys: a map with those two plus a third fails the count check, and one
    /// with a differently cased key fails the ordinal membership check.
    /// </summary>
    public WindowsGapRecoveryServiceRuntime(string protectedDataRoot, string supervisorHealthPath,
        IReadOnlyDictionary<string, string> workerHeartbeats)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows is required.");
        dataRoot = RequireProtectedRoot(protectedDataRoot);
        // mustExist is false for every path here, so the files may be absent at startup, but their
        // parent directories must already exist.
        this.supervisorHealthPath = RequireBelowRoot(dataRoot, supervisorHealthPath, mustExist: false);
        leasePath = RequireBelowRoot(dataRoot, LeasePath(this.supervisorHealthPath), mustExist: false);
        progressPath = RequireBelowRoot(dataRoot, Path.Combine(Path.GetDirectoryName(this.supervisorHealthPath)!,
                "gap-recovery-progress.json"), mustExist: false);
        if (workerHeartbeats.Count != 2 ||
            AllowedServices.Any(name => !workerHeartbeats.ContainsKey(name)) ||
            workerHeartbeats.Keys.Any(name => !AllowedServices.Contains(name, StringComparer.Ordinal)))
            throw new ArgumentException("Exact Collector/Store heartbeat map required.", nameof(workerHeartbeats));
        // Builds a new ordinal dictionary of normalized paths, so later lookups by service name do
        // not depend on the caller's map or comparer.
        heartbeats = workerHeartbeats.ToDictionary(
            static pair => pair.Key,
            pair => RequireBelowRoot(dataRoot, pair.Value, mustExist: false),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Records the lease id before anything else, so later circuit checks can report progress even
    /// if publishing fails. The new lease is validated against its own id and hash, then any lease
    /// already on disk decides the outcome: an unexpired one must be identical, which makes a
    /// repeated publish a no-op, while an expired one is renamed aside before the new one is
    /// written.
    /// </summary>
    public async Task PublishLeaseAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation)
    {
        activeRecoveryId = lease.RecoveryId;
        await RecordProgressAsync(lease.RecoveryId, "lease_publish_start", cancellation);
        GapRecoveryMaintenanceLeasePolicy.Validate(lease, DateTimeOffset.UtcNow, lease.RecoveryId, lease.AuthorizationSha256);
        if (File.Exists(leasePath))
        {
            var existing = ReadLease(leasePath);
            var now = DateTimeOffset.UtcNow;
            GapRecoveryMaintenanceLeasePolicy.ValidateHistorical(existing);
            // A still-live lease is validated as if it were the requested one, using the new
            // lease's id and hash, and must then match field by field.
            if (now < existing.ExpiresAtUtc)
            {
                GapRecoveryMaintenanceLeasePolicy.Validate(existing, now, lease.RecoveryId, lease.AuthorizationSha256);
                if (!SameLease(existing, lease)) throw new InvalidOperationException("A different recovery lease already exists.");
                return;
            }
            // The archive name carries the expired lease's id in N format; overwrite false makes a
            // second archive with the same id throw instead of replacing the first.
            var archive = leasePath + ".expired-" + existing.RecoveryId.ToString("N");
            File.Move(leasePath, archive, overwrite: false);
            await RecordProgressAsync(lease.RecoveryId, "expired_lease_archived", cancellation);
        }
        // Serialized size must be 1 to 4096 bytes, the same bound ReadLease enforces, so anything
        // written here can be read back.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(lease, JsonOptions);
        if (bytes.Length is < 1 or > 4096) throw new InvalidDataException("Maintenance lease exceeds bounds.");
        // The pending name is per recovery id and opened with CreateNew; the finally block deletes
        // it on every exit, including after a failed open or write.
        var temporary = leasePath + "." + lease.RecoveryId.ToString("N") + ".pending";
        try
        {
            // Write-through plus Flush(flushToDisk: true) puts the full content on disk before the
            // rename, so the final name only appears once the bytes are complete.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             bufferSize: 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellation);
                stream.Flush(flushToDisk: true);
            }
            // overwrite false means a lease that appeared since the existence check makes the move
            // throw rather than be replaced.
            File.Move(temporary, leasePath, overwrite: false);
            await RecordProgressAsync(lease.RecoveryId, "lease_published", cancellation);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }

    /// <summary>
    /// Polls the Supervisor health file every 250 ms for up to 60 seconds until it reports this
    /// lease as acknowledged, then throws TimeoutException. Each change of non-ok status is
    /// recorded once: timestamp_stale, timestamp_stale, not_acknowledged writes two stages, not
    /// three.
    /// </summary>
    public async Task WaitForLeaseAcknowledgementAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation)
    {
        await RecordProgressAsync(lease.RecoveryId, "lease_ack_wait", cancellation);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        string? lastStatus = null;
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellation.ThrowIfCancellationRequested();
            var status = SupervisorAcknowledgementStatus(supervisorHealthPath, lease, DateTimeOffset.UtcNow);
            if (status == "ok")
            {
                await RecordProgressAsync(lease.RecoveryId, "lease_acknowledged", cancellation);
                return;
            }
            if (!StringComparer.Ordinal.Equals(status, lastStatus))
            {
                await RecordProgressAsync(lease.RecoveryId, "lease_ack_wait_" + status, cancellation);
                lastStatus = status;
            }
            await Task.Delay(250, cancellation);
        }
        throw new TimeoutException("Supervisor did not acknowledge the gap recovery maintenance lease.");
    }

    /// <summary>
    /// Each call writes one JSON object with the current UTC time, the recovery id and the stage
    /// name to progressPath through AtomicTextFile.
    /// </summary>
    private Task RecordProgressAsync(Guid recoveryId, string stage, CancellationToken cancellation) =>
        AtomicTextFile.WriteAsync(progressPath, JsonSerializer.Serialize(new
        {
            timestamp_utc = DateTimeOffset.UtcNow,
            recovery_id = recoveryId,
            stage,
        }), cancellation);

    public Task StopAsync(string serviceName, CancellationToken cancellation) =>
        ControlAsync(serviceName, start: false, cancellation);
    /// <summary>
    /// Queries the status after Refresh; only Stopped counts, so StopPending yields false.
    /// </summary>
    public async Task<bool> IsStoppedAsync(string serviceName, CancellationToken cancellation)
    {
        RequireService(serviceName); cancellation.ThrowIfCancellationRequested();
        using var service = new ServiceController(serviceName); service.Refresh();
        return await Task.FromResult(service.Status == ServiceControllerStatus.Stopped);
    }
    /// <summary>
    /// The time is recorded only after ControlAsync returns, so a failed start leaves any earlier
    /// time in place, and a service already running still gets a new time.
    /// </summary>
    public async Task StartAsync(string serviceName, CancellationToken cancellation)
    {
        await ControlAsync(serviceName, start: true, cancellation);
        starts[serviceName] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Polls every 250 ms for up to 45 seconds, passing the recorded start time and the current
    /// time to IsFreshHealthyHeartbeat for this service's heartbeat path; without a recorded start
    /// it throws at once.
    /// </summary>
    public async Task WaitForFreshHealthyHeartbeatAsync(string serviceName, CancellationToken cancellation)
    {
        RequireService(serviceName);
        if (!starts.TryGetValue(serviceName, out var startedAt))
            throw new InvalidOperationException("Service start was not observed by this recovery runtime.");
        var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellation.ThrowIfCancellationRequested();
            if (IsFreshHealthyHeartbeat(heartbeats[serviceName], startedAt, DateTimeOffset.UtcNow)) return;
            await Task.Delay(250, cancellation);
        }
        throw new TimeoutException(serviceName + " did not publish a fresh healthy heartbeat.");
    }

    /// <summary>
    /// The do/while checks the health file at least once, then retries every 250 ms for about 15
    /// seconds. Timeout returns false rather than throwing, and circuits_closed or
    /// circuits_not_closed is recorded only when a lease id was set on this instance.
    /// </summary>
    public async Task<bool> AreSupervisorCircuitsClosedAsync(CancellationToken cancellation)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        do
        {
            cancellation.ThrowIfCancellationRequested();
            if (TryValidateClosedCircuits(supervisorHealthPath, DateTimeOffset.UtcNow))
            {
                if (activeRecoveryId != Guid.Empty)
                    await RecordProgressAsync(activeRecoveryId, "circuits_closed", cancellation);
                return true;
            }
            await Task.Delay(250, cancellation);
        }
        while (DateTimeOffset.UtcNow < deadline);
        if (activeRecoveryId != Guid.Empty)
            await RecordProgressAsync(activeRecoveryId, "circuits_not_closed", cancellation);
        return false;
    }

    /// <summary>
    /// Re-reads the lease on disk, which must still be valid now and identical to this recovery's
    /// lease; it is then renamed to a .completed- name with the recovery id rather than deleted. A
    /// missing lease file makes the open in ReadLease throw.
    /// </summary>
    public Task RemoveLeaseAsync(GapRecoveryMaintenanceLease lease, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var current = ReadLease(leasePath);
        GapRecoveryMaintenanceLeasePolicy.Validate(current, DateTimeOffset.UtcNow, lease.RecoveryId, lease.AuthorizationSha256);
        if (!SameLease(current, lease)) throw new InvalidOperationException("Maintenance lease changed before completion.");
        var completed = leasePath + ".completed-" + lease.RecoveryId.ToString("N");
        File.Move(leasePath, completed, overwrite: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when the full acknowledgement check yields exactly ok.
    /// </summary>
    internal static bool TryValidateSupervisorAcknowledgement(
        string healthPath,
        GapRecoveryMaintenanceLease expected,
        DateTimeOffset nowUtc) =>
        SupervisorAcknowledgementStatus(healthPath, expected, nowUtc) == "ok";

    /// <summary>
    /// Reads the lease from disk and maps read, access and parse failures to the same status
    /// strings the health check uses.
    /// </summary>
    internal static string SupervisorAcknowledgementStatusFromFiles(
        string healthPath, string leasePath, DateTimeOffset nowUtc)
    {
        try { return SupervisorAcknowledgementStatus(healthPath, ReadLease(leasePath), nowUtc); }
        catch (IOException) { return "read_error"; }
        catch (UnauthorizedAccessException) { return "access_denied"; }
        catch (JsonException) { return "json_error"; }
        catch (InvalidOperationException) { return "schema_error"; }
        catch (KeyNotFoundException) { return "schema_error"; }
        catch (FormatException) { return "format_error"; }
    }

    /// <summary>
    /// Checks in a fixed order and returns the first failing check's name, so a status explains why
    /// acknowledgement is not yet given. The timestamp needs a zero offset, at most 5 s ahead and
    /// at most 15 s old: with now at t, t−15 s passes, t−16 s is stale and t+6 s is future. Then
    /// the maintenance block must match the expected id, hash (ordinal) and expiry exactly, and
    /// acknowledged must be true.
    /// </summary>
    internal static string SupervisorAcknowledgementStatus(
        string healthPath,
        GapRecoveryMaintenanceLease expected,
        DateTimeOffset nowUtc)
    {
        try
        {
            using var document = ReadHealth(healthPath);
            var root = document.RootElement;
            var timestamp = root.GetProperty("timestamp_utc").GetDateTimeOffset();
            if (timestamp.Offset != TimeSpan.Zero) return "timestamp_not_utc";
            if (timestamp > nowUtc.AddSeconds(5)) return "timestamp_future";
            if (nowUtc - timestamp > TimeSpan.FromSeconds(15)) return "timestamp_stale";
            if (root.GetProperty("gap_recovery_maintenance_invalid").GetBoolean())
                return "maintenance_invalid";
            // A null or non-object value reports maintenance_missing; an absent property makes
            // GetProperty throw KeyNotFoundException, reported as schema_error.
            var evidence = root.GetProperty("gap_recovery_maintenance");
            if (evidence.ValueKind != JsonValueKind.Object) return "maintenance_missing";
            if (evidence.GetProperty("recovery_id").GetGuid() != expected.RecoveryId) return "recovery_id_mismatch";
            if (!StringComparer.Ordinal.Equals(
                    evidence.GetProperty("authorization_sha256").GetString(), expected.AuthorizationSha256))
                return "authorization_hash_mismatch";
            if (evidence.GetProperty("expires_at_utc").GetDateTimeOffset() != expected.ExpiresAtUtc)
                return "expiry_mismatch";
            return evidence.GetProperty("acknowledged").GetBoolean() ? "ok" : "not_acknowledged";
        }
        catch (IOException) { return "read_error"; }
        catch (InvalidDataException) { return "read_error"; }
        catch (UnauthorizedAccessException) { return "access_denied"; }
        catch (JsonException) { return "json_error"; }
        catch (InvalidOperationException) { return "schema_error"; }
        catch (KeyNotFoundException) { return "schema_error"; }
        catch (FormatException) { return "format_error"; }
    }

    /// <summary>
    /// Passes only when the timestamp is in the same 5 s/15 s window, the invalid flag is false,
    /// and the workers array lists each allowed service exactly once with recovery_mode closed.
    /// Other names are skipped; a duplicate allowed name or another mode fails, and SetEquals fails
    /// when either service is absent. Read or parse exceptions yield false.
    /// </summary>
    internal static bool TryValidateClosedCircuits(string healthPath, DateTimeOffset nowUtc)
    {
        try
        {
            using var document = ReadHealth(healthPath);
            var root = document.RootElement;
            if (!FreshTimestamp(root, nowUtc) ||
                root.GetProperty("gap_recovery_maintenance_invalid").GetBoolean()) return false;
            var workers = root.GetProperty("workers");
            if (workers.ValueKind != JsonValueKind.Array) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var worker in workers.EnumerateArray())
            {
                // A null Name becomes an empty string, which is not an allowed name and is
                // skipped.
                var name = worker.GetProperty("Name").GetString() ?? "";
                if (!AllowedServices.Contains(name, StringComparer.Ordinal)) continue;
                if (!seen.Add(name) || worker.GetProperty("recovery_mode").GetString() != "closed") return false;
            }
            return seen.SetEquals(AllowedServices);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidOperationException or KeyNotFoundException or FormatException or
            InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the blocking SCM calls on the thread pool. Start returns at once if Running, otherwise
    /// waits up to 15 s for Stopped, then starts and waits up to 15 s for Running; stop returns at
    /// once if Stopped and requires CanStop. WaitForStatus throws on its own timeout, and the outer
    /// await gives up with TimeoutException after 35 s, which covers both 15 s waits.
    /// </summary>
    private static async Task ControlAsync(string serviceName, bool start, CancellationToken cancellation)
    {
        RequireService(serviceName);
        await Task.Run(() =>
        {
            using var service = new ServiceController(serviceName);
            service.Refresh();
            if (start)
            {
                if (service.Status == ServiceControllerStatus.Running) return;
                if (service.Status != ServiceControllerStatus.Stopped)
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            else
            {
                if (service.Status == ServiceControllerStatus.Stopped) return;
                if (!service.CanStop) throw new InvalidOperationException("Owned recovery service cannot be stopped.");
                service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
        }, cancellation).WaitAsync(TimeSpan.FromSeconds(35), cancellation);
    }

    /// <summary>
    /// Read, Write and Delete sharing lets the Supervisor keep rewriting or replacing the file
    /// while it is read; the size must be 1 to 65,536 bytes, and the parse uses the same limit.
    /// </summary>
    private static JsonDocument ReadHealth(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (stream.Length is < 1 or > 65_536) throw new InvalidDataException("Supervisor health bounds rejected.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return StrictJson.ParseObject(bytes, 65_536);
    }
    /// <summary>
    /// Same window as SupervisorAcknowledgementStatus, returned as one bool.
    /// </summary>
    private static bool FreshTimestamp(JsonElement root, DateTimeOffset nowUtc)
    {
        var timestamp = root.GetProperty("timestamp_utc").GetDateTimeOffset();
        return timestamp.Offset == TimeSpan.Zero &&
            timestamp <= nowUtc.AddSeconds(5) && nowUtc - timestamp <= TimeSpan.FromSeconds(15);
    }
    /// <summary>
    /// Shares only Read, so the open fails while another handle has the file open for writing. A
    /// body of JSON null deserializes to null and becomes InvalidDataException.
    /// </summary>
    private static GapRecoveryMaintenanceLease ReadLease(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > 4096) throw new InvalidDataException("Maintenance lease bounds rejected.");
        return JsonSerializer.Deserialize<GapRecoveryMaintenanceLease>(stream, JsonOptions)
            ?? throw new InvalidDataException("Maintenance lease is empty.");
    }
    /// <summary>
    /// Every field must match, with Services compared ordinally and in order, so the same names in
    /// a different order count as a different lease.
    /// </summary>
    private static bool SameLease(GapRecoveryMaintenanceLease left, GapRecoveryMaintenanceLease right) =>
        left.SchemaVersion == right.SchemaVersion && left.RecoveryId == right.RecoveryId &&
        left.AuthorizationSha256 == right.AuthorizationSha256 &&
        left.Services.SequenceEqual(right.Services, StringComparer.Ordinal) &&
        left.IssuedAtUtc == right.IssuedAtUtc && left.ExpiresAtUtc == right.ExpiresAtUtc;
    /// <summary>
    /// Throws for any name outside AllowedServices, so no other service can be controlled or
    /// queried through this class.
    /// </summary>
    private static void RequireService(string serviceName)
    {
        if (!AllowedServices.Contains(serviceName, StringComparer.Ordinal))
            throw new UnauthorizedAccessException("Gap recovery SCM target denied.");
    }
    /// <summary>
    /// The trailing separator is trimmed so RequireBelowRoot can append exactly one when testing
    /// containment.
    /// </summary>
    private static string RequireProtectedRoot(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            throw new DirectoryNotFoundException("Existing absolute protected DataRoot required.");
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        RejectReparseChain(full); return full;
    }
    /// <summary>
    /// Containment compares against root plus a separator, ignoring case: with root D:\Data,
    /// D:\data\h.json passes, while D:\DataX\h.json and D:\Data itself fail. The parent must exist
    /// with no reparse point in its chain, and an existing file that is itself a reparse point is
    /// rejected.
    /// </summary>
    private static string RequireBelowRoot(string root, string path, bool mustExist)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute protected path required.");
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Gap recovery path escapes protected DataRoot.");
        var parent = Path.GetDirectoryName(full)!;
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException(parent);
        RejectReparseChain(parent);
        if (mustExist && !File.Exists(full)) throw new FileNotFoundException("Required recovery file is missing.", full);
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Gap recovery file cannot be a reparse point.");
        return full;
    }
    /// <summary>
    /// Walks up through Parent to the volume root; any existing directory with the ReparsePoint
    /// attribute throws, so a junction or symbolic link anywhere above the path is refused.
    /// </summary>
    private static void RejectReparseChain(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
        if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Gap recovery path cannot traverse a reparse point.");
    }
}
