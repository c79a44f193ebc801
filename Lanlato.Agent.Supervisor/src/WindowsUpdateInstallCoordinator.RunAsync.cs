using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Supervisor;

internal sealed partial class WindowsUpdateInstallCoordinator
{
    private string OutputPath(Guid commandId)=>Path.Combine(journalDirectory,commandId.ToString("N")+".result.dpapi");

    /// <summary>Runs one admitted job and journals its one final result.</summary>
    private async Task RunAsync(
        string journalPath,Journal initial,DateTimeOffset startDeadline,bool requirePendingUpdate,bool reviewSessions,
        string? approvedSessionDigest,bool defenderQuickScan,bool updateCheck)
    {
        var id=initial.CommandId;var output=OutputPath(id);
        WindowsUpdateInstallResult final;
        try
        {
            // The attempt is recorded before any restart is requested, so ObserveRestart can tell
            // a restart that was asked for from one that never was.
            if(initial.Reboot is not null)
                final=restartAsync is not null
                    ?await restartAsync(startDeadline,requirePendingUpdate,
                        ()=>MachineProtectedFile.WriteJson(AttemptPath(id),new WindowsRebootAttempt(true)),stopping)
                    :await RunWindowsWorkerAsync(output,startDeadline,stopping,AttemptPath(id),requirePendingUpdate,
                        reviewSessions,approvedSessionDigest);
            else if(defenderQuickScan)final=await WindowsDefenderQuickScan.RunAsync(startDeadline,stopping);
            // A null sample is the sampler's failed search.
            else if(updateCheck)
                final=await WindowsHealthSampler.CheckUpdatesAsync(stopping) is {} check
                    ?new("succeeded",UpdateCheck:check)
                    :new("failed","E_WINDOWS_UPDATE_SEARCH_FAILED");
            else final=installAsync is not null
                ?await installAsync(startDeadline,stopping)
                :await RunWindowsWorkerAsync(output,startDeadline,stopping);
        }
        catch(Exception)
        {
            // Whatever ended the job, it may have acted; a restart stays open for ObserveRestart.
            final=initial.Reboot is not null
                ?new("awaiting_reboot",null,0,0,false)
                :new("unknown_outcome",defenderQuickScan?"E_DEFENDER_SCAN_OUTCOME_UNKNOWN":"E_WINDOWS_UPDATE_OUTCOME_UNKNOWN",0,0,false);
        }
        MachineProtectedFile.WriteJson(journalPath,initial with{Result=final});
    }
}
