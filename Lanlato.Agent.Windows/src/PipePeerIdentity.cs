using System.Buffers.Binary;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

/// <summary>
/// A service peer as the configuration files name it. ProcessId and CreationTimeUtcTicks pin one
/// process when set; zero leaves them open.
/// </summary>
public sealed record ExpectedPipePeer(string ImagePath, string ServiceSid, int ProcessId = 0, long CreationTimeUtcTicks = 0);

/// <summary>
/// CreationTimeUtcTicks holds .NET ticks, so a reused process id is a different peer.
/// </summary>
public sealed record VerifiedPipePeer(int ProcessId, long CreationTimeUtcTicks, int WindowsSessionId);

/// <summary>
/// A record, so peers seen on two connections compare by value.
/// </summary>
public sealed record VerifiedInteractivePipePeer(int ProcessId, long CreationTimeUtcTicks, string UserSid, int WindowsSessionId);

/// <summary>
/// Checks the process at the other end of a local pipe: image path, creation time, session and the
/// SIDs of its token. Every mismatch throws UnauthorizedAccessException.
/// </summary>
public static class PipePeerIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000, TokenQuery = 0x0008;

    /// <summary>
    /// The per-service SID Windows derives from a service name: S-1-5-80- followed by the SHA-1 of
    /// the upper-cased name in UTF-16LE, read as five little-endian 32-bit values. Portable.
    /// </summary>
    public static string ServiceSid(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        byte[] hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        var parts = new uint[5];
        for (int index = 0; index < parts.Length; index++)
            parts[index] = BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(index * 4, 4));
        return "S-1-5-80-" + string.Join('-', parts);
    }

    /// <summary>
    /// Returns the first allowed entry the client matches.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ExpectedPipePeer VerifyClient(NamedPipeServerStream pipe, params ExpectedPipePeer[] allowed)
    {
        var peer = Client(pipe);
        return allowed.FirstOrDefault(expected => Matches(expected, peer))
            ?? throw new UnauthorizedAccessException("Local pipe client identity rejected.");
    }

    [SupportedOSPlatform("windows")]
    public static VerifiedPipePeer VerifyRuntimeClient(NamedPipeServerStream pipe, string exactImagePath, string requiredUserSid)
    {
        var peer = Client(pipe);
        if (!string.Equals(peer.ImagePath, exactImagePath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(peer.UserSid, requiredUserSid, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Local pipe runtime client rejected.");
        return new VerifiedPipePeer(peer.ProcessId, peer.CreationTimeUtcTicks, peer.WindowsSessionId);
    }

    /// <summary>
    /// An interactive client runs the expected image in a user session, never in session 0.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static VerifiedInteractivePipePeer VerifyInteractiveClient(NamedPipeServerStream pipe, string expectedClientImagePath)
    {
        var peer = Client(pipe);
        if (!string.Equals(peer.ImagePath, expectedClientImagePath, StringComparison.OrdinalIgnoreCase)
            || peer.UserSid is null || peer.WindowsSessionId <= 0)
            throw new UnauthorizedAccessException("Local pipe interactive client rejected.");
        return new VerifiedInteractivePipePeer(peer.ProcessId, peer.CreationTimeUtcTicks, peer.UserSid, peer.WindowsSessionId);
    }

    /// <summary>
    /// The server end, as LocalPipeClient sees it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void VerifyServer(NamedPipeClientStream pipe, ExpectedPipePeer expected)
    {
        if (!Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint processId))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!Matches(expected, Inspect(processId)))
            throw new UnauthorizedAccessException("Local pipe server identity rejected.");
    }

    [SupportedOSPlatform("windows")]
    private static PeerProcess Client(NamedPipeServerStream pipe)
    {
        if (!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint processId))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return Inspect(processId);
    }

    private sealed record PeerProcess(int ProcessId, string ImagePath, long CreationTimeUtcTicks, int WindowsSessionId, string? UserSid, string[] Sids);

    // The service SID must be the token user or one of its enabled groups.
    private static bool Matches(ExpectedPipePeer expected, PeerProcess peer)
        => string.Equals(peer.ImagePath, expected.ImagePath, StringComparison.OrdinalIgnoreCase)
           && peer.Sids.Contains(expected.ServiceSid, StringComparer.OrdinalIgnoreCase)
           && (expected.ProcessId == 0 || expected.ProcessId == peer.ProcessId)
           && (expected.CreationTimeUtcTicks == 0 || expected.CreationTimeUtcTicks == peer.CreationTimeUtcTicks);

    [SupportedOSPlatform("windows")]
    private static PeerProcess Inspect(uint processId)
    {
        using SafeProcessHandle process = Native.OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // 32768 characters covers extended-length paths; size is the capacity in, the length out.
        var name = new StringBuilder(32768);
        uint size = (uint)name.Capacity;
        if (!Native.QueryFullProcessImageNameW(process, 0, name, ref size)
            || !Native.GetProcessTimes(process, out long creation, out _, out _, out _)
            || !Native.ProcessIdToSessionId(processId, out uint session)
            || !Native.OpenProcessToken(process, TokenQuery, out SafeAccessTokenHandle token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            string? user = identity.User?.Value;
            var sids = identity.Groups?.Select(group => group.Value).ToList() ?? [];
            if (user is not null) sids.Add(user);
            return new PeerProcess(checked((int)processId), name.ToString(), DateTime.FromFileTimeUtc(creation).Ticks,
                checked((int)session), user, [.. sids]);
        }
    }

    private static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    }
}
