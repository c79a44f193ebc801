/*
 * Stores RDP session and Windows health samples as JSON files in a given directory and reads them
 * back. Each sample is wrapped with the installation id. The sampling methods capture data and
 * pass it to WriteAsync, which skips any sample over its byte cap. The readers use the same caps
 * through Read. A sample is returned only when its id matches and it is no older than two minutes
 * for sessions or ten minutes for health.
 */
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;
using ObneVan;
namespace Lanlato.Agent.Windows;

public static class WindowsObservationFiles
{
    private const string SessionsFile = "rdp-session-snapshot.json", HealthFile = "windows-health-snapshot.json";
    public static async Task SampleSessionsAsync(string directory ,Guid installation, CancellationToken token)
    {
        // Only sessions in the four listed states are kept; sessions in any other state are
        // dropped before they are mapped to wire records.
        var sessions = RdpSessionInventory.Capture(true).Where(session => session.State is "active" or "connected" or "disconnected" or "idle").Select(session => new AgentV3RdpSession(session.SessionId, session.Username, session.Domain, session.State, session.StationName, session.ClientIp, session.ClientName, session.Protocol, session.ConnectedAt, session.DisconnectedAt)).ToArray();
        // When there are more than 256 sessions, nothing is written and any earlier file stays in
        // place. Readers reject that file once it is over two minutes old.
        if (sessions.Length > 256) return;
        await WriteAsync(directory, SessionsFile, installation, new AgentV3RdpSessionInventory(DateTimeOffset.UtcNow, sessions), 32 * 1024, token);
    }
    public static async Task SampleHealthAsync(string directory, Guid installation, CancellationToken token) { if (await WindowsHealthSampler.CaptureAsync(token) is {} value) await WriteAsync(directory, HealthFile, installation, value, 4096, token); }
    /// <summary>
    /// A null value makes the comparison false, so null is returned. A sample collected three
    /// minutes ago also yields null.
    /// </summary>
    public static AgentV3RdpSessionInventory? ReadSessions(string directory, Guid installation) { var value = Read<AgentV3RdpSessionInventory>(directory, SessionsFile, installation, 32 * 1024); return value?.CollectedAt >= DateTimeOffset.UtcNow.AddMinutes(-2) ? value : null; }
    public static AgentV3WindowsHealth? ReadHealth(string directory, Guid installation) { var value = Read<AgentV3WindowsHealth>(directory, HealthFile, installation, 4096); return value?.CollectedAt >= DateTimeOffset.UtcNow.AddMinutes(-10) ? value : null; }
    private static async Task WriteAsync<T>(string directory, string file, Guid installation, T sample, int limit, CancellationToken token)
    {
        var content = JsonSerializer.Serialize(new Observation<T>(installation, sample), AgentV3Wire.Json);
        // Content over the limit is skipped, not truncated, and Read applies the same limit.
        if (Encoding.UTF8.GetByteCount(content) <= limit) await AtomicTextFile.WriteAsync(Path.Combine(directory, file), content, token);
    }
    private static T? Read<T>(string directory, string file, Guid installation, int limit) where T : class
    {
        // A null directory or an empty installation id returns null before any file is opened.
        if (directory is null || installation == Guid.Empty) return null;
        try
        {
            using var stream = new FileStream(Path.Combine(directory, file), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over the byte limit are rejected before the buffer is
            // allocated.
            if (stream.Length is < 1 or > int.MaxValue || stream.Length > limit) return null;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            var observation = JsonSerializer.Deserialize<Observation<T>>(bytes, AgentV3Wire.Json);
            // A file written under a different installation id yields null, so one installation
            // never reads another's sample.
            return observation?.InstallationId == installation ? observation.Sample : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private sealed record Observation<T>(Guid InstallationId, T Sample);
}
public sealed record WindowsUpdateInstallResult(string Status, string? ErrorCode = null, int SelectedCount = 0, int InstalledCount = 0, bool RebootRequired = false, bool RebootObserved = false, WindowsRestartSession[]? Sessions = null, string? SessionDigest = null, AgentV3WindowsHealth? UpdateCheck = null);
