using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Lanlato.Agent.Core;
using Lanlato.Agent.CoreService;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exit code 2 means bad usage or not Windows; 1 a startup failure; 0 a clean stop.
        if (!OperatingSystem.IsWindows() || args is not ["--service", var configPath] || !Path.IsPathFullyQualified(configPath))
            return 2;
        try
        {
            if (!WindowsServiceHelpers.IsWindowsService()) throw new InvalidOperationException("LanlatoCore service mode requires SCM.");
            // With empty Args and defaults disabled, no command-line, environment or appsettings
            // sources feed the host.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = [],
                DisableDefaults = true,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoCore");
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(options =>
            {
                options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                // A worker fault stops the host rather than leaving it running with no work.
                options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
            });
            builder.Services.AddSingleton(_ => OperatingSystem.IsWindows()
                ? LanlatoCoreConfiguration.Load(configPath)
                : throw new PlatformNotSupportedException("Windows service required."));
            builder.Services.AddHostedService<CoreWorker>();
            await builder.Build().RunAsync();
            return Environment.ExitCode;
        }
        catch (Exception exception)
        {
            // Only the exception type is printed.
            Console.Error.WriteLine("LanlatoCore startup failed: " + exception.GetType().Name);
            return 1;
        }
    }
}

/// <summary>
/// The relay settings are read only when RelayEnabled is set; LeaseRenewalEnabled lets a relay
/// session follow confirmed renewals of its lease instead of ending at the first expiry.
/// </summary>
internal sealed record LanlatoCoreConfiguration(
    Guid InstallationId,
    string OwnerSid,
    string HeartbeatPath,
    ServerScope Scope,
    ExpectedPipePeer StorePeer,
    ExpectedPipePeer BrokerPeer,
    bool RelayEnabled = false,
    string? AccessTunnelName = null,
    int AccessWireGuardListenPort = 0,
    bool LeaseRenewalEnabled = false)
{
    public static LanlatoCoreConfiguration Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked before parsing, so an empty file or one over 16 KiB is never parsed.
        if (stream.Length is < 1 or > 16_384) throw new InvalidDataException("Invalid LanlatoCore configuration.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // StrictJson refuses duplicate names; unknown members and missing required constructor
        // parameters fail deserialization.
        using var document = StrictJson.ParseObject(bytes, 16_384);
        var configuration = document.Deserialize<LanlatoCoreConfiguration>(IpcSession.JsonOptions)
            ?? throw new InvalidDataException("Missing LanlatoCore configuration.");
        if (!Path.IsPathFullyQualified(configuration.HeartbeatPath))
            throw new InvalidDataException("LanlatoCore heartbeat path must be absolute.");
        // The Store answers only for this installation and scope, and the pipes belong to the
        // LanlatoCore service.
        if (configuration.InstallationId == Guid.Empty || configuration.Scope is null
            || configuration.Scope.OrganizationId == Guid.Empty || configuration.Scope.ServerId == Guid.Empty
            || !string.Equals(configuration.OwnerSid, PipePeerIdentity.ServiceSid("LanlatoCore"), StringComparison.Ordinal))
            throw new InvalidDataException("LanlatoCore service binding rejected.");
        // Core talks to the Store and to the broker's control pipe, and serves the broker's
        // authority queries; each peer is pinned to its service SID and image.
        if (configuration.StorePeer is null || !Path.IsPathFullyQualified(configuration.StorePeer.ImagePath)
            || !string.Equals(configuration.StorePeer.ServiceSid, PipePeerIdentity.ServiceSid("LanlatoStore"), StringComparison.Ordinal)
            || configuration.BrokerPeer is null || !Path.IsPathFullyQualified(configuration.BrokerPeer.ImagePath)
            || !string.Equals(configuration.BrokerPeer.ServiceSid, PipePeerIdentity.ServiceSid("LanlatoAccessBroker"), StringComparison.Ordinal))
            throw new InvalidDataException("LanlatoCore peer identity rejected.");
        // Relay sessions move the peer of the broker's server tunnel, so they need its name and
        // the WireGuard listen port the loopback pump feeds.
        if (configuration.RelayEnabled && (configuration.AccessTunnelName is null
            || !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(configuration.AccessTunnelName)
            || configuration.AccessWireGuardListenPort is < 1 or > 65535))
            throw new InvalidDataException("LanlatoCore relay configuration rejected.");
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.HeartbeatPath)!);
        return configuration;
    }
}
