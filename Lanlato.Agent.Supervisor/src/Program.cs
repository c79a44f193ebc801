using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;
using ObneVan;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

namespace Lanlato.Agent.Supervisor;
/// <summary>
/// One supervised service: Name is its SCM name (and the circuit file name), Path its heartbeat
/// file, MaxAgeSeconds how old that heartbeat may grow before the service counts as stale.
/// </summary>
internal sealed record WorkerHeartbeat(string Name, string Path, int MaxAgeSeconds);

internal sealed record SupervisorConfig(
    string HeartbeatPath, string HealthPath, WorkerHeartbeat[] Workers,
    string GuardExecutable, string GuardConfig, Guid InstallationId = default,
    string? OwnerSid = null, ExpectedPipePeer? TransportPeer = null,
    string? TransportStatePath = null,
    SupervisorGapRecoveryConfig? GapRecovery = null,
    bool MonitoringObservationEnabled = false,
    SupervisorWindowsUpdateConfig? WindowsUpdate = null)
{
    [SupportedOSPlatform("windows")]
    public static SupervisorConfig Load(string path)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // Size is checked before parsing, so an empty file or one over 16384 bytes is never
        // deserialized.
        if (source.Length is < 1 or > 16384)
            throw new InvalidDataException("Invalid supervisor configuration.");
        // Unknown JSON members and missing required constructor arguments throw. A document that
        // is literally null reaches the ?? throw.
        var value = JsonSerializer.Deserialize<SupervisorConfig>(source, new JsonSerializerOptions
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        }) ?? throw new InvalidDataException("Missing supervisor configuration.");
        if (!Path.IsPathFullyQualified(value.HeartbeatPath) ||
            !Path.IsPathFullyQualified(value.HealthPath) ||
            !Path.IsPathFullyQualified(value.GuardExecutable) ||
            !File.Exists(value.GuardExecutable) ||
            !Path.IsPathFullyQualified(value.GuardConfig) ||
            !File.Exists(value.GuardConfig) ||
            value.Workers.Length is < 1 or > 8 ||
            value.Workers.Any(w => w.Name.Length is < 1 or > 64 ||
                !Path.IsPathFullyQualified(w.Path) ||
                w.MaxAgeSeconds is < 5 or > 3600))
            throw new InvalidDataException("Supervisor health configuration rejected.");
        object?[] transport = [value.OwnerSid, value.TransportPeer, value.TransportStatePath];
        bool enabled = value.InstallationId != Guid.Empty;
        // Transport fields are all-or-none, keyed to InstallationId. If it is empty and only
        // OwnerSid is set, the first test passes (false == false), so the second test rejects it.
        if (transport.All(item => item is not null) != enabled ||
            (!enabled && transport.Any(item => item is not null)))
            throw new InvalidDataException("Supervisor recovery IPC configuration is incomplete.");
        // The null-forgiving TransportPeer access holds because the check above forces all
        // transport fields to be non-null once enabled.
        if (enabled && (string.IsNullOrWhiteSpace(value.OwnerSid) ||
            !Path.IsPathFullyQualified(value.TransportStatePath) ||
            !Path.IsPathFullyQualified(value.TransportPeer!.ImagePath) ||
            !string.Equals(value.TransportPeer.ServiceSid,
                PipePeerIdentity.ServiceSid("LanlatoTransport"),
                StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Supervisor recovery IPC identity rejected.");
        // Windows Update needs IPC enabled, the same InstallationId and two to four trust roots.
        if (value.WindowsUpdate is not null &&
            (!enabled || value.WindowsUpdate.Binding.InstallationId != value.InstallationId ||
             value.WindowsUpdate.AgentEpoch < 1 ||
             value.WindowsUpdate.Binding.Scope.OrganizationId == Guid.Empty ||
             value.WindowsUpdate.Binding.Scope.ServerId == Guid.Empty ||
             string.IsNullOrWhiteSpace(value.WindowsUpdate.Binding.Computer) ||
             value.WindowsUpdate.TrustRoots.Length is < 2 or > 4))
            throw new InvalidDataException("Supervisor Windows Update binding rejected.");
        if (value.GapRecovery is { } gap)
        {
            // Gap recovery has the same IPC and InstallationId preconditions as Windows Update.
            if (!enabled || gap.Binding.InstallationId != value.InstallationId ||
                gap.Binding.Scope.OrganizationId == Guid.Empty ||
                gap.Binding.Scope.ServerId == Guid.Empty ||
                string.IsNullOrWhiteSpace(gap.Binding.Computer) ||
                !Path.IsPathFullyQualified(gap.DataRoot))
                throw new InvalidDataException("Supervisor gap-recovery binding rejected.");
            string root = Path.GetFullPath(gap.DataRoot)
                .TrimEnd(Path.DirectorySeparatorChar);
            // Trimming and then re-adding one separator rejects "C:\Database" under root
            // "C:\Data", and rejects DataRoot itself. GetFullPath resolves ".." before the
            // compare.
            string prefix = root + Path.DirectorySeparatorChar;
            if (new string[] { gap.DatabasePath, gap.CheckpointPath,
                gap.TransportSpoolDirectory, gap.EvidenceRoot,
                gap.ReplacementRoot, gap.SwitchRoot, gap.ManagementProofDirectory,
                gap.ReplayDirectory }.Any(path => !Path.IsPathFullyQualified(path) ||
                !Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Supervisor gap-recovery path escapes DataRoot.");
        }
        // Directories are created only after every check passes, so a rejected file creates
        // nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(value.HeartbeatPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(value.HealthPath)!);
        return value;
    }
}

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exit code 2 means bad usage or a machine that is not Windows, 1 a failure (only the
        // exception type is printed) and 0 success. Every path argument must be absolute.
        if (!OperatingSystem.IsWindows()) return 2;
        try
        {
            switch (args)
            {
                case ["--service", var config] when Path.IsPathFullyQualified(config):
                    return await RunServiceAsync(config);
                // The circuit files must exist before the first service start: the worker opens
                // them and never creates them.
                case ["--initialize", var config] when Path.IsPathFullyQualified(config):
                    SupervisorRecovery.Initialize(SupervisorConfig.Load(config));
                    return 0;
                // Run by an administrator once every worker is healthy again; the next service
                // start within five minutes resets every circuit, latched ones included.
                case ["--acknowledge-maintenance", var config] when Path.IsPathFullyQualified(config):
                    await SupervisorRecovery.AcknowledgeMaintenanceAsync(SupervisorConfig.Load(config));
                    return 0;
                // The independent management proof a gap recovery waits for: issued on this
                // machine, for this boot, by whoever can run the Supervisor with its configuration.
                case ["--issue-management-proof", var config, var id, var expires]
                    when Path.IsPathFullyQualified(config) && Guid.TryParse(id, out var recoveryId) &&
                        TryParseInstant(expires, out var expiresAt):
                    IssueManagementProof(SupervisorConfig.Load(config), recoveryId, expiresAt);
                    return 0;
                // The two children WindowsUpdateInstallCoordinator starts under a job object. Exit
                // 0 means the output file holds the result.
                case ["--windows-update-install", var output, var deadline]
                    when Path.IsPathFullyQualified(output) && TryParseInstant(deadline, out var startDeadline):
                    MachineProtectedFile.WriteJson(output, WindowsUpdateInstaller.Install(startDeadline));
                    return 0;
                case ["--windows-maintenance-restart", var output, var deadline, var attempt, "pending" or "manual", var review]
                    when Path.IsPathFullyQualified(output) && Path.IsPathFullyQualified(attempt) &&
                        TryParseInstant(deadline, out var startDeadline) &&
                        (review is "quiet" or "review" || AgentV3CommandVerifier.IsSessionDigest(review)):
                    await RestartAsync(output, startDeadline, attempt, args[4] == "pending", review);
                    return 0;
            }
            return 2;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Lanlato Supervisor startup failed: " + exception.GetType().Name);
            return 1;
        }
    }

    [SupportedOSPlatform("windows")]
    private static async Task<int> RunServiceAsync(string config)
    {
        if (!WindowsServiceHelpers.IsWindowsService()) throw new InvalidOperationException("Supervisor service mode requires SCM.");
        // With empty Args and defaults disabled, no command-line, environment or appsettings
        // sources feed the host.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [],
            DisableDefaults = true,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoSupervisor");
        builder.Logging.ClearProviders();
        builder.Services.Configure<HostOptions>(options =>
        {
            options.ShutdownTimeout = TimeSpan.FromSeconds(5);
            // A worker fault stops the host rather than leaving it running unsupervised.
            options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
        });
        builder.Services.AddSingleton(_ => OperatingSystem.IsWindows()
            ? SupervisorConfig.Load(config)
            : throw new PlatformNotSupportedException("Windows service required."));
        builder.Services.AddHostedService<SupervisorWorker>();
        builder.Services.AddHostedService<WindowsObservationsWorker>();
        await builder.Build().RunAsync();
        return Environment.ExitCode;
    }

    [SupportedOSPlatform("windows")]
    private static void IssueManagementProof(SupervisorConfig config, Guid recoveryId, DateTimeOffset expiresAtUtc)
    {
        var gap = config.GapRecovery ?? throw new InvalidOperationException("Gap recovery is not configured.");
        new GapRecoveryManagementProof(gap.ManagementProofDirectory).Issue(
            recoveryId, AgentBootIdentity.Derive(config.InstallationId, WindowsBootCounter.Read()),
            expiresAtUtc, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// "review" lists the sessions a restart would end, with their digest, and restarts nothing; a
    /// digest restarts only while the sessions still hash to it; "quiet" restarts without a review.
    /// The attempt is recorded before shutdown.exe runs (the job's second process), so the
    /// coordinator can count a boot change as this restart.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task RestartAsync(string output, DateTimeOffset startDeadline, string attemptPath,
        bool requirePendingUpdate, string review)
    {
        WindowsUpdateInstallResult result;
        if (DateTimeOffset.UtcNow >= startDeadline)
            result = new("rejected", "E_WINDOWS_UPDATE_WINDOW_CLOSED");
        else if (requirePendingUpdate && !UpdateRebootPending())
            result = new("rejected", "E_WINDOWS_REBOOT_NOT_PENDING");
        else if (review != "quiet" && Sessions() is var (sessions, digest) && review != digest)
            result = review == "review"
                ? new("succeeded", Sessions: sessions, SessionDigest: digest)
                : new("rejected", "E_WINDOWS_REBOOT_SESSIONS_CHANGED", Sessions: sessions, SessionDigest: digest);
        else
        {
            MachineProtectedFile.WriteJson(attemptPath, new WindowsRebootAttempt(true));
            using var shutdown = Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "shutdown.exe"), ["/r", "/t", "0", "/d", "p:4:1"])
                { UseShellExecute = false, CreateNoWindow = true })
                ?? throw new InvalidOperationException("shutdown.exe did not start.");
            await shutdown.WaitForExitAsync();
            if (shutdown.ExitCode != 0) throw new Win32Exception(shutdown.ExitCode);
            result = new("awaiting_reboot");
        }
        MachineProtectedFile.WriteJson(output, result);
    }

    /// <summary>
    /// Every session that holds a user, by id. The digest is lowercase hex SHA-256 of the list in
    /// its wire form, the grammar AgentV3CommandVerifier.IsSessionDigest accepts.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static (WindowsRestartSession[] Sessions, string Digest) Sessions()
    {
        var sessions = RdpSessionInventory.Capture(false).Where(session => session.Username.Length > 0)
            .OrderBy(session => session.SessionId)
            .Select(session => new WindowsRestartSession(session.SessionId, session.Username, session.Domain,
                session.State, session.StationName, session.ClientIp, session.ClientName, session.Protocol,
                session.ConnectedAt, session.DisconnectedAt))
            .ToArray();
        return (sessions, Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(sessions, AgentV3Wire.Json))).ToLowerInvariant());
    }

    /// <summary>Windows Update keeps this key while an installed update waits for a restart.</summary>
    [SupportedOSPlatform("windows")]
    private static bool UpdateRebootPending()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        return key is not null;
    }

    /// <summary>The coordinator writes deadlines in the round-trip form, invariant culture.</summary>
    private static bool TryParseInstant(string value, out DateTimeOffset instant) =>
        DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out instant);
}
