/*
 * Validates a JSON configuration file and runs one of five store commands. Initialize, check and
 * maintain load the configuration up front, act once on the state store and return. Console and
 * service modes build a generic host that runs StoreWorker, loading the configuration only through
 * a singleton factory. Exit codes are 0 on success, 1 on any startup exception, 2 on the wrong OS
 * or bad usage, and 3 on a failed integrity check.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Host;
using Lanlato.Agent.Store;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

/// <summary>
/// The optional members default to null or an empty Guid. A non-default InstallationId switches on
/// the IPC checks in Load.
/// </summary>
internal sealed record HostConfiguration(string DatabasePath, StoreInitialization Initialization, Guid InstallationId = default, string? OwnerSid = null, ExpectedPipePeer[]? Clients = null, string? HeartbeatPath = null, string? DispatchPath = null, string? OutboxPath = null)
{
    /// <summary>
    /// Excluded from JSON so a config file cannot set it; Load fills it afterwards.
    /// </summary>
    [JsonIgnore] public string ConfigPath { get; init; } = string.Empty;
    public static HostConfiguration Load(string path)
    {
        // The 1 to 65536 byte bound runs before the buffer below is sized from the stream length,
        // so an empty file or one over 64 KiB is rejected without being read.
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute local configuration required."); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (stream.Length is < 1 or > 65536) throw new InvalidDataException("Configuration size limit."); 
        // Unmapped properties throw, and RespectRequiredConstructorParameters fails a document
        // that omits DatabasePath or Initialization. A JSON literal null deserializes to null and
        // is rejected here.
        var bytes=new byte[(int)stream.Length]; stream.ReadExactly(bytes); using var document=StrictJson.ParseCommand(bytes); var configuration=document.Deserialize<HostConfiguration>(new JsonSerializerOptions{UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,RespectRequiredConstructorParameters=true})??throw new InvalidDataException("Missing configuration.");
        // This catches an Initialization that is present but explicitly null, which the presence
        // check above lets through.
        if (!Path.IsPathFullyQualified(configuration.DatabasePath) || configuration.Initialization is null) throw new InvalidDataException("Invalid Store configuration.");
        if (configuration.HeartbeatPath is not null && !Path.IsPathFullyQualified(configuration.HeartbeatPath)) throw new InvalidDataException("Store heartbeat path must be absolute.");
        if (configuration.DispatchPath is not null && !Path.IsPathFullyQualified(configuration.DispatchPath)) throw new InvalidDataException("Store dispatch path must be absolute.");
        if (configuration.OutboxPath is not null && !Path.IsPathFullyQualified(configuration.OutboxPath)) throw new InvalidDataException("Store outbox path must be absolute.");
        // The IPC settings are required only once InstallationId is set. For example, nine Clients
        // fail, while an empty array passes.
        if (configuration.InstallationId!=default && (string.IsNullOrWhiteSpace(configuration.OwnerSid) || configuration.Clients is null || configuration.Clients.Length>8)) throw new InvalidDataException("Invalid Store IPC configuration.");
        // The with-expression returns a copy carrying the normalized absolute path of the file
        // that was read.
        return configuration with { ConfigPath = Path.GetFullPath(path) };
    }
}

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) return 2;
        // Exactly two arguments are accepted: the command and the config path.
        if (args.Length != 2 || args[0] is not "--initialize-store" and not "--check-store" and not "--maintain-store" and not "--console-store" and not "--service-store")
        { Console.Error.WriteLine("Lanlato.Agent.Host --initialize-store|--check-store|--maintain-store|--console-store|--service-store <absolute-local-config.json>"); return 2; }
        try
        {
            if (args[0] is not "--console-store" and not "--service-store")
            {
                var configuration=HostConfiguration.Load(args[1]);
                if (args[0]=="--initialize-store")
                {
                    using var store=StateStore.Create(configuration.DatabasePath, configuration.Initialization);
                    Console.WriteLine(JsonSerializer.Serialize(store.Health()));
                    return 0;
                }
                if (args[0]=="--check-store")
                {
                    using var store=StateStore.Open(configuration.DatabasePath, configuration.Initialization.Binding);
                    // Any integrity result other than "ok" exits with 3 and prints nothing.
                    var integrity=store.CheckIntegrity(); if (integrity!="ok") return 3;
                    Console.WriteLine(JsonSerializer.Serialize(store.Health()with{Integrity=integrity}));
                    return 0;
                }
                if (args[0]=="--maintain-store"){StateStore.MaintainExternal(configuration.DatabasePath, configuration.Initialization.Binding);return 0;}
            }
            // This refuses service mode outside the service control manager, so the service-only
            // logging setup never runs interactively.
            if (args[0]=="--service-store" && !WindowsServiceHelpers.IsWindowsService())
            { throw new InvalidOperationException("Service mode must be started by SCM; use console mode for local diagnostics."); }
            // DisableDefaults and empty Args leave out the default configuration sources, so only
            // the JSON file configures the store.
            var builder=Host.CreateApplicationBuilder(new HostApplicationBuilderSettings{Args=[],DisableDefaults=true,ContentRootPath=AppContext.BaseDirectory});
            if (args[0]=="--service-store") builder.Services.AddWindowsService(options=>options.ServiceName="LanlatoStore");
            builder.Logging.ClearProviders();
            // In service mode no logging provider is registered at all.
            if (args[0]!="--service-store") builder.Logging.AddSimpleConsole(options=>options.SingleLine=true);
            // A faulting worker stops the host instead of leaving it idle.
            builder.Services.Configure<HostOptions>(options=>{options.ShutdownTimeout=TimeSpan.FromSeconds(5);options.BackgroundServiceExceptionBehavior=BackgroundServiceExceptionBehavior.StopHost;});
            // The factory runs when the singleton is first resolved, so config errors surface
            // during host startup.
            builder.Services.AddSingleton(_ => HostConfiguration.Load(args[1]));
            builder.Services.AddHostedService<StoreWorker>();
            await builder.Build().RunAsync();
            // This returns whatever exit code was set during the run.
            return Environment.ExitCode;
        }
        catch (StoreException error){Console.Error.WriteLine($"Lanlato Store startup failed: StoreException code={error.Code}");return 1;}
        catch (Exception error){Console.Error.WriteLine($"Lanlato Store startup failed: {error.GetType().Name}");return 1;}
    }
}
