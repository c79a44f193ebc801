using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using Lanlato.Agent.Windows;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

namespace Lanlato.Agent.Supervisor;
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
