using System.Diagnostics;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Names only the inbox RDP client under System32 of the given Windows directory, the one image the
/// WFP permit filter admits. The launcher builds the command line itself from the plan's permit
/// filter, so no arguments are set here.
/// </summary>
public static class SafeMstscLauncher
{
    public static ProcessStartInfo CreateStartInfo(AccessRdpEndpoint endpoint, string windowsDirectory)
    {
        if (!Path.IsPathFullyQualified(windowsDirectory))
            throw new ArgumentException("Windows directory must be absolute.", nameof(windowsDirectory));
        return new ProcessStartInfo(Path.Combine(windowsDirectory, "System32", "mstsc.exe")) { UseShellExecute = false };
    }
}
