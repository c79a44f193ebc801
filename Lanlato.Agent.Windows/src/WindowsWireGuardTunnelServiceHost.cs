/*
 * Installs, inspects and removes WireGuard tunnel Windows services in one of two modes: a
 * hash-pinned wireguard.exe driven by its own install and uninstall verbs, or an embedded runtime
 * registered through sc.exe under a "WireGuardTunnel$" name. Install and uninstall both verify the
 * executable before doing anything, and install also checks the configuration file's name,
 * location and ACLs. Read splits a service's registry ImagePath with the Windows argument parser
 * and accepts only executable, mode switch and configuration path. Embedded removal uses Read to
 * confirm that the service belongs to this host before stopping and deleting it, and a failed
 * embedded install deletes the half-created service.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsWireGuardTunnelServiceHost : IWireGuardTunnelServiceHost
{
    /// <summary>
    /// Full path of the host executable; in embedded mode this is runtime.HostPath, which Read
    /// results are compared against on removal.
    /// </summary>
    private readonly string executable;
    /// <summary>
    /// 32 bytes decoded from the hex argument; remains null in embedded mode, where embedded.Verify
    /// takes the place of the hash check.
    /// </summary>
    private readonly byte[] expectedSha256;
    /// <summary>
    /// Null selects the wireguard.exe mode and non-null the embedded mode; this choice sets the
    /// expected command-line switch in Read and the install and uninstall route.
    /// </summary>
    private readonly EmbeddedWireGuardRuntime embedded;
    /// <summary>
    /// May be null; handed unchanged to CleanupKey.VerifyAcl for the configuration directory and
    /// file.
    /// </summary>
    private readonly IReadOnlyCollection<string> configurationAclSids;

    /// <summary>
    /// Splits a command line by Windows rules into one allocated block of string pointers that must
    /// be released with LocalFree.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(
        string commandLine, out int argumentCount);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    public WindowsWireGuardTunnelServiceHost(
        string wireGuardExecutablePath, string expectedSha256Hex,
        IReadOnlyCollection<string> configurationAclSids = null)
    {
        // Path and hash format are validated before the file is hashed, and the hash is checked
        // once here so a wrong file fails at construction.
        executable = ValidateExecutable(
            wireGuardExecutablePath, expectedSha256Hex, out expectedSha256);
        this.configurationAclSids = configurationAclSids;
        VerifyExecutable();
    }

    public WindowsWireGuardTunnelServiceHost(
        EmbeddedWireGuardRuntime runtime,
        IReadOnlyCollection<string> configurationAclSids = null)
    {
        // No verification happens here; in embedded mode the runtime is verified at each install
        // and uninstall instead.
        embedded = runtime;
        executable = runtime.HostPath;
        this.configurationAclSids = configurationAclSids;
    }

    public WireGuardTunnelServiceObservation Read(string serviceName)
    {
        // The name is validated before it is concatenated into the registry path, so it cannot
        // point outside the Services key.
        ValidateServiceName(serviceName);
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + serviceName, false);
        // Null means the service does not exist; RemoveEmbeddedAsync treats that as already
        // removed.
        if (key is null) { return null; }
        string imagePath = key.GetValue("ImagePath") as string ??
            throw new InvalidDataException("WireGuard service ImagePath is missing.");
        // A missing ObjectName value defaults to LocalSystem.
        string account = key.GetValue("ObjectName") as string ?? "LocalSystem";
        // -1 marks a Start value that is absent or not a DWORD.
        int startType = key.GetValue("Start") is int start ? start : -1;
        string[] arguments = ParseCommandLine(imagePath);
        string expectedArgument = embedded is null ? "/tunnelservice" : "--wireguard-tunnel";
        // Exactly three arguments are required, e.g. "C:\a\host.exe", "--wireguard-tunnel",
        // "C:\c\office.conf.dpapi".
        if (arguments.Length != 3 ||
            !string.Equals(arguments[1], expectedArgument, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "WireGuard service command line rejected.");
        }
        string status;
        try
        {
            using ServiceController controller = new(serviceName);
            // ServiceController throws InvalidOperationException when the service cannot be
            // queried; it is rewrapped so callers see the same exception type as the other
            // rejections.
            status = controller.Status.ToString();
        }
        catch (InvalidOperationException error)
        {
            throw new InvalidDataException(
                "WireGuard service status unavailable.", error);
        }
        // Paths are normalized with GetFullPath so RemoveEmbeddedAsync can compare the executable
        // with a plain string comparison.
        return new WireGuardTunnelServiceObservation(
            serviceName, Path.GetFullPath(arguments[0]),
            Path.GetFullPath(arguments[2]), account, startType, status);
    }

    public async Task InstallAsync(
        string configurationPath, CancellationToken cancellation)
    {
        // The executable is checked before the configuration, and both checks run before any
        // process is started.
        VerifyExecutable();
        VerifyConfiguration(configurationPath, configurationAclSids);
        if (embedded is not null)
        {
            await InstallEmbeddedAsync(
                configurationPath, cancellation).ConfigureAwait(false);
            return;
        }
        // wireguard.exe runs under a job with a 15 s timeout, a 128 MiB memory cap and one active
        // process.
        JobResult result = await JobProcess.RunAsync(executable, new[]
        {
            "/installtunnelservice", configurationPath
        }, TimeSpan.FromSeconds(15), hardProcessMemoryBytes: 128 * 1024 * 1024,
           activeProcessLimit: 1, cancellation, terminationGraceSeconds: 10).ConfigureAwait(false);
        // Success requires both a confirmed exit and exit code zero; anything else counts as
        // failure.
        if (!result.ExitConfirmed || result.ExitCode != 0)
        {
            throw new InvalidDataException("WireGuard tunnel installation failed.");
        }
    }

    public async Task UninstallAsync(
        string tunnelName, CancellationToken cancellation)
    {
        VerifyExecutable();
        // The tunnel name is validated before it becomes a process argument or a service name.
        if (!AccessWindowsDataplanePlan.CreateTunnelNameIsValid(tunnelName))
        {
            throw new InvalidDataException("WireGuard tunnel name rejected.");
        }
        if (embedded is not null)
        {
            await RemoveEmbeddedAsync(
                "WireGuardTunnel$" + tunnelName, cancellation).ConfigureAwait(false);
            return;
        }
        JobResult result = await JobProcess.RunAsync(executable, new[]
        {
            "/uninstalltunnelservice", tunnelName
        }, TimeSpan.FromSeconds(15), hardProcessMemoryBytes: 128 * 1024 * 1024,
           activeProcessLimit: 1, cancellation, terminationGraceSeconds: 10).ConfigureAwait(false);
        if (!result.ExitConfirmed || result.ExitCode != 0)
        {
            throw new InvalidDataException("WireGuard tunnel removal failed.");
        }
    }

    private async Task InstallEmbeddedAsync(
        string configurationPath, CancellationToken cancellation)
    {
        // VerifyConfiguration has already enforced the ".conf.dpapi" suffix, so slicing it off
        // cannot underflow; "office.conf.dpapi" yields tunnel "office" and service
        // "WireGuardTunnel$office".
        string fileName = Path.GetFileName(configurationPath);
        string tunnel = fileName[..^".conf.dpapi".Length];
        string name = "WireGuardTunnel$" + tunnel;
        // Both paths are quoted so spaces survive; Read later splits this exact string and expects
        // the same three parts.
        string command = $"\"{executable}\" --wireguard-tunnel \"{configurationPath}\"";
        // sc.exe takes each "key=" and its value as separate arguments; demand start is Start
        // value 3, which RemoveEmbeddedAsync requires before it will delete the service.
        await RunScAsync(new[]
        {
            "create", name, "binPath=", command, "type=", "own", "start=", "demand",
            "error=", "normal", "depend=", "Nsi/TcpIp", "DisplayName=", "Lanlato Access VPN (" + tunnel + ")"
        }, cancellation).ConfigureAwait(false);
        try
        {
            // Gives the service its own service SID.
            await RunScAsync(new[] { "sidtype", name, "unrestricted" }, cancellation).ConfigureAwait(false);
            using ServiceController controller = new(name);
            controller.Start();
        }
        catch
        {
            // Cleanup runs with CancellationToken.None so a cancelled install still removes the
            // created service before the original error is rethrown.
            await RemoveEmbeddedAsync(name, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task RemoveEmbeddedAsync(string name, CancellationToken cancellation)
    {
        // Read also validates the name and the command line; a missing service returns
        // immediately.
        WireGuardTunnelServiceObservation observed = Read(name);
        if (observed is null) { return; }
        // Refuses to stop or delete a service that does not run this host, is not demand-start
        // (3), or does not run as SYSTEM.
        if (!string.Equals(observed.ExecutablePath, executable, StringComparison.OrdinalIgnoreCase) ||
            observed.StartType != 3 ||
            observed.AccountName is not ("LocalSystem" or @"NT AUTHORITY\SYSTEM"))
        {
            throw new UnauthorizedAccessException("Embedded WireGuard service ownership rejected.");
        }
        cancellation.ThrowIfCancellationRequested();
        using ServiceController controller = new(name);
        // Stop is only sent when the service is neither stopped nor already stopping.
        if (controller.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
        {
            controller.Stop();
        }
        // Throws if the service is not stopped within 12 s, so the delete below only runs on a
        // stopped service.
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(12));
        await RunScAsync(new[] { "delete", name }, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// sc.exe is taken from the system directory, not resolved through PATH.
    /// </summary>
    private static async Task RunScAsync(string[] args, CancellationToken cancellation)
    {
        JobResult result = await JobProcess.RunAsync(
            Path.Combine(Environment.SystemDirectory, "sc.exe"), args,
            TimeSpan.FromSeconds(12), hardProcessMemoryBytes: 128 * 1024 * 1024,
            activeProcessLimit: 1, cancellation, terminationGraceSeconds: 10).ConfigureAwait(false);
        if (!result.ExitConfirmed || result.ExitCode != 0)
        {
            throw new InvalidDataException("Embedded WireGuard service operation failed.");
        }
    }

    /// <summary>
    /// Outside embedded mode the file is re-hashed on every call and compared in constant time with
    /// the pinned digest.
    /// </summary>
    private void VerifyExecutable()
    {
        if (embedded is not null)
        {
            embedded.Verify();
            return;
        }
        using FileStream stream = new(
            executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(stream), expectedSha256))
        {
            throw new UnauthorizedAccessException(
                "WireGuard service executable identity rejected.");
        }
    }

    /// <summary>
    /// Rejects relative paths, any file name other than wireguard.exe, missing files, reparse
    /// points and hashes that are not 64 hex characters (32 bytes).
    /// </summary>
    private static string ValidateExecutable(
        string path, string hash, out byte[] expected)
    {
        if (!Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetFileName(path), "wireguard.exe",
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
            hash.Length != 64 || hash.Any(value => !Uri.IsHexDigit(value)))
        {
            throw new UnauthorizedAccessException(
                "WireGuard service executable rejected.");
        }
        expected = Convert.FromHexString(hash);
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Static and internal, so it can be called without a host instance.
    /// </summary>
    internal static void VerifyConfiguration(
        string path,
        IReadOnlyCollection<string> permittedSids = null)
    {
        string name = Path.GetFileName(path);
        // The file name must end in ".conf.dpapi" with a valid tunnel name before it, e.g.
        // "office.conf.dpapi"; reparse points are rejected.
        if (!Path.IsPathFullyQualified(path) ||
            !name.EndsWith(".conf.dpapi", StringComparison.Ordinal) ||
            !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(
                name[..^".conf.dpapi".Length]) ||
            !File.Exists(path) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new UnauthorizedAccessException(
                "WireGuard service configuration rejected.");
        }
        // Both the containing directory and the file pass through CleanupKey.VerifyAcl, the
        // directory with the flag set to true.
        CleanupKey.VerifyAcl(Path.GetDirectoryName(path), true, permittedSids);
        CleanupKey.VerifyAcl(path, false, permittedSids);
    }

    private static void ValidateServiceName(string value)
    {
        // "WireGuardTunnel$office" passes when "office" is a valid tunnel name; any other prefix
        // is rejected.
        if (!value.StartsWith("WireGuardTunnel$", StringComparison.Ordinal) ||
            !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(
                value["WireGuardTunnel$".Length..]))
        {
            throw new InvalidDataException("WireGuard service name rejected.");
        }
    }

    private static string[] ParseCommandLine(string commandLine)
    {
        nint values = CommandLineToArgvW(commandLine, out int count);
        // A failed call, an empty result or more than 8 arguments is rejected before any pointer
        // is read.
        if (values == 0 || count < 1 || count > 8)
        {
            throw new InvalidDataException("WireGuard service command line rejected.");
        }
        try
        {
            string[] arguments = new string[count];
            for (int index = 0; index < count; index++)
            {
                // The block is a contiguous array of pointers, so entry index lies at offset index
                // × pointer size.
                arguments[index] = Marshal.PtrToStringUni(
                    Marshal.ReadIntPtr(values, index * nint.Size)) ??
                    throw new InvalidDataException("WireGuard service argument rejected.");
            }
            return arguments;
        }
        finally
        {
            // The block is freed even when an argument is rejected.
            LocalFree(values);
        }
    }
}
