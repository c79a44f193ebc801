using System.Diagnostics;
using System.Net.Sockets;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Names only the inbox RDP client under System32 of the given Windows directory, the one image the
/// WFP permit filter admits.
/// </summary>
public static class SafeMstscLauncher
{
    public static ProcessStartInfo CreateStartInfo(AccessRdpEndpoint endpoint, string windowsDirectory)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!Path.IsPathFullyQualified(windowsDirectory))
            throw new ArgumentException("Windows directory must be absolute.", nameof(windowsDirectory));
        // IPv6 literals are bracketed so the port colon stays unambiguous.
        var host = endpoint.Address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{endpoint.Address}]" : endpoint.Address.ToString();
        return new ProcessStartInfo(Path.Combine(windowsDirectory, "System32", "mstsc.exe"), $"/v:{host}:{endpoint.Port}") { UseShellExecute = false };
    }
}
