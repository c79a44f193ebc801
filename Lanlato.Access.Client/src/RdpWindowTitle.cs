using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Lanlato.Access.Core;

namespace Lanlato.Access.Client;

/// <summary>
/// Names the server in the title of the mstsc window the broker launched, in place of the address
/// mstsc shows, so several sessions can be told apart.
/// </summary>
internal static class RdpWindowTitle
{
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr window, StringBuilder text, int maximum);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowTextW(IntPtr window, string text);

    /// <summary>
    /// Null when the process is gone or cannot be read. Update compares it, so a reused process id
    /// never gets a title.
    /// </summary>
    internal static DateTime? ReadProcessStart(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.StartTime;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The personal name when the user gave one, as the server cards show it.
    /// </summary>
    internal static string DisplayName(string? personalName, string hostname) => personalName ?? hostname;

    /// <summary>
    /// Runs every second from the lease timer, so it never throws: a window that is gone, not yet
    /// created or already renamed is left as it is.
    /// </summary>
    internal static void Update(int processId, DateTime? startedAt, string hostname, AccessRdpEndpoint? endpoint)
    {
        if (startedAt is null || endpoint is null || ReadProcessStart(processId) != startedAt) return;
        // Longest spelling first, so "10.0.0.5:3390" is not left as "name:3390".
        string[] addresses = [$"[{endpoint.Host}]:{endpoint.Port}", $"{endpoint.Host}:{endpoint.Port}", endpoint.Host];
        EnumWindows((window, _) =>
        {
            if (GetWindowThreadProcessId(window, out var owner) == 0 || owner != (uint)processId) return true;
            var text = new StringBuilder(512);
            if (GetWindowTextW(window, text, text.Capacity) == 0) return true;
            var title = text.ToString();
            var address = addresses.FirstOrDefault(value => title.Contains(value, StringComparison.OrdinalIgnoreCase));
            if (address is not null) SetWindowTextW(window, title.Replace(address, hostname, StringComparison.OrdinalIgnoreCase));
            return true;
        }, IntPtr.Zero);
    }
}
