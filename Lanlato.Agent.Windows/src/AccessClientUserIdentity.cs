using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Windows;

/// <summary>
/// One Windows user's client allocation on this machine. Written with the IPC JSON options, so
/// the keys are the property names.
/// </summary>
public sealed record AccessClientUserProfile(int SchemaVersion, Guid MachineInstallationId, Guid InstallationId, string SubjectSid,
    string TunnelName, int ListenPort);

/// <summary>
/// The per-user identity that the broker and the client derive alike, with no state shared
/// between them.
/// </summary>
public static class AccessClientUserIdentity
{
    /// <summary>
    /// The first 16 bytes of SHA-256 over a fixed label, the machine id and the SID, so the same
    /// user on the same machine always gets the same id.
    /// </summary>
    public static Guid InstallationId(Guid machineInstallationId, string subjectSid)
    {
        if (machineInstallationId == Guid.Empty || string.IsNullOrEmpty(subjectSid))
            throw new ArgumentException("Machine installation and user SID are required.");
        return new(SHA256.HashData(Encoding.UTF8.GetBytes($"Lanlato3/access-client-user/v1/{machineInstallationId:N}/{subjectSid}"))
            .AsSpan(0, 16));
    }

    /// <summary>
    /// The prefix and 17 hex digits make 31 characters, inside the 32 that WireGuard tunnel
    /// names allow.
    /// </summary>
    public static string TunnelName(Guid installationId) => "LanlatoAccess-" + installationId.ToString("N")[..17];

    /// <summary>
    /// True when the user's tunnel interface exists and is up. Interface names compare as Windows
    /// compares them, ignoring case.
    /// </summary>
    public static bool HasReadyTunnel(Guid installationId, IReadOnlyList<(string Name, bool Up)> interfaces)
    {
        var name = TunnelName(installationId);
        return interfaces.Any(value => value.Up && string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
