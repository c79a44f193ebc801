namespace Lanlato.Agent.Windows;

/// <summary>
/// Installs, verifies and removes the service of one tunnel through its host. A service is owned
/// only when it runs this executable with this configuration as LocalSystem, with the start type
/// its installer gives it: demand for the embedded host, automatic for wireguard.exe.
/// </summary>
public sealed class WireGuardTunnelLifecycle
{
    private const int Polls = 24;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private readonly IWireGuardTunnelServiceHost host;
    private readonly string executablePath;
    private readonly string configurationPath;
    private readonly string tunnelName;
    private readonly bool embedded;
    private readonly bool requireRunning;

    /// <summary>
    /// With requireRunning, installation is verified only once the service runs; otherwise a
    /// service still starting is accepted. The server tunnel needs it, because its platform
    /// effects configure the tunnel right after installation.
    /// </summary>
    public WireGuardTunnelLifecycle(
        IWireGuardTunnelServiceHost host,
        string executablePath,
        string configurationPath,
        string tunnelName,
        bool embedded = false,
        bool requireRunning = false)
    {
        this.host = host;
        this.executablePath = executablePath;
        this.configurationPath = configurationPath;
        this.tunnelName = tunnelName;
        this.embedded = embedded;
        this.requireRunning = requireRunning;
    }

    private string ServiceName => "WireGuardTunnel$" + tunnelName;

    public bool IsInstalledAndOwned() => host.Read(ServiceName) is { } observed && Owned(observed);

    public async Task InstallAndVerifyAsync(CancellationToken cancellation)
    {
        WireGuardTunnelServiceObservation observed = host.Read(ServiceName);
        if (observed is not null)
        {
            if (!Owned(observed))
            {
                throw new UnauthorizedAccessException("WireGuard tunnel service ownership rejected.");
            }
            if (observed.Status == "Running") { return; }
            // A stopped owned service, such as a demand-start tunnel after a reboot, is replaced:
            // the host can only install and remove.
            await UninstallAndVerifyAsync(cancellation).ConfigureAwait(false);
        }
        await host.InstallAsync(configurationPath, cancellation).ConfigureAwait(false);
        await PollAsync(value =>
        {
            if (value is null || !Owned(value))
            {
                throw new UnauthorizedAccessException("WireGuard tunnel service installation rejected.");
            }
            return value.Status == "Running" || (!requireRunning && value.Status == "StartPending");
        }, "WireGuard tunnel service did not start.", cancellation).ConfigureAwait(false);
    }

    public async Task UninstallAndVerifyAsync(CancellationToken cancellation)
    {
        WireGuardTunnelServiceObservation observed = host.Read(ServiceName);
        if (observed is null) { return; }
        // Another service under this name is left alone and reported.
        if (!Owned(observed))
        {
            throw new UnauthorizedAccessException("WireGuard tunnel service ownership rejected.");
        }
        await host.UninstallAsync(tunnelName, cancellation).ConfigureAwait(false);
        // A deleted service can linger until its last handle closes, so absence is polled.
        await PollAsync(value => value is null, "WireGuard tunnel service removal failed.", cancellation)
            .ConfigureAwait(false);
    }

    private bool Owned(WireGuardTunnelServiceObservation value) =>
        string.Equals(value.ExecutablePath, Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(value.ConfigurationPath, Path.GetFullPath(configurationPath), StringComparison.OrdinalIgnoreCase) &&
        value.AccountName is "LocalSystem" or @"NT AUTHORITY\SYSTEM" &&
        value.StartType == (embedded ? 3 : 2);

    private async Task PollAsync(
        Func<WireGuardTunnelServiceObservation, bool> done, string failure, CancellationToken cancellation)
    {
        // About twelve seconds in all, the same bound the host gives a service stop.
        for (int poll = 0; !done(host.Read(ServiceName)); poll++)
        {
            if (poll == Polls) { throw new InvalidDataException(failure); }
            await Task.Delay(PollInterval, cancellation).ConfigureAwait(false);
        }
    }
}
