/*
 * Admits Windows Update and maintenance-restart commands and keeps each one's outcome in a
 * machine-protected journal file, so a restarted Supervisor answers a repeated submission the same
 * way. Submit serializes admission under one lock. It rejects resubmissions with a different
 * identity, closed windows, concurrent work and lower bundle versions, then writes a "running"
 * journal and starts the job on a background task. Only one in-process job is tracked, through
 * running and runningId. Restart commands also store a reboot admission holding the pre-restart
 * boot counter, which ObserveRestart later compares with the current counter to classify the
 * outcome.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using Lanlato.Agent.Windows;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Lanlato.Agent.Supervisor;
/// <summary>Owns the agent-independent, crash-recoverable Windows Update lifecycle.</summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsUpdateInstallCoordinator
{
    private readonly string journalDirectory; private readonly CancellationToken stopping;
    private readonly Func<DateTimeOffset,CancellationToken,Task<WindowsUpdateInstallResult>>? installAsync;
    private readonly Func<long> bootCounter; private readonly Func<DateTimeOffset,bool,Action,CancellationToken,Task<WindowsUpdateInstallResult>>? restartAsync;
    /// <summary>
    /// gate guards all of Submit. A journal still marked running whose command does not match a
    /// live running task is treated as left behind by an earlier process.
    /// </summary>
    private readonly object gate = new(); private Task? running; private Guid runningId;
    /// <summary>
    /// The install and restart delegates are optional, and the boot counter defaults to
    /// WindowsBootCounter.Read.
    /// </summary>
    public WindowsUpdateInstallCoordinator(
        string directory,CancellationToken stoppingToken,Func<DateTimeOffset,CancellationToken,Task<WindowsUpdateInstallResult>>? install=null,
        Func<long>? readBootCounter=null,Func<DateTimeOffset,bool,Action,CancellationToken,Task<WindowsUpdateInstallResult>>? restart=null)
    {journalDirectory=directory;stopping=stoppingToken;installAsync=install;bootCounter=readBootCounter??WindowsBootCounter.Read;restartAsync=restart;}
    /// <summary>
    /// A single fixed file names the one restart currently admitted, and RestartInProgress reads it
    /// to block new submissions.
    /// </summary>
    private string RebootAdmissionPath=>Path.Combine(journalDirectory,"active-reboot.dpapi");
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so a command's journal and attempt files
    /// share one name stem.
    /// </summary>
    private string JournalPath(Guid commandId)=>Path.Combine(journalDirectory,commandId.ToString("N")+".dpapi");
    private string AttemptPath(Guid commandId)=>Path.Combine(journalDirectory,commandId.ToString("N")+".reboot-attempt.dpapi");
    private long CurrentBoot()=>bootCounter();
    /// <summary>Durably admits one command before success can be acknowledged.</summary>
    public WindowsUpdateInstallResult Submit(
        Guid commandId,string envelopeHash,DateTimeOffset startDeadline,long bundleVersion,
        bool reboot=false,bool requirePendingUpdate=false,bool reviewSessions=false,
        string? approvedSessionDigest=null,bool defenderQuickScan=false,bool updateCheck=false)
    {lock(gate)return SubmitLocked(commandId,envelopeHash,startDeadline,bundleVersion,reboot,
        requirePendingUpdate,reviewSessions,approvedSessionDigest,defenderQuickScan,updateCheck);}
    private WindowsUpdateInstallResult SubmitLocked(
        Guid commandId,string envelopeHash,DateTimeOffset startDeadline,long bundleVersion,
        bool reboot,bool requirePendingUpdate,bool reviewSessions,
        string?approvedSessionDigest,bool defenderQuickScan,bool updateCheck)
    {
        Directory.CreateDirectory(journalDirectory);
        // Walks from the journal directory up to the root, and aborts before any journal read or
        // write if any level is a reparse point such as a symlink or junction.
        for(var d=new DirectoryInfo(journalDirectory);d!=null;d=d.Parent)
            if((d.Attributes&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Windows Update journal path cannot traverse a reparse point.");
        var path=JournalPath(commandId);
        if(File.Exists(path))
        {
            var prior=MachineProtectedFile.ReadJson<Journal>(path);
            // A resubmission must match the id, the envelope hash and whether it is a reboot
            // command, which is known from a non-null Reboot.
            if(prior.CommandId!=commandId||prior.EnvelopeHash!=envelopeHash||reboot!=(prior.Reboot is not null))
                throw new InvalidDataException("Windows Update command identity conflict.");
            if(reboot)return ObserveRestart(path,prior);
            // A finished result, or the same command still executing in this process, is returned
            // unchanged, so retries of Submit are idempotent.
            if(prior.Result.Status!="running"||(runningId==commandId&&running is {IsCompleted:false}))return prior.Result;
            // Supervisor death during maintenance must terminate the whole job in one
            // journaled outcome. Post-maintenance outcomes remain persisted above.
            var abandoned=new WindowsUpdateInstallResult(
                "unknown_outcome",defenderQuickScan?"E_DEFENDER_SCAN_OUTCOME_UNKNOWN":"E_WINDOWS_UPDATE_OUTCOME_UNKNOWN",0,0,false);
            MachineProtectedFile.WriteJson(path,prior with{Result=abandoned});
            return abandoned;
        }
        if (DateTimeOffset.UtcNow>=startDeadline)
            return new("rejected","E_WINDOWS_UPDATE_WINDOW_CLOSED",0,0,false);
        // Busy if the tracked task is unfinished or the admitted restart still observes as
        // running. RestartInProgress may persist a final result for a stale restart as a side
        // effect.
        if(running is {IsCompleted:false}||RestartInProgress())return new("rejected","E_WINDOWS_UPDATE_BUSY",0,0,false);
        // Reading Exception marks a faulted earlier task's exception as observed before running is
        // replaced.
        _=running?.Exception;
        var trustPath=Path.Combine(journalDirectory,"trust-version.dpapi");
        // An equal version is accepted. With 5 stored, a submission of 4 is rejected, while 5 or 6
        // passes and becomes the new floor.
        if(File.Exists(trustPath)&&MachineProtectedFile.ReadJson<TrustVersion>(trustPath).BundleVersion>bundleVersion)
            return new("rejected","E_WINDOWS_UPDATE_TRUST_ROLLBACK",0,0,false);
        MachineProtectedFile.WriteJson(trustPath,new TrustVersion(bundleVersion));
        RebootAdmission? admission=null;
        if(reboot)
        {
            // The Supervisor records the pre-boot observation. The 35m observation
            // allowance extends past the start deadline to cover the restart itself.
            try{admission=new(commandId,CurrentBoot(),startDeadline.AddMinutes(35));}
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Without a pre-restart boot counter, ObserveRestart would have no baseline to
                // detect the restart.
                return new("rejected","E_WINDOWS_REBOOT_BOOT_ID_UNAVAILABLE",0,0,false);
            }
        }
        var initial=new Journal(commandId,envelopeHash,new("running",null,0,0,false),admission);
        MachineProtectedFile.WriteJson(path,initial);
        // The journal is written first because RestartInProgress loads the journal that the
        // admission file names.
        if(admission is not null)MachineProtectedFile.WriteJson(RebootAdmissionPath,admission);
        runningId=commandId;
        // The job runs on the thread pool, and Submit returns the "running" result at once.
        running=Task.Run(()=>RunAsync(path,initial,startDeadline,requirePendingUpdate,reviewSessions,
            approvedSessionDigest,defenderQuickScan,updateCheck));
        return initial.Result;
    }

    private bool RestartInProgress()
    {
        if(!File.Exists(RebootAdmissionPath))return false;
        var admission=MachineProtectedFile.ReadJson<RebootAdmission>(RebootAdmissionPath);
        var path=JournalPath(admission.CommandId);
        var journal=MachineProtectedFile.ReadJson<Journal>(path);
        // Record value equality requires the admission file to match the journal's copy field for
        // field.
        if(journal.Reboot!=admission)throw new InvalidDataException("Reboot admission identity conflict.");
        return ObserveRestart(path,journal).Status=="running";
    }

    private WindowsUpdateInstallResult ObserveRestart(string path,Journal prior)
    {
        // Results other than running or awaiting_reboot are final and are not re-evaluated.
        if(prior.Result.Status is not("running" or "awaiting_reboot"))return prior.Result;
        if(runningId==prior.CommandId&&running is {IsCompleted:false})
            return new("running",null,0,0,false);
        var admission=prior.Reboot??throw new InvalidDataException("Reboot admission missing.");
        // Without a recorded restart attempt the job cannot be classified as restarted.
        var attempted=RebootAttempted(prior.CommandId);
        // The default covers both a missing attempt record and an expired observation window, and
        // both are persisted.
        var result=new WindowsUpdateInstallResult("unknown_outcome","E_WINDOWS_REBOOT_OUTCOME_UNKNOWN",0,0,false);
        if(attempted)
        {
            // For example, with BeforeBoot 7 a current counter of 8 gives succeeded with the last
            // flag set. At 7 before ObserveUntil it returns running without writing, so a later
            // call re-checks. At 7 after ObserveUntil unknown_outcome is persisted.
            if(CurrentBoot()!=admission.BeforeBoot)result=new("succeeded",null,0,0,false,true);
            else if(DateTimeOffset.UtcNow<admission.ObserveUntil)return new("running",null,0,0,false);
        }
        MachineProtectedFile.WriteJson(path,prior with{Result=result});
        return result;
    }

    private bool RebootAttempted(Guid commandId)
    {var path=AttemptPath(commandId);return File.Exists(path)&&MachineProtectedFile.ReadJson<WindowsRebootAttempt>(path).Recorded;}

    private static async Task<WindowsUpdateInstallResult> RunWindowsWorkerAsync(
        string output,DateTimeOffset startDeadline,CancellationToken cancellation,
        string? attemptPath=null,bool requirePendingUpdate=false,bool reviewSessions=false,
        string? approvedSessionDigest=null)
    {
        // Relaunches the Supervisor's own executable as a worker, selected by the mode flag.
        var image=Environment.ProcessPath??throw new InvalidOperationException("Supervisor image unavailable.");
        var deadline=startDeadline.ToString("O",System.Globalization.CultureInfo.InvariantCulture);
        // The deadline uses the round-trip "O" format. The last restart argument is the approved
        // digest (or "review") when reviewSessions is set, and "quiet" otherwise.
        var arguments=attemptPath is not null
            ?new[]{"--windows-maintenance-restart",output,deadline,attemptPath,requirePendingUpdate?"pending":"manual",
                reviewSessions?approvedSessionDigest??"review":"quiet"}
            :new[]{"--windows-update-install",output,deadline};
        // Install workers get a 30-minute span and restart workers 30 seconds. The other
        // JobProcess values differ only in the fourth argument.
        var result=await JobProcess.RunAsync(image,arguments,
            attemptPath is null?TimeSpan.FromMinutes(30):TimeSpan.FromSeconds(30),
            256UL*1024*1024,attemptPath is null?1u:2u,cancellation,10u);
        // Any exit other than a confirmed code 0 counts as a failure. Restart mode maps it to
        // awaiting_reboot so that ObserveRestart settles it later from the attempt record and boot
        // counter.
        if(result is not{ExitConfirmed:true,ExitCode:0u})
            return attemptPath is not null
                ?new("awaiting_reboot",null,0,0,false)
                :new("unknown_outcome","E_WINDOWS_UPDATE_OUTCOME_UNKNOWN",0,0,false);
        // After a clean exit, the result file written by the worker is the outcome.
        return MachineProtectedFile.ReadJson<WindowsUpdateInstallResult>(output);
    }

    /// <summary>
    /// Reboot is set only for restart commands, and its presence is part of the identity check on
    /// resubmission.
    /// </summary>
    private sealed record Journal(Guid CommandId,string EnvelopeHash,
        WindowsUpdateInstallResult Result,RebootAdmission? Reboot=null);
    /// <summary>
    /// Holds the highest accepted bundle version, which is the floor for later submissions.
    /// </summary>
    private sealed record TrustVersion(long BundleVersion);

    /// <summary>Supervisor-owned restart admission and its boot observation window.</summary>
    private sealed record RebootAdmission(Guid CommandId,long BeforeBoot,DateTimeOffset ObserveUntil);
}
