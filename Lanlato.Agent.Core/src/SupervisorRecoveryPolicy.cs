/*
 * Derives the restart observation window from the heartbeat age limit and decides whether a stale
 * heartbeat still falls inside that window.
 */
namespace Lanlato.Agent.Core;

public static class SupervisorRecoveryPolicy
{
    public static TimeSpan RestartObservationWindow(int heartbeatMaxAgeSeconds)
    {
        if (heartbeatMaxAgeSeconds is < 5 or > 3600) throw new ArgumentOutOfRangeException(nameof(heartbeatMaxAgeSeconds));
        // The window is at least 45 seconds, so a 30-second limit gives 45 s and a 120-second
        // limit gives 120 s.
        return TimeSpan.FromSeconds(Math.Max(heartbeatMaxAgeSeconds, 45));
    }

    public static bool IsRestartObservationPending(
        bool serviceRunning,
        bool heartbeatStale,
        TimeSpan monotonicNow,
        TimeSpan suppressRecoveryUntil) => serviceRunning && heartbeatStale && monotonicNow < suppressRecoveryUntil;
}
