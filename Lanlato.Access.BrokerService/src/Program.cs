using Lanlato.Access.BrokerService;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        // Exit codes are 0 for success, 1 for startup failure and 2 for usage or platform.
        if (!OperatingSystem.IsWindows()) return 2;
        if (args is not [ "--service" or "--stop-client-tunnels" or "--stop-managed-tunnels" or "--wireguard-tunnel", var path ]
            || !Path.IsPathFullyQualified(path))
        {
            Console.Error.WriteLine("Lanlato.Access.BrokerService --service|--stop-client-tunnels|--stop-managed-tunnels <absolute-config.json>");
            Console.Error.WriteLine("Lanlato.Access.BrokerService --wireguard-tunnel <absolute-tunnel.conf.dpapi>");
            return 2;
        }
        try
        {
            // The embedded WireGuard tunnel service that the broker installs runs as this program;
            // tunnel.dll runs its own service dispatcher, so no .NET host is built for it.
            if (args[0] == "--wireguard-tunnel") return EmbeddedWireGuardRuntime.RunTunnelService(path) ? 0 : 1;
            // The maintenance modes refuse to run unless the LanlatoAccessBroker service is
            // stopped.
            if (args[0] == "--stop-client-tunnels")
            {
                await AccessBrokerServiceConfiguration.Load(path).StopClientTunnelsAsync();
                return 0;
            }
            if (args[0] == "--stop-managed-tunnels")
            {
                await AccessBrokerServiceConfiguration.Load(path).StopManagedTunnelsAsync();
                return 0;
            }
            if (!WindowsServiceHelpers.IsWindowsService()) throw new InvalidOperationException("Access broker service mode requires SCM.");
            // With no args and defaults disabled, no command-line, environment or appsettings
            // sources reach the host.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], DisableDefaults = true, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoAccessBroker");
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(options =>
            {
                options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                // A worker fault stops the host rather than leaving the service running without it.
                options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
            });
            builder.Services.AddSingleton(_ => OperatingSystem.IsWindows()
                ? AccessBrokerServiceConfiguration.Load(path)
                : throw new PlatformNotSupportedException("Windows service required."));
            builder.Services.AddHostedService<AccessBrokerWorker>();
            await builder.Build().RunAsync();
            return Environment.ExitCode;
        }
        catch (Exception error)
        {
            // Only the exception type is printed.
            Console.Error.WriteLine("Lanlato Access broker startup failed: " + error.GetType().Name);
            return 1;
        }
    }
}
