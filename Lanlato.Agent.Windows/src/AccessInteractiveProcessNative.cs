/*
 * Declares the Win32 calls and native structs used to start the RDP client in a user's session,
 * hold it in a kill-on-close job, and then wait for or end it. A token is taken from a process and
 * duplicated as a primary token, and its session can be read. The client's environment is built
 * from that token and freed afterwards. The process handle is then put in a job, where a job-wide
 * terminate and an exit-code read act on it.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The kernel32, advapi32 and userenv calls that start and hold the RDP client. Every BOOL result
/// leaves its error for Marshal.GetLastWin32Error.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class AccessInteractiveProcessNative
{
    /// <summary>
    /// A failed open returns an invalid handle, so callers check IsInvalid before reading the
    /// error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    /// <summary>
    /// The desired access must include TOKEN_DUPLICATE for DuplicateTokenEx to accept the token.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);

    /// <summary>
    /// impersonationLevel is a SECURITY_IMPERSONATION_LEVEL and tokenType a TOKEN_TYPE (1 primary,
    /// 2 impersonation).
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool DuplicateTokenEx(SafeAccessTokenHandle existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

    /// <summary>
    /// Declared for the four-byte classes only, such as TokenSessionId (12).
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, ref uint information,
        uint informationLength, out uint returnLength);

    /// <summary>
    /// The block is unmanaged memory, not a SafeHandle, so each successful call needs a matching
    /// DestroyEnvironmentBlock, even when process creation fails. With inherit false it holds only
    /// the user's own variables.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool CreateEnvironmentBlock(out nint environment, SafeAccessTokenHandle token, bool inherit);

    /// <summary>
    /// The pointer must not be used or freed again afterwards.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool DestroyEnvironmentBlock(nint environment);

    /// <summary>
    /// A null name makes an unnamed job, and null attributes give default security and a handle
    /// that isn't inheritable.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern OwnedKernelHandle CreateJobObjectW(IntPtr jobAttributes, string? name);

    /// <summary>
    /// Declared for JobObjectExtendedLimitInformation (9) only.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool SetInformationJobObject(OwnedKernelHandle job, int informationClass, ref AccessJobExtendedLimits information,
        uint informationLength);

    /// <summary>
    /// The command line is a writable buffer, as CreateProcessW may change it in place.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token, string applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, nint environment,
        string? currentDirectory, ref AccessStartupInfo startupInfo, out AccessProcessInformation processInformation);

    /// <summary>
    /// Works from the id alone, and an id can be reused once its process has exited.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>
    /// The process handle needs PROCESS_SET_QUOTA and PROCESS_TERMINATE access. If the process was
    /// created suspended, it must be assigned before its thread is resumed, or a child it starts
    /// first escapes the job.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool AssignProcessToJobObject(OwnedKernelHandle job, OwnedKernelHandle process);

    /// <summary>
    /// The return value only reports whether the call worked; membership is in result.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool IsProcessInJob(OwnedKernelHandle process, OwnedKernelHandle job, out bool result);

    /// <summary>
    /// Not a BOOL: returns the previous suspend count, or 0xFFFFFFFF on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern uint ResumeThread(OwnedKernelHandle thread);

    /// <summary>
    /// Ends every process in the job with exitCode.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool TerminateJobObject(OwnedKernelHandle job, uint exitCode);

    /// <summary>
    /// Ends one process only; any children it started keep running.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool TerminateProcess(OwnedKernelHandle process, uint exitCode);

    /// <summary>
    /// While the process still runs, exitCode reads STILL_ACTIVE (259), so it is only meaningful
    /// after the wait.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool GetExitCodeProcess(OwnedKernelHandle process, out uint exitCode);

    /// <summary>
    /// size is in characters: the buffer capacity going in, and the length written without the
    /// terminator coming out.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);

    /// <summary>
    /// Each FILETIME arrives as one 64-bit count of 100 ns intervals since 1601.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool GetProcessTimes(SafeProcessHandle process, out long creationTime, out long exitTime,
        out long kernelTime, out long userTime);

    /// <summary>
    /// For raw handles that no SafeHandle owns, such as the two in AccessProcessInformation.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    internal static extern bool CloseHandle(IntPtr handle);
}

/// <summary>
/// STARTUPINFOW. Field order mirrors the native layout and must not be reordered.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AccessStartupInfo
{
    /// <summary>
    /// Must hold the struct's marshalled size before the call, or process creation fails.
    /// </summary>
    public int Size;
    public string? Reserved;
    /// <summary>
    /// Names the window station and desktop the client is shown on.
    /// </summary>
    public string? Desktop;
    public string? Title;
    /// <summary>
    /// Flags holds STARTF_ bits that say which of the other fields are read.
    /// </summary>
    public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
    /// <summary>
    /// ShowWindow is read only with STARTF_USESHOWWINDOW; Reserved2 is cbReserved2 and stays zero.
    /// </summary>
    public short ShowWindow, Reserved2;
    /// <summary>
    /// The standard handles are read only with STARTF_USESTDHANDLES.
    /// </summary>
    public IntPtr Reserved2Pointer, StdInput, StdOutput, StdError;
}

/// <summary>
/// PROCESS_INFORMATION. The caller owns both handles.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AccessProcessInformation
{
    /// <summary>
    /// Both handles must be closed by the caller, even when the process is not kept.
    /// </summary>
    public IntPtr Process;
    public IntPtr Thread;
    public uint ProcessId;
    public uint ThreadId;
}

/// <summary>
/// JOBOBJECT_BASIC_LIMIT_INFORMATION.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AccessJobBasicLimits
{
    /// <summary>
    /// Time limits count 100 ns intervals and apply only when their LimitFlags bit is set.
    /// </summary>
    public long PerProcessUserTimeLimit;
    public long PerJobUserTimeLimit;
    /// <summary>
    /// Selects which limits apply; JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE is one of these bits.
    /// </summary>
    public uint LimitFlags;
    /// <summary>
    /// SIZE_T in native code, so nuint keeps the layout right on both 32-bit and 64-bit.
    /// </summary>
    public nuint MinimumWorkingSetSize;
    public nuint MaximumWorkingSetSize;
    public uint ActiveProcessLimit;
    /// <summary>
    /// ULONG_PTR, pointer-sized like the working-set fields.
    /// </summary>
    public nuint Affinity;
    public uint PriorityClass;
    public uint SchedulingClass;
}

/// <summary>
/// JOBOBJECT_EXTENDED_LIMIT_INFORMATION, with IO_COUNTERS as its six 64-bit counts.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AccessJobExtendedLimits
{
    /// <summary>
    /// Comes first, as in the native struct, so the offsets after it match.
    /// </summary>
    public AccessJobBasicLimits Basic;
    public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    /// <summary>
    /// Memory limits are in bytes and apply only with their LimitFlags bit.
    /// </summary>
    public nuint ProcessMemoryLimit;
    public nuint JobMemoryLimit;
    public nuint PeakProcessMemoryUsed;
    public nuint PeakJobMemoryUsed;
}
