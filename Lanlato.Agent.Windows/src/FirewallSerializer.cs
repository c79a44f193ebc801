namespace Lanlato.Agent.Windows;

/// <summary>
/// Holds the installation's firewall lock for one Guard run, so the Supervisor's --once runs and
/// an operator's migration never change the rules and journals at the same time.
/// </summary>
public sealed class FirewallSerializer : IDisposable
{
    private readonly Mutex mutex;

    /// <summary>
    /// The wait is bounded below the Supervisor's 15 s limit for --once, so a run that cannot get
    /// the lock ends with an exception (exit 1) and is tried again on the next pass.
    /// </summary>
    public FirewallSerializer(Guid installationId)
    {
        // The Global\ prefix makes the mutex visible across all sessions.
        mutex = new Mutex(false, @"Global\Lanlato3FirewallV1-" + installationId.ToString("N"));
        bool held;
        // A holder that died left journaled state that the next run resumes, so an abandoned
        // lock counts as taken.
        try { held = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { held = true; }
        if (!held)
        {
            mutex.Dispose();
            throw new TimeoutException("Another Guard run holds the firewall lock.");
        }
    }

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
