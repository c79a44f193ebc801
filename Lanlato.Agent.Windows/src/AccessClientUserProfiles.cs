/*
 * Keeps one JSON profile file per Windows user subject under a protected root directory, each
 * holding a per-user installation id, a tunnel name and a distinct private UDP listen port.
 * GetOrCreate derives the id from the machine id and the subject SID, reads and checks every
 * stored profile, then either returns the matching one or allocates a free port and writes a new
 * file through a temporary file and a move. ReadExisting lists the stored profiles, and
 * ConfigurationPath re-reads a profile before handing out a per-profile directory for its
 * encrypted tunnel configuration. The public methods share one lock, and their profile reads all
 * pass through Read's ACL, size and binding checks.
 */
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class AccessClientUserProfiles
{
    /// <summary>
    /// Caps both the files scanned and the profiles stored; a directory holding more files than
    /// this is treated as invalid before any file is read.
    /// </summary>
    public const int MaximumProfiles = 128;
    private readonly Guid machine;
    private readonly string root;
    private readonly object gate = new();
    /// <summary>
    /// Returns ports already in use on the host; by default the active UDP listeners, so a new
    /// profile avoids ports another process holds.
    /// </summary>
    private readonly Func<IReadOnlyCollection<int>> occupiedPorts;
    /// <summary>
    /// Port no profile may take; the default of zero lies outside the allocation range, so it
    /// excludes nothing.
    /// </summary>
    private readonly int reservedHostPort;
    public AccessClientUserProfiles(Guid machineInstallationId, string rootDirectory,
        Func<IReadOnlyCollection<int>>? occupiedPorts = null, int reservedHostPort = 0)
    {
        // Every profile id is derived from the machine id, so an empty one is refused.
        if (machineInstallationId == Guid.Empty || !Path.IsPathFullyQualified(rootDirectory))
            throw new ArgumentException("Protected machine profile root required.");
        if (reservedHostPort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(reservedHostPort));
        this.reservedHostPort = reservedHostPort; machine = machineInstallationId;
        root = Path.GetFullPath(rootDirectory);
        this.occupiedPorts = occupiedPorts ?? (() => [.. IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Select(value => value.Port)]);
    }

    public AccessClientUserProfile GetOrCreate(string subjectSid)
    {
        var id = AccessClientUserIdentity.InstallationId(machine, subjectSid);
        lock (gate)
        {
            EnsureDirectory(root);
            var path = Path.Combine(root, id.ToString("N") + ".json");
            var paths = Directory.GetFiles(root, "*.json");
            if (paths.Length > MaximumProfiles) throw new InvalidDataException("Client profile capacity exceeded.");
            var existing = paths.Select(Read).ToArray();
            // Duplicate ids or duplicate ports among stored files break the one-profile-one-port
            // rule, so the method throws instead of choosing between them.
            if (existing.Select(value => value.InstallationId).Distinct().Count() != existing.Length ||
                existing.Select(value => value.ListenPort).Distinct().Count() != existing.Length)
                throw new InvalidDataException("Client profile allocation conflict.");
            var found = existing.SingleOrDefault(value => value.InstallationId == id);
            if (found is not null)
            {
                // The same derived id with a different SID is refused rather than handed to the
                // new caller.
                if (found.SubjectSid != subjectSid) throw new UnauthorizedAccessException("Client profile ownership changed.");
                return found;
            }
            // The capacity limit applies only when a new profile must be added, so existing users
            // still get theirs at the limit.
            if (existing.Length >= MaximumProfiles) throw new InvalidOperationException("Client profile capacity exceeded.");
            var unavailable = new HashSet<int>(occupiedPorts()) { reservedHostPort };
            unavailable.UnionWith(existing.Select(value => value.ListenPort));
            // The starting port depends on the id: its first four bytes read as an unsigned
            // integer, modulo 16384, added to 49152. A value of 20000 gives 3616, so probing
            // starts at 52768, walks up to 65535 and wraps to 49152.
            var start = 49152 + (int)(BitConverter.ToUInt32(id.ToByteArray(), 0) % 16384);
            var port = Enumerable.Range(0, 16384).Select(offset => 49152 + ((start - 49152 + offset) % 16384))
                .FirstOrDefault(candidate => !unavailable.Contains(candidate));
            // FirstOrDefault yields 0 when every candidate is taken; 0 is never a candidate, so it
            // marks exhaustion.
            if (port == 0) throw new InvalidOperationException("No private client UDP port available.");
            var profile = new AccessClientUserProfile(1, machine, id, subjectSid, AccessClientUserIdentity.TunnelName(id), port);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(JsonSerializer.SerializeToUtf8Bytes(profile, IpcSession.JsonOptions));
                    // Flushing to disk before the move means the final name never points at a
                    // partly written file.
                    stream.Flush(true);
                }
                // Overwrite is off, so a file that appeared under the target name makes the move
                // throw instead of being replaced.
                File.Move(temporary, path, false);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // Re-reading the written file puts the new profile through the same checks as stored
            // ones.
            return Read(path);
        }
    }
    public IReadOnlyList<AccessClientUserProfile> ReadExisting()
    {
        lock (gate)
        {
            // A missing root means no profiles yet; this path does not create it.
            if (!Directory.Exists(root)) return [];
            CleanupKey.VerifyAcl(root, true);
            var paths = Directory.GetFiles(root, "*.json");
            if (paths.Length > MaximumProfiles) throw new InvalidDataException("Client profile capacity exceeded.");
            return paths.Select(Read).ToArray();
        }
    }
    public string ConfigurationPath(AccessClientUserProfile profile)
    {
        if (profile.MachineInstallationId != machine || profile.InstallationId != AccessClientUserIdentity.InstallationId(machine, profile.SubjectSid))
            throw new UnauthorizedAccessException("Client profile binding rejected.");
        lock (gate)
        {
            // Re-reads the stored file and requires it to equal the caller's profile, so a path is
            // only issued for the allocation currently on disk.
            if (Read(Path.Combine(root, profile.InstallationId.ToString("N") + ".json")) != profile)
                throw new UnauthorizedAccessException("Client profile allocation changed.");
            var directory = Path.Combine(root, profile.InstallationId.ToString("N"));
            EnsureDirectory(directory);
            // The name tunnel name plus ".conf.dpapi" is the exact form ActivateAsync requires of
            // its configuration path.
            return Path.Combine(directory, profile.TunnelName + ".conf.dpapi");
        }
    }

    private AccessClientUserProfile Read(string path)
    {
        CleanupKey.VerifyAcl(root, true); CleanupKey.VerifyAcl(path, false);
        var info = new FileInfo(path);
        // Two bytes is the smallest JSON object; the upper bound matches the parser limit below.
        if (info.Length is < 2 or > 8192)
            throw new InvalidDataException("Client profile size rejected.");
        using var document = StrictJson.ParseObject(File.ReadAllBytes(path), 8192);
        var profile = document.Deserialize<AccessClientUserProfile>(IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Client profile missing.");
        // Each field is checked against values recomputed here, the port must stay in 49152–65535
        // and off the reserved port, and the file name must match the id, so a file copied or
        // renamed from another profile is rejected.
        if (profile.SchemaVersion != 1 || profile.MachineInstallationId != machine ||
            profile.InstallationId != AccessClientUserIdentity.InstallationId(machine, profile.SubjectSid) ||
            profile.TunnelName != AccessClientUserIdentity.TunnelName(profile.InstallationId) ||
            profile.ListenPort is < 49152 or > 65535 ||
            profile.ListenPort == reservedHostPort ||
            Path.GetFileName(path) != profile.InstallationId.ToString("N") + ".json")
            throw new InvalidDataException("Client profile ownership or allocation rejected.");
        return profile;
    }
    private static void EnsureDirectory(string path)
    {
        // Existing directories are not trusted as found: their ACL is checked every time, not only
        // after creation.
        if (!Directory.Exists(path)) CleanupKey.CreateProtectedDirectory(path);
        CleanupKey.VerifyAcl(path, true);
    }
}
