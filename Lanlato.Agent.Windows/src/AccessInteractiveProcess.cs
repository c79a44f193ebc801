using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The started client's process id and Windows session, with the lease and grant it runs under.
/// </summary>
public sealed record AccessInteractiveProcessReceipt(int ProcessId, int WindowsSessionId, Guid LeaseId, Guid GrantId);

/// <summary>
/// Owns the job and process handles of one launched RDP client. The job is kill-on-close, so
/// disposing it also ends the client and anything it started.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AccessInteractiveProcess : IAccessInteractiveProcess
{
    private const uint TerminatedExitCode = 0xE0000013u;
    private readonly OwnedKernelHandle job;
    private readonly OwnedKernelHandle process;

    internal AccessInteractiveProcess(AccessInteractiveProcessReceipt receipt, OwnedKernelHandle job, OwnedKernelHandle process)
    {
        Receipt = receipt;
        this.job = job;
        this.process = process;
    }

    public AccessInteractiveProcessReceipt Receipt { get; }

    /// <summary>
    /// The handle is referenced for the whole wait, so a dispose during the wait closes it only
    /// afterwards.
    /// </summary>
    public async Task<uint> WaitForExitAsync(CancellationToken cancellationToken)
    {
        var added = false;
        process.DangerousAddRef(ref added);
        try
        {
            using var wait = new ProcessWaitHandle(process);
            var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = ThreadPool.RegisterWaitForSingleObject(wait, (_, _) => exited.TrySetResult(), null, Timeout.Infinite, true);
            try
            {
                using (cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken)))
                    await exited.Task.ConfigureAwait(false);
            }
            finally { registration.Unregister(null); }
            if (!AccessInteractiveProcessNative.GetExitCodeProcess(process, out var exitCode))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return exitCode;
        }
        finally { if (added) process.DangerousRelease(); }
    }

    /// <summary>
    /// Ends the whole job, so children of the client go too, and returns once the client has
    /// exited. A job whose processes already ended terminates without error.
    /// </summary>
    public async Task TerminateAsync(CancellationToken cancellationToken)
    {
        if (!AccessInteractiveProcessNative.TerminateJobObject(job, TerminatedExitCode))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        await WaitForExitAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        process.Dispose();
        job.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Borrows the process handle without owning it; the caller keeps the reference.
    /// </summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(OwnedKernelHandle process) => SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), false);
    }
}
