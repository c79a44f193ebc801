using System.Globalization;
using System.Text;

namespace Lanlato.Agent.Windows;

public sealed partial class WindowsGapRecoveryServiceRuntime
{
    /// <summary>
    /// A heartbeat is one line "timestamp|pid=…|service=state|…" (the Store's and the Collector's).
    /// It is fresh when its leading round-trip UTC timestamp lies between the observed start and
    /// now, and healthy when no field reports "=degraded", the marker the Supervisor also looks
    /// for. A file that cannot be read yet counts as not fresh, so the wait keeps polling.
    /// </summary>
    internal static bool IsFreshHealthyHeartbeat(string heartbeatPath, DateTimeOffset startedAtUtc, DateTimeOffset nowUtc)
    {
        try
        {
            // Write and delete sharing let the service keep replacing its heartbeat while it is
            // read.
            using var stream = new FileStream(heartbeatPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The Supervisor's 512-byte heartbeat bound; it also makes the int cast safe.
            if (stream.Length is < 1 or > 512) return false;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            var text = Encoding.UTF8.GetString(bytes);
            return DateTimeOffset.TryParseExact(text.Split('|')[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp) &&
                timestamp.Offset == TimeSpan.Zero && timestamp >= startedAtUtc && timestamp <= nowUtc &&
                !text.Contains("=degraded", StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
