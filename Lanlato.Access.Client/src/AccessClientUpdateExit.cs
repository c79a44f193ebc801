using System.Diagnostics;

namespace Lanlato.Access.Client;

/// <summary>
/// The signal an update sets to ask this client process to exit before its files are replaced.
/// </summary>
internal static class AccessClientUpdateExit
{
    /// <summary>
    /// One named event per process, keyed by session and process id, so an updater can ask each
    /// running client in turn. Global, so a service outside the session can open it. Auto-reset,
    /// because the wait is registered for repeated signals and a manual-reset event would fire
    /// without end. Null when the event cannot be created; the window then runs without it.
    /// </summary>
    internal static EventWaitHandle? CreateForCurrentProcess()
    {
        using var process = Process.GetCurrentProcess();
        try
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset,
                $@"Global\Albelio.Lanlato.Access.Client.UpdateExit.{process.SessionId}.{process.Id}");
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            return null;
        }
    }

    /// <summary>
    /// An update waits while any connection is active, an operation runs or the window is already
    /// exiting; a later signal asks again.
    /// </summary>
    internal static bool CanExit(int activeConnectionCount, bool operationRunning, bool exiting) =>
        activeConnectionCount == 0 && !operationRunning && !exiting;
}
