/*
 * Handles supervisor recovery for a fixed catalogue of Windows services: per-worker circuit state
 * files, a maintenance acknowledgement marker, the gap-recovery lease, and service restarts.
 * Initialize creates the circuits directory and restores or seeds each worker's circuit.
 * AcknowledgeMaintenanceAsync checks every worker's heartbeat and runs the guard before writing a
 * timestamped marker. ConsumeMaintenanceAcknowledgement later accepts that marker only within five
 * minutes, resets all circuits to fresh and deletes it. The MFA restart also runs under a global
 * named mutex, so an activation holding that mutex can defer it.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Supervisor;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SupervisorRecovery
{
    /// <summary>
    /// CircuitPath and Restart both check names against this list with ordinal comparison, so the
    /// case must match exactly.
    /// </summary>
    private static readonly string[] AllowedServices =
        ["LanlatoCore", "LanlatoStore", "LanlatoCollector", "LanlatoTransport", "LanlatoMfa", "LanlatoAccessBroker"];

    /// <summary>
    /// The options the runtime writes the lease with: unknown members and missing constructor
    /// arguments throw.
    /// </summary>
    private static readonly JsonSerializerOptions LeaseJson = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
    };

    public static string CircuitPath(SupervisorConfig config, WorkerHeartbeat worker)
    {
        // The catalogue check comes before the name is used as a file name. For example, heartbeat
        // path C:\x\hb.txt and worker LanlatoCore give C:\x\circuits\LanlatoCore.json.
        if (!AllowedServices.Contains(worker.Name, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Supervisor recovery service is outside the fixed catalogue.");
        }

        return Path.Combine(
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(config.HeartbeatPath)!, "circuits")),
            worker.Name + ".json");
    }

    public static void Initialize(SupervisorConfig config)
    {
        // Every path is computed first, so a worker outside the catalogue throws before any
        // directory or file is touched.
        var paths = config.Workers.Select(worker => CircuitPath(config, worker)).ToArray();
        // All circuit paths share one directory, so creating the first path's directory covers
        // them all.
        Directory.CreateDirectory(Path.GetDirectoryName(paths[0])!);
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                // An existing circuit is loaded and passed through Restore with both the wall
                // clock and the monotonic clock; the file is not rewritten here.
                ComponentCircuit.Restore(CircuitBootstrap.Load(path), DateTimeOffset.UtcNow, Monotonic(), true);
            }
            else
            {
                CircuitBootstrap.Save(path, ComponentCircuit.Fresh().Snapshot);
            }
        }
    }

    public static async Task AcknowledgeMaintenanceAsync(SupervisorConfig config)
    {
        var nowUtc = DateTimeOffset.UtcNow;
        foreach (var worker in config.Workers)
        {
            // Any failing worker aborts before the guard runs and before a marker is written.
            if (!IsRunning(worker.Name) || !File.Exists(worker.Path))
            {
                throw new InvalidOperationException("A maintenance worker is not running or has no heartbeat.");
            }

            var heartbeat = new FileInfo(worker.Path);
            // The heartbeat must be 1 to 512 bytes and written within MaxAgeSeconds of the single
            // nowUtc taken at the start. With MaxAgeSeconds 30, a write 31 seconds earlier fails.
            if (heartbeat.Length is < 1 or > 512
                || nowUtc - heartbeat.LastWriteTimeUtc > TimeSpan.FromSeconds(worker.MaxAgeSeconds))
            {
                throw new InvalidOperationException("A maintenance worker heartbeat is stale or invalid.");
            }

            var text = await File.ReadAllTextAsync(worker.Path);
            // An ordinal match of "=degraded" anywhere in the heartbeat text fails the worker.
            if (text.Contains("=degraded", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A maintenance worker reports degraded state.");
            }
        }

        var guard = await JobProcess.RunAsync(
            config.GuardExecutable, ["--once", config.GuardConfig], TimeSpan.FromSeconds(15),
            134_217_728, 1, CancellationToken.None, 10);
        // All four conditions must hold: exit confirmed, not timed out, not cancelled, and exit
        // code zero.
        if (!guard.ExitConfirmed || guard.TimedOut || guard.Cancelled || guard.ExitCode != 0)
        {
            throw new InvalidOperationException("Expiry Guard did not pass maintenance acknowledgement.");
        }

        var path = MaintenanceMarkerPath(config);
        // The timestamp is the nowUtc taken before the heartbeat checks and the guard run, so the
        // consumer's five-minute window counts from the start of acknowledgement.
        await AtomicTextFile.WriteAsync(path, $"lanlato-maintenance-v1|{nowUtc:O}{Environment.NewLine}", CancellationToken.None);
    }

    public static void ConsumeMaintenanceAcknowledgement(SupervisorConfig config)
    {
        const string Prefix = "lanlato-maintenance-v1|";
        var path = MaintenanceMarkerPath(config);
        // With no marker there is nothing to consume, and the circuits are left as they are.
        if (!File.Exists(path))
        {
            return;
        }

        var info = new FileInfo(path);
        // A valid marker is about 57 bytes: a 23-character prefix, a 33-character round-trip
        // timestamp and a newline.
        if (info.Length is < 1 or > 128)
        {
            throw new InvalidDataException("Invalid maintenance acknowledgement bounds.");
        }

        // Trimming CR and LF strips the Environment.NewLine written at acknowledgement before the
        // timestamp is parsed.
        var text = File.ReadAllText(path).TrimEnd('\r', '\n');
        // The accepted timestamp runs from 10 seconds ahead of now to 5 minutes old. A marker
        // generated at 12:00:00 passes at 12:04:59 and throws at 12:05:01, and a throwing check
        // leaves the file in place.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)
            || !DateTimeOffset.TryParseExact(text[Prefix.Length..], "O", null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var generated)
            || generated > DateTimeOffset.UtcNow.AddSeconds(10)
            || DateTimeOffset.UtcNow - generated > TimeSpan.FromMinutes(5))
        {
            throw new InvalidDataException("Invalid or stale maintenance acknowledgement.");
        }

        // The marker is deleted only after every circuit is saved, so a failing save leaves the
        // marker on disk.
        foreach (var worker in config.Workers)
        {
            CircuitBootstrap.Save(CircuitPath(config, worker), ComponentCircuit.Fresh().Snapshot);
        }

        File.Delete(path);
    }

    /// <summary>
    /// The marker sits beside the heartbeat file, not in the circuits directory.
    /// </summary>
    private static string MaintenanceMarkerPath(SupervisorConfig config) =>
        Path.Combine(Path.GetDirectoryName(config.HeartbeatPath)!, "maintenance.ready");

    /// <summary>
    /// Unlike the circuit and marker paths, this path comes from HealthPath through the runtime's
    /// own LeasePath.
    /// </summary>
    public static string GapRecoveryMaintenancePath(SupervisorConfig config) =>
        WindowsGapRecoveryServiceRuntime.LeasePath(config.HealthPath);

    /// <summary>
    /// Reads the lease the gap-recovery runtime publishes. A missing file means no maintenance.
    /// An unreadable, oversized or malformed lease is Invalid, which keeps the Supervisor degraded.
    /// An expired lease scopes nothing and is not invalid: the runtime removes a lease only after a
    /// successful recovery and archives an expired one at its next publish, so a failed recovery
    /// leaves one behind.
    /// </summary>
    public static (GapRecoveryMaintenanceLease? Lease, bool Invalid) ReadGapRecoveryMaintenance(
        SupervisorConfig config, DateTimeOffset nowUtc)
    {
        try
        {
            using var stream = new FileStream(GapRecoveryMaintenancePath(config), FileMode.Open, FileAccess.Read, FileShare.Read);
            // The runtime writes at most 4096 bytes, the same bound it reads with.
            if (stream.Length is < 1 or > 4096)
            {
                return (null, true);
            }

            // ValidateHistorical runs on every parsed lease, even an expired one. A null result
            // becomes InvalidDataException, which the catch below reports as invalid.
            var lease = GapRecoveryMaintenanceLeasePolicy.ValidateHistorical(
                JsonSerializer.Deserialize<GapRecoveryMaintenanceLease>(stream, LeaseJson)
                ?? throw new InvalidDataException("Maintenance lease is empty."));
            // A lease at or past ExpiresAtUtc yields no lease and no invalid flag; otherwise
            // Validate is checked against nowUtc.
            return nowUtc >= lease.ExpiresAtUtc
                ? (null, false)
                : (GapRecoveryMaintenanceLeasePolicy.Validate(lease, nowUtc), false);
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so it must be caught before the
            // filtered clause for absence to count as "no maintenance" rather than invalid.
            return (null, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidDataException)
        {
            return (null, true);
        }
    }

    public static TimeSpan Monotonic()
    {
        // Ticks divided by frequency give seconds that wall-clock changes do not affect. For
        // example, frequency 10,000,000 and timestamp 25,000,000 give 2.5 seconds.
        return TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    }

    public static bool IsRunning(string serviceName)
    {
        using var controller = new ServiceController(serviceName);
        // Refresh is needed because ServiceController caches Status.
        controller.Refresh();
        return controller.Status == ServiceControllerStatus.Running;
    }

    public static async Task RestartAsync(string serviceName, bool running, CancellationToken cancellation)
    {
        // Restart blocks on service waits, so it runs on the thread pool. WaitAsync stops waiting
        // after 35 seconds, just over the 15-second stop and start waits, but does not stop the
        // background work.
        await Task.Run(() => Restart(serviceName, running), cancellation).WaitAsync(
            TimeSpan.FromSeconds(35), cancellation);
    }

    /// <summary>
    /// TryRestartMfaAsync chooses the value: TryRun returning false gives DeferredByActivation, an
    /// entered recovery gives Restarted, and enterRecovery refusing gives CircuitDenied.
    /// </summary>
    public enum MfaRecoveryOutcome
    {
        DeferredByActivation,
        CircuitDenied,
        Restarted,
    }

    public static async Task<MfaRecoveryOutcome> TryRestartMfaAsync(
        bool running, Func<bool> enterRecovery, Action<bool> completeRecovery, CancellationToken cancellation)
    {
        return await Task.Run(() =>
        {
            cancellation.ThrowIfCancellationRequested();
            // The Global\ prefix makes the named mutex visible across all sessions on the machine.
            const string Name = @"Global\Lanlato3MfaActivationV1";
            using var mutex = new Mutex(false, Name);
            var entered = false;
            return !MfaRecoveryCoordination.TryRun(mutex, () =>
            {
                cancellation.ThrowIfCancellationRequested();
                if (!enterRecovery())
                {
                    return;
                }

                // This flag is set before the restart, so the outcome tells a refused entry apart
                // from an attempted one.
                entered = true;
                var success = false;
                try
                {
                    Restart("LanlatoMfa", running);
                    success = true;
                }
                finally
                {
                    // Once recovery is entered, completeRecovery runs exactly once, with false if
                    // Restart threw.
                    completeRecovery(success);
                }
            }) ? MfaRecoveryOutcome.DeferredByActivation
            : entered ? MfaRecoveryOutcome.Restarted : MfaRecoveryOutcome.CircuitDenied;
        }, cancellation).WaitAsync(TimeSpan.FromSeconds(35), cancellation);
    }

    private static void Restart(string serviceName, bool running)
    {
        if (!AllowedServices.Contains(serviceName, StringComparer.Ordinal))
        {
            // Denial here throws UnauthorizedAccessException, whereas CircuitPath throws
            // InvalidDataException.
            throw new UnauthorizedAccessException("Service recovery target denied.");
        }

        using var controller = new ServiceController(serviceName);
        controller.Refresh();
        // With running false, nothing is stopped, and a service that is not Running is only
        // started. With running true, any status other than Stopped is stopped first.
        if (running && controller.Status != ServiceControllerStatus.Stopped)
        {
            if (!controller.CanStop)
            {
                throw new InvalidOperationException("Owned worker cannot be stopped.");
            }

            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        }

        // Refresh again because the stop changed the status after the cached read.
        controller.Refresh();
        if (controller.Status != ServiceControllerStatus.Running)
        {
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }
    }
}
