/*
 * Starts the Windows RDP client as the user of a verified pipe peer, inside a fresh job object.
 * Each launch re-opens the peer process by its ID and checks its image path and creation time. It
 * then opens and duplicates that process's token and checks the token's user SID and session
 * before using it. CreateSuspendedInJob creates the process suspended with the token's environment
 * block, confirms its session and job membership, and only then resumes it, handing the process
 * and job handles to the returned AccessInteractiveProcess. CaptureVerifiedClientToken runs the
 * same checks but returns the duplicated token instead of launching anything.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Lanlato.Agent.Core;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AccessInteractiveProcessLauncher
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenAssignPrimary = 0x0001, TokenDuplicate = 0x0002, TokenQuery = 0x0008;
    private const uint CreateSuspended = 0x00000004, CreateUnicodeEnvironment = 0x00000400;

    /// <summary>
    /// The caller owns the returned handle; if token verification throws, the duplicate is disposed
    /// here before the exception propagates. The duplicate is requested with a different access
    /// mask and final argument than the one Launch creates.
    /// </summary>
    internal static SafeAccessTokenHandle CaptureVerifiedClientToken(VerifiedInteractivePipePeer peer, string expectedClientImagePath)
    {
        if (!Path.IsPathFullyQualified(expectedClientImagePath)) throw new ArgumentException("Trusted client image path must be absolute.");
        // checked makes a negative process ID throw OverflowException instead of wrapping to a
        // large unsigned value.
        using var process = AccessInteractiveProcessNative.OpenProcess(ProcessQueryLimitedInformation, false, checked((uint)peer.ProcessId));
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The process is verified before its token is opened, so the token comes from the process
        // whose image path and start time matched.
        VerifyClientProcess(process, peer, expectedClientImagePath);
        if (!AccessInteractiveProcessNative.OpenProcessToken(process, TokenDuplicate | TokenQuery, out var rawToken))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (rawToken)
        {
            if (!AccessInteractiveProcessNative.DuplicateTokenEx(
                    rawToken, TokenDuplicate | 0x0004 | TokenQuery,
                    IntPtr.Zero, 2, 2, out var duplicated))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try { VerifyToken(duplicated, peer); return duplicated; }
            catch { duplicated.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Builds the plan from the binding at the current UTC time, and never passes /prompt to the
    /// client.
    /// </summary>
    public static AccessInteractiveProcess Launch(
        AccessBrokerAuthorizedRequest authorized,
        string expectedClientImagePath,
        string windowsDirectory)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        if (!Path.IsPathFullyQualified(expectedClientImagePath))
            throw new ArgumentException("Trusted client image path must be absolute.", nameof(expectedClientImagePath));
        var plan = AccessWfpBrokerPlan.Create(authorized.Binding, windowsDirectory, DateTimeOffset.UtcNow);
        return Launch(authorized, plan, expectedClientImagePath, false);
    }

    public static AccessInteractiveProcess Launch(
        AccessBrokerAuthorizedRequest authorized,
        AccessWfpBrokerPlan plan,
        string expectedClientImagePath,
        bool promptForCredentials = false)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        ArgumentNullException.ThrowIfNull(plan);
        if (!Path.IsPathFullyQualified(expectedClientImagePath))
            throw new ArgumentException("Trusted client image path must be absolute.", nameof(expectedClientImagePath));
        // Every identifier in the plan must match the authorized binding and peer, with the SID
        // compared ordinally, so a plan built for another lease, grant, resource, session or user
        // is refused before any handle is opened.
        if (plan.LeaseId != authorized.Binding.LeaseId || plan.GrantId != authorized.Binding.GrantId
            || plan.ResourceId != authorized.Binding.ResourceId || plan.WindowsSessionId != authorized.Peer.WindowsSessionId
            || !string.Equals(plan.SubjectSid, authorized.Peer.UserSid, StringComparison.Ordinal))
            throw new InvalidDataException("Access process launch plan binding mismatch.");
        if (!File.Exists(plan.MstscPath)) throw new FileNotFoundException("The Windows RDP client was not found.", plan.MstscPath);
        using var process = AccessInteractiveProcessNative.OpenProcess(
            ProcessQueryLimitedInformation, false, checked((uint)authorized.Peer.ProcessId));
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        VerifyClientProcess(process, authorized.Peer, expectedClientImagePath);
        if (!AccessInteractiveProcessNative.OpenProcessToken(
                process, TokenAssignPrimary | TokenDuplicate | TokenQuery, out var rawToken))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (rawToken)
        {
            if (!AccessInteractiveProcessNative.DuplicateTokenEx(
                    rawToken, TokenAssignPrimary | TokenDuplicate | TokenQuery,
                    IntPtr.Zero, 2, 1, out var token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (token)
            {
                VerifyToken(token, authorized.Peer);
                // The false argument builds the block for the token's user without inheriting this
                // process's environment; the finally releases it even when process creation
                // throws.
                if (!AccessInteractiveProcessNative.CreateEnvironmentBlock(out var environment, token, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    return CreateSuspendedInJob(token, environment, plan, promptForCredentials);
                }
                finally { AccessInteractiveProcessNative.DestroyEnvironmentBlock(environment); }
            }
        }
    }

    private static AccessInteractiveProcess CreateSuspendedInJob(
        SafeAccessTokenHandle token,
        nint environment,
        AccessWfpBrokerPlan plan,
        bool promptForCredentials)
    {
        // The job is unnamed; until its handle is handed to the returned object, every failure
        // path below disposes it.
        var job = AccessInteractiveProcessNative.CreateJobObjectW(IntPtr.Zero, null);
        if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // No job breakaway, so descendants are in the same kill-on-close tree.
        var limits = new AccessJobExtendedLimits
        {
            Basic = new AccessJobBasicLimits { LimitFlags = 0x2000 | 0x0200 | 0x0008, ActiveProcessLimit = 2 },
            JobMemoryLimit = (nuint)(512UL * 1024 * 1024),
        };
        // The memory limit set above is 512 * 1024 * 1024 = 536,870,912 bytes. If the limits
        // cannot be applied, the job is disposed before throwing, since no process exists yet.
        if (!AccessInteractiveProcessNative.SetInformationJobObject(job, 9, ref limits,
                (uint)Marshal.SizeOf<AccessJobExtendedLimits>()))
        {
            job.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // The desktop name puts the client's window on the default desktop of the interactive
        // window station.
        var startup = new AccessStartupInfo
        {
            Size = Marshal.SizeOf<AccessStartupInfo>(),
            Desktop = "winsta0\\default",
        };
        // CreateProcessAsUserW may write into the command-line buffer, so it gets a mutable
        // StringBuilder rather than a string.
        var commandLine = new StringBuilder(BuildCommandLine(plan, promptForCredentials));
        // The client starts in the folder that holds its own executable.
        var workingDirectory = Path.GetDirectoryName(plan.MstscPath);
        // The process starts suspended so none of its code runs before the session and job checks
        // below pass; handle inheritance is off.
        if (!AccessInteractiveProcessNative.CreateProcessAsUserW(
                token, plan.MstscPath, commandLine, IntPtr.Zero, IntPtr.Zero,
                false, CreateSuspended | CreateUnicodeEnvironment, environment,
                workingDirectory, ref startup, out var information))
        {
            job.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // Both handles are wrapped at once so every path closes them; the thread handle is needed
        // only for ResumeThread and is closed in the finally.
        var process = new OwnedKernelHandle(information.Process);
        var thread = new OwnedKernelHandle(information.Thread);
        var assigned = false;
        try
        {
            // The new process must be in the plan's session. This check runs before assignment, so
            // if it fails the catch terminates only the process.
            if (!AccessInteractiveProcessNative.ProcessIdToSessionId(information.ProcessId, out var processSession)
                || processSession != checked((uint)plan.WindowsSessionId))
                throw new UnauthorizedAccessException("Broker process session mismatch.");
            if (!AccessInteractiveProcessNative.AssignProcessToJobObject(job, process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            assigned = true;
            // Membership is confirmed through IsProcessInJob rather than trusting the assign call
            // alone, and this happens before the process may run.
            if (!AccessInteractiveProcessNative.IsProcessInJob(process, job, out var inJob) || !inJob)
                throw new IOException("Broker process job membership verification failed.");
            // ResumeThread reports failure as uint.MaxValue; any other return is the previous
            // suspend count.
            if (AccessInteractiveProcessNative.ResumeThread(thread) == uint.MaxValue)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // On success the job and process handles pass to the returned object, which then owns
            // their disposal.
            return new AccessInteractiveProcess(
                new AccessInteractiveProcessReceipt(
                    checked((int)information.ProcessId),
                    checked((int)processSession),
                    plan.LeaseId,
                    plan.GrantId),
                job,
                process);
        }
        catch
        {
            // Once the process is assigned, the whole job is terminated so anything inside it ends
            // too; before that, only the process itself is. The two exit codes show which path
            // ended it.
            if (assigned) AccessInteractiveProcessNative.TerminateJobObject(job, 0xE0000011u);
            else AccessInteractiveProcessNative.TerminateProcess(process, 0xE0000012u);
            process.Dispose();
            job.Dispose();
            throw;
        }
        finally { thread.Dispose(); }
    }

    /// <summary>
    /// With promptForCredentials true and an IPv4 endpoint A on port 3389, this gives
    /// "&lt;MstscPath&gt;" /v:A:3389 /prompt. The quotes keep a path containing spaces as one
    /// argument.
    /// </summary>
    internal static string BuildCommandLine(AccessWfpBrokerPlan plan, bool promptForCredentials = false)
        => $"\"{plan.MstscPath}\" /v:{Endpoint(plan)}" + (promptForCredentials ? " /prompt" : "");

    private static string Endpoint(AccessWfpBrokerPlan plan)
    {
        // Single throws unless the permit filter holds exactly one remote-address condition and
        // one remote-port condition. An IPv6 address A with port 3389 becomes [A]:3389, where the
        // brackets set the port apart from the colons inside the address; IPv4 gives A:3389.
        var destination = plan.PermitFilter.Conditions.Single(condition => condition.Kind == AccessWfpConditionKind.RemoteAddress).Value;
        var port = plan.PermitFilter.Conditions.Single(condition => condition.Kind == AccessWfpConditionKind.RemotePort).Value;
        return plan.PermitFilter.AddressFamily == AccessWfpAddressFamily.Ipv6
            ? $"[{destination}]:{port}"
            : $"{destination}:{port}";
    }

    private static void VerifyClientProcess(
        SafeProcessHandle process,
        VerifiedInteractivePipePeer peer,
        string expectedImagePath)
    {
        // size goes in as the buffer capacity of 32768 characters and comes back as the number of
        // characters written.
        var name = new StringBuilder(32768);
        var size = (uint)name.Capacity;
        if (!AccessInteractiveProcessNative.QueryFullProcessImageNameW(process, 0, name, ref size)
            || !AccessInteractiveProcessNative.GetProcessTimes(process, out var creation, out _, out _, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // The path is matched without regard to case, and the creation time, converted to UTC
        // ticks, must equal the peer's recorded value. A different process that later received the
        // same ID therefore fails the check.
        if (!string.Equals(name.ToString(), expectedImagePath, StringComparison.OrdinalIgnoreCase)
            || DateTime.FromFileTimeUtc(creation).Ticks != peer.CreationTimeUtcTicks)
            throw new UnauthorizedAccessException("Broker client process stamp changed.");
    }

    private static void VerifyToken(SafeAccessTokenHandle token, VerifiedInteractivePipePeer peer)
    {
        // A token with no user SID yields null, which never equals the peer SID, so it is
        // rejected.
        using var identity = new System.Security.Principal.WindowsIdentity(token.DangerousGetHandle());
        if (!string.Equals(identity.User?.Value, peer.UserSid, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Broker primary token SID mismatch.");
        // The query must fill exactly four bytes, the size of a uint, and the value it returns
        // must equal the peer's Windows session.
        uint session = 0, returned = 0, required = (uint)Marshal.SizeOf<uint>();
        if (!AccessInteractiveProcessNative.GetTokenInformation(
                token, 12, ref session, required, out returned)
            || returned != required || session != checked((uint)peer.WindowsSessionId))
            throw new UnauthorizedAccessException("Broker primary token session mismatch.");
    }
}

/// <summary>
/// Adapts the static launcher to IAccessInteractiveProcessLauncher, fixing the prompt choice at
/// construction and forwarding every Launch call with it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsAccessInteractiveProcessLauncher : IAccessInteractiveProcessLauncher
{
    private bool promptForCredentials;

    public WindowsAccessInteractiveProcessLauncher(bool promptForCredentials = false)
    {
        this.promptForCredentials = promptForCredentials;
    }

    public IAccessInteractiveProcess Launch(
        AccessBrokerAuthorizedRequest authorized,
        AccessWfpBrokerPlan plan,
        string expectedClientImagePath)
        => AccessInteractiveProcessLauncher.Launch(authorized, plan, expectedClientImagePath, promptForCredentials);
}

/// <summary>
/// Owns a raw kernel handle such as those returned by CreateProcessAsUserW; zero and -1 count as
/// invalid, and release closes it through CloseHandle.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class OwnedKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public OwnedKernelHandle() : base(true) { }
    public OwnedKernelHandle(IntPtr value) : base(true) { SetHandle(value); }
    protected override bool ReleaseHandle() => AccessInteractiveProcessNative.CloseHandle(handle);
}
