/*
 * Entry point of the LanlatoTransport Windows service. It accepts exactly "--service" and an
 * absolute config path, then builds a host that runs TransportWorker under the service control
 * manager. Host defaults are off, so logging and configuration are only what is added here. Any
 * exception during startup or run is reported by type name on stderr and ends the process with
 * code 1.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Lanlato.Agent.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exit codes are 0 for success, 1 for a startup failure and 2 for bad usage or a machine
        // that is not Windows.
        if (!OperatingSystem.IsWindows() || args.Length != 2 || args[0] != "--service" || !Path.IsPathFullyQualified(args[1]))
        { Console.Error.WriteLine("LanlatoTransport --service <absolute-local-config.json>"); return 2; }
        try
        {
            // Started from a console rather than by the service control manager, this throws and
            // the process exits with code 1.
            if (!WindowsServiceHelpers.IsWindowsService()) throw new InvalidOperationException("Transport service mode requires SCM.");
            // The empty Args keep the command line out of host configuration, since args[1] is
            // used only as the config path.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = [],
                DisableDefaults = true,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoTransport");
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(options =>
            {
                options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                // A worker that throws stops the whole host rather than leaving the service
                // running without it.
                options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
            });
            // The factory runs when the worker is first constructed at host start, so a config
            // that fails to load surfaces from RunAsync and exits with 1.
            builder.Services.AddSingleton(_ => OperatingSystem.IsWindows()
                ? TransportConfiguration.Load(args[1])
                : throw new PlatformNotSupportedException("Windows service required."));
            builder.Services.AddHostedService<TransportWorker>();
            await builder.Build().RunAsync();
            // Returns the process exit code as it stands after the host stops, not a fixed 0.
            return Environment.ExitCode;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Lanlato Transport startup failed: " + exception.GetType().Name);
            return 1;
        }
    }
}
