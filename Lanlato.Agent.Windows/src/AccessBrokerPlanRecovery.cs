using System.Runtime.Versioning;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public static class AccessBrokerPlanRecovery
{
    /// <summary>
    /// Removes a persisted but unresolved plan left by a crash. It does not prove activation on its own;
    /// the protected interactive handler still binds activation to its authenticated pipe connection.
    /// </summary>
    public static async Task<bool> RecoverAsync(
        IAccessBrokerPlanJournal journal,
        AccessWfpBrokerCoordinator wfp,
        CancellationToken cancellationToken = default)
    {
        var plan = journal.ReadPrepared();
        if (plan is null)
        {
            return false;
        }
        // The permit is removed before the block. The journal is cleared only after both succeed,
        // so a failure leaves the entry for the next recovery attempt.
        await wfp.DeactivatePermitAsync(plan, cancellationToken).ConfigureAwait(false);
        await wfp.DeactivateBlockAsync(plan, cancellationToken).ConfigureAwait(false);
        journal.ClearExact(plan);
        return true;
    }
}
