using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ObneVan;

/// <summary>
/// One Remote Desktop Services session. State is the lowercase WTS connect state; Protocol is
/// "rdp", "console" or "ica" as the session reports it.
/// </summary>
public sealed record RdpSessionSnapshot(
    int SessionId,
    string Username,
    string? Domain,
    string State,
    string? StationName,
    string? ClientIp,
    string? ClientName,
    string Protocol,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? DisconnectedAt);

/// <summary>
/// Lists the local sessions through wtsapi32. A session that ends while it is being read is left
/// out rather than failing the whole list.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RdpSessionInventory
{
    /// <summary>
    /// Indexed by WTS_CONNECTSTATE_CLASS.
    /// </summary>
    private static readonly string[] States =
        ["active", "connected", "connectquery", "shadow", "disconnected", "idle", "listen", "reset", "down", "init"];

    /// <summary>
    /// remoteOnly leaves out session 0, where services run, and the session attached to the
    /// physical console, so only remote sessions remain.
    /// </summary>
    public static IEnumerable<RdpSessionSnapshot> Capture(bool remoteOnly)
    {
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var buffer, out var count))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var sessions = new List<RdpSessionSnapshot>(count);
        try
        {
            var console = WTSGetActiveConsoleSessionId();
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<SessionEntry>(buffer + index * Marshal.SizeOf<SessionEntry>());
                if (remoteOnly && (session.SessionId == 0 || (uint)session.SessionId == console)) continue;
                if (Query<SessionInfo?>(session.SessionId, WtsSessionInfo, static value => Marshal.PtrToStructure<SessionInfo>(value)) is not { } info) continue;
                var protocol = Query<int?>(session.SessionId, WtsClientProtocolType, static value => (ushort)Marshal.ReadInt16(value));
                sessions.Add(new RdpSessionSnapshot(
                    session.SessionId,
                    info.UserName ?? string.Empty,
                    Blank(info.Domain),
                    (uint)session.State < States.Length ? States[session.State] : "unknown",
                    Blank(info.WinStationName),
                    Query(session.SessionId, WtsClientAddress, ClientAddress),
                    Blank(Query(session.SessionId, WtsClientName, Marshal.PtrToStringUni)),
                    protocol switch { 0 => "console", 1 => "ica", _ => "rdp" },
                    Time(info.ConnectTime),
                    Time(info.DisconnectTime)));
            }
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
        return sessions;
    }

    /// <summary>
    /// Returns default when the session is gone or the class is not available for it.
    /// </summary>
    private static T? Query<T>(int sessionId, int infoClass, Func<IntPtr, T?> read)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var value, out _)) return default;
        try { return read(value); }
        finally { WTSFreeMemory(value); }
    }

    /// <summary>
    /// WTS_CLIENT_ADDRESS: an IPv4 address starts two bytes into Address, an IPv6 address at its
    /// start. Other families, such as the console's AF_UNSPEC, have no address.
    /// </summary>
    private static string? ClientAddress(IntPtr value)
    {
        var address = new byte[20];
        Marshal.Copy(value + 4, address, 0, address.Length);
        return Marshal.ReadInt32(value) switch
        {
            2 => new IPAddress(address.AsSpan(2, 4)).ToString(),
            23 => new IPAddress(address.AsSpan(0, 16)).ToString(),
            _ => null,
        };
    }

    private static string? Blank(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Zero means the session never connected or never disconnected.
    /// </summary>
    private static DateTimeOffset? Time(long fileTime) => fileTime > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime)) : null;

    private const int WtsClientName = 10, WtsClientAddress = 14, WtsClientProtocolType = 16, WtsSessionInfo = 24;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// WTS_SESSION_INFOW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SessionEntry
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    /// <summary>
    /// WTSINFOW; the FILETIME counts follow the three fixed-length name buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SessionInfo
    {
        public int State, SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames, IncomingCompressedBytes, OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }
}
