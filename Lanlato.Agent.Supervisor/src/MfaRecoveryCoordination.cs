/*
 * Runs a recovery action only if the given mutex can be taken without waiting, and releases the
 * mutex afterwards.
 */
namespace Lanlato.Agent.Supervisor;

public static class MfaRecoveryCoordination
{
    public const string ActivationMutexName = @"Global\Lanlato3MfaActivationV1";

    public static bool TryRun(Mutex mutex, Action recovery)
    {
        ArgumentNullException.ThrowIfNull(mutex);
        ArgumentNullException.ThrowIfNull(recovery);
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return false;
            recovery();
            return true;
        }
        finally { if (acquired) mutex.ReleaseMutex(); }
    }
}
