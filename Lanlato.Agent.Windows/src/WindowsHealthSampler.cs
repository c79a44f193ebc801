/*
 * Samples Windows health by running a fixed PowerShell script in a child powershell.exe from the
 * system directory and deserializing its compressed JSON into AgentV3WindowsHealth. CaptureAsync
 * gathers the RDP port, firewall profile states, Defender real-time and threat state, and an
 * offline pending-update count, each in its own try block, so a failing probe only leaves its
 * field unset. CheckUpdatesAsync runs an online update search with a longer timeout instead. Both
 * go through ReadAsync, which returns null on non-Windows hosts, non-zero exit, oversized output,
 * timeout, cancellation or JSON that fails to parse.
 */
using System.Diagnostics;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public static class WindowsHealthSampler
{
    /// <summary>
    /// The update count is reported only if the last successful search is within one day, the
    /// offline search returns ResultCode 2 and the count is at most 10,000. collected_at is set
    /// again at the end, so it marks when probing finished.
    /// </summary>
    private const string ReadStatus = """
$ErrorActionPreference = 'Stop'
$result = @{ collected_at = [DateTimeOffset]::UtcNow.ToString('o') }
try {
    $value = (Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp' -Name PortNumber).PortNumber
    if ($value -ge 1 -and $value -le 65535) { $result.rdp_port = $value }
} catch {}
try {
    $policy = New-Object -ComObject HNetCfg.FwPolicy2
    $result.firewall_profiles = @{ domain = $policy.FirewallEnabled(1); private = $policy.FirewallEnabled(2); public = $policy.FirewallEnabled(4) }
} catch {}
try {
    $defender = Get-MpComputerStatus
    if ($null -ne $defender -and $null -ne $defender.RealTimeProtectionEnabled) {
        $result.defender_realtime_enabled = [bool]$defender.RealTimeProtectionEnabled
        if (-not $result.defender_realtime_enabled) { $result.defender_status = 'disabled' }
        else {
            $active = @(Get-MpThreat | Where-Object IsActive)
            if ($active.Count) { $result.defender_status = 'threat' }
            elseif ($defender.DefenderSignaturesOutOfDate) { $result.defender_status = 'warning' }
            else { $result.defender_status = 'ok' }
        }
    }
} catch {}
try {
    $lastScan = (New-Object -ComObject Microsoft.Update.AutoUpdate).Results.LastSearchSuccessDate
    if ($null -ne $lastScan -and $lastScan -ge (Get-Date).AddDays(-1)) {
        $search = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
        $search.Online = $false
        $updates = $search.Search("IsInstalled=0 and IsHidden=0 and Type='Software'")
        if ($updates.ResultCode -eq 2 -and $updates.Updates.Count -le 10000) {
            $result.windows_update_pending_count = $updates.Updates.Count
        }
    }
} catch {}
$result.collected_at = [DateTimeOffset]::UtcNow.ToString('o')
$result | ConvertTo-Json -Compress -Depth 3
""";

    public static Task<AgentV3WindowsHealth> CaptureAsync(CancellationToken stoppingToken = default) =>
        ReadAsync(ReadStatus, TimeSpan.FromSeconds(25), stoppingToken);

    /// <summary>
    /// Online search with service auto-upgrade turned off; any other result code or more than
    /// 10,000 updates exits with 1, which ReadAsync turns into null.
    /// </summary>
    private const string CheckConfiguredUpdates = """
$ErrorActionPreference = 'Stop'
$search = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
$search.ClientApplicationID = 'Lanlato Access'
$search.CanAutomaticallyUpgradeService = $false
$search.Online = $true
$updates = $search.Search("IsInstalled=0 and IsHidden=0 and Type='Software'")
if ($updates.ResultCode -ne 2 -or $updates.Updates.Count -gt 10000) { exit 1 }
@{ collected_at = [DateTimeOffset]::UtcNow.ToString('o'); windows_update_pending_count = $updates.Updates.Count } |
    ConvertTo-Json -Compress
""";

    public static Task<AgentV3WindowsHealth> CheckUpdatesAsync(CancellationToken stoppingToken) =>
        ReadAsync(CheckConfiguredUpdates, TimeSpan.FromMinutes(2), stoppingToken);

    /// <summary>
    /// Passes the script as a single ArgumentList entry, so it needs no quoting, with profile
    /// loading and interaction disabled. A linked token cancels after the timeout or with the
    /// caller's token, and both output streams are drained while waiting for exit, so a full pipe
    /// cannot stall the child.
    /// </summary>
    private static async Task<AgentV3WindowsHealth> ReadAsync(
        string script, TimeSpan timeout, CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return null!;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.System);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(
                    root, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        foreach (var argument in new[]
        {
            "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script,
        })
                process.StartInfo.ArgumentList.Add(argument);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        deadline.CancelAfter(timeout);
        try
        {
            if (!process.Start()) return null!;
            var output = process.StandardOutput.ReadToEndAsync(deadline.Token);
            var errors = process.StandardError.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token);
            await errors;
            var text = await output;
            // A non-zero exit or more than 4096 characters of output yields null, as does an
            // output of JSON null.
            return process.ExitCode == 0 && text.Length <= 4096
                ? JsonSerializer.Deserialize<AgentV3WindowsHealth>(text, AgentV3Wire.Json)!
                : null!;
        }
        catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { } return null!; }
        catch (System.ComponentModel.Win32Exception) { return null!; }
        catch (JsonException) { return null!; }
    }
}
