/*
 * Chooses a mode from the exact shape of the arguments. "--service" runs CollectorWorker as a
 * Windows service with the configuration built by DI. "--validate-checkpoint", "--probe", "--tail"
 * and "--read" are one-shot console commands. Exit codes are 0 for success, 4 when a read reports
 * a source gap, 1 for any exception, and 2 for non-Windows, unmatched arguments or an out-of-range
 * checkpoint file. A failure in service mode also leaves last-error.log beside the heartbeat file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Uses the same exit code 2 as unrecognised arguments.
        if (!OperatingSystem.IsWindows()) return 2;
        try
        {
            // A relative path does not match here, and because no later pattern matches either,
            // the call ends with exit code 2.
            if (args is [ "--service", var serviceConfig ] && Path.IsPathFullyQualified(serviceConfig))
            {
                // With DisableDefaults and empty Args, the host adds no default configuration
                // sources and the command line never feeds host configuration.
                var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], DisableDefaults = true, ContentRootPath = AppContext.BaseDirectory });
                builder.Services.AddWindowsService(options => options.ServiceName = "LanlatoCollector");
                builder.Logging.ClearProviders();
                builder.Services.Configure<HostOptions>(options =>
                {
                    options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                    // An exception thrown by the worker stops the host instead of leaving the
                    // service running without it.
                    options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost;
                });
                // The factory runs when the singleton is first resolved, so a bad configuration
                // throws during host startup and reaches the catch below.
                builder.Services.AddSingleton(_ => !OperatingSystem.IsWindows()
                    ? throw new PlatformNotSupportedException("Windows service required.")
                    : CollectorServiceConfiguration.Load(serviceConfig));
                builder.Services.AddHostedService<CollectorWorker>();
                await builder.Build().RunAsync();
                return Environment.ExitCode;
            }
            if (args is [ "--validate-checkpoint", var path ] && Path.IsPathFullyQualified(path)) {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A 0-byte or oversized file returns 2 without parsing, and ParseObject is given
                // the same 2048-byte limit.
                if (file.Length is < 1 or > 2048) return 2;
                var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
                using var checkpointDocument = StrictJson.ParseObject(bytes, 2048);
                // A null result or a failed validation throws and becomes exit code 1, so "valid"
                // is printed only when both pass.
                CollectorRecovery.ValidateCheckpoint(
                    System.Text.Json.JsonSerializer.Deserialize<CollectorCheckpoint>(
                            checkpointDocument, new JsonSerializerOptions
                            {
                                UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                                RespectRequiredConstructorParameters = true
                            }) ?? throw new InvalidDataException("Missing Collector checkpoint."));
                Console.WriteLine("valid"); return 0;
            }
            // Created only after the service and validation modes have been ruled out.
            var collector = new SecurityEventCollector();
            if (args is ["--probe"])
            {
                // Reads from the position just captured and prints only the gap flag, the reason
                // and the event count, not the events themselves.
                var tail = collector.CaptureTail();
                var probe = collector.Read(tail);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new {
                    probe.SourceGap, probe.Reason, Count = probe.Events.Length }));
                return probe.SourceGap ? 4 : 0;
            }
            if (args is ["--tail"])
            {
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(collector.CaptureTail()));
                return 0;
            }
            if (args is [ "--read", var checkpointPath ] && Path.IsPathFullyQualified(checkpointPath))
            {
                using var file = new FileStream(checkpointPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (file.Length is < 1 or > 2048) return 2;
                var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
                using var checkpointDocument = StrictJson.ParseObject(bytes, 2048);
                // Applies the same size limit and strict parsing as --validate-checkpoint.
                var checkpoint = System.Text.Json.JsonSerializer.Deserialize<CollectorCheckpoint>(checkpointDocument,
                    new JsonSerializerOptions
                    {
                        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                        RespectRequiredConstructorParameters = true
                    })!;
                var batch = collector.Read(checkpoint);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(batch));
                // The batch is printed even when a gap is reported, and the gap shows only in the
                // exit code 4.
                return batch.SourceGap ? 4 : 0;
            }
        }
        catch (Exception exception)
        {
            // Writing the log is best effort. Any failure here, including the configuration
            // failing to load a second time, is swallowed so that exit code 1 and the stderr line
            // still follow.
            try
            {
                if (args is ["--service", var serviceConfig] && Path.IsPathFullyQualified(serviceConfig))
                {
                    var configuration = CollectorServiceConfiguration.Load(serviceConfig);
                    var directory = Path.GetDirectoryName(configuration.HeartbeatPath)!;
                    Directory.CreateDirectory(directory);
                    var detail = exception.ToString();
                    // Keeps at most 16384 characters of the exception text.
                    if (detail.Length > 16 * 1024) detail = detail[..(16 * 1024)];
                    // Writing to a per-process temporary file and then moving it means
                    // last-error.log is replaced by a complete file rather than rewritten in
                    // place.
                    var errorPath = Path.Combine(directory, $"last-error.{Environment.ProcessId}.tmp");
                    File.WriteAllText(errorPath, $"{DateTimeOffset.UtcNow:O}{Environment.NewLine}{detail}", Encoding.UTF8);
                    File.Move(errorPath, Path.Combine(directory, "last-error.log"), overwrite: true);
                }
            }
            catch { }
            // Only the exception type goes to stderr, while the full detail goes to the log file.
            Console.Error.WriteLine("Collector failed: " + exception.GetType().Name);
            return 1;
        }
        // Reached when no argument pattern matched.
        return 2;
    }
}
