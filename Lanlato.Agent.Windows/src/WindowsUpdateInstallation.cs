/*
 * Provides two Windows-only helpers: one reads the system boot counter from the registry, and the
 * other runs a Microsoft Defender quick scan through PowerShell and maps the script's exit into a
 * WindowsUpdateInstallResult. The scan method checks its start deadline first and then runs a
 * fixed script as a child job. Only a confirmed exit that did not time out and was not cancelled
 * becomes succeeded, rejected, failed or unknown_outcome by exit code; any other ending is
 * reported as unknown_outcome.
 */
using Lanlato.Agent.Core;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsBootCounter
{
    private const string Path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters";

    public static long Read()
    {
        using var parameters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Path)
            ?? throw new System.IO.InvalidDataException("Windows BootId registry key is unavailable.");
        // A DWORD comes back as int and is reinterpreted as unsigned, so -1 becomes 4294967295. A
        // QWORD must be non-negative. A missing value or any other type throws, as does a missing
        // key.
        return parameters.GetValue("BootId", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) switch
        {
            int value => unchecked((uint)value),
            long value when value >= 0 => value,
            _ => throw new System.IO.InvalidDataException("Windows BootId is unavailable."),
        };
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsDefenderQuickScan
{
    /// <summary>
    /// Exit 3 means Defender scanning is unavailable or antivirus is off. Exit 4 means
    /// QuickScanEndTime did not move past its earlier value, or falls more than two seconds before
    /// the start, so the scan's completion cannot be confirmed. Stop makes other errors end with a
    /// nonzero code.
    /// </summary>
    private const string Scan = """
$ErrorActionPreference = 'Stop'
if (-not (Get-Command Start-MpScan -Module Defender -ErrorAction SilentlyContinue)) { exit 3 }
$previous = Get-MpComputerStatus
if (-not $previous.AntivirusEnabled) { exit 3 }
$started = Get-Date
Start-MpScan -ScanType QuickScan -ErrorAction Stop
$observed = (Get-MpComputerStatus).QuickScanEndTime
if ($null -eq $observed -or $observed -le $previous.QuickScanEndTime -or $observed -lt $started.AddSeconds(-2)) { exit 4 }
""";

    public static async Task<WindowsUpdateInstallResult> RunAsync(DateTimeOffset startDeadline, CancellationToken cancellation)
    {
        // The deadline only gates starting; once launched, the scan may run past it, bounded by
        // the 25-minute timeout.
        if (DateTimeOffset.UtcNow >= startDeadline)
            return new("rejected", "E_WINDOWS_UPDATE_WINDOW_CLOSED", 0, 0, false, false, UpdateCheck: null);
        var result = await JobProcess.RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command", Scan], TimeSpan.FromMinutes(25), 128 * 1024 * 1024, 1, cancellation,
            terminationGraceSeconds: 10);
        // Exit codes are trusted only when the process ended on its own with a confirmed exit. A
        // timeout, cancellation or unconfirmed exit leaves the scan's effect unknown.
        return result switch
        {
            { TimedOut: false, Cancelled: false, ExitConfirmed: true, ExitCode: 0u } =>
                new("succeeded", null, 0, 0, false, false, UpdateCheck: null),
            { TimedOut: false, Cancelled: false, ExitConfirmed: true, ExitCode: 3u } =>
                new("rejected", "E_DEFENDER_SCAN_UNAVAILABLE", 0, 0, false, false, UpdateCheck: null),
            { TimedOut: false, Cancelled: false, ExitConfirmed: true, ExitCode: 4u } =>
                new("unknown_outcome", "E_DEFENDER_SCAN_OUTCOME_UNKNOWN", 0, 0, false, false, UpdateCheck: null),
            { TimedOut: false, Cancelled: false, ExitConfirmed: true } => new("failed", "E_DEFENDER_SCAN_FAILED", 0, 0, false, false, UpdateCheck: null),
            _ => new("unknown_outcome", "E_DEFENDER_SCAN_OUTCOME_UNKNOWN", 0, 0, false, false, UpdateCheck: null),
        };
    }
}
