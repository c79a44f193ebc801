/*
 * Samples sessions every 20 seconds and health every 5 minutes in parallel, passing both the
 * heartbeat file's directory, until the host cancels.
 */
using System.ComponentModel;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.Hosting;

namespace Lanlato.Agent.Supervisor;

internal sealed class WindowsObservationsWorker(SupervisorConfig config) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken token)
    {
        // Disabled monitoring or an empty installation id ends the worker at once without
        // sampling.
        if (!config.MonitoringObservationEnabled || config.InstallationId == Guid.Empty) return Task.CompletedTask;
        var directory = Path.GetDirectoryName(config.HeartbeatPath)!;
        return Task.WhenAll(
            SampleAsync(TimeSpan.FromSeconds(20), () => WindowsObservationFiles.SampleSessionsAsync(directory, config.InstallationId, token), token),
            SampleAsync(TimeSpan.FromMinutes(5), () => WindowsObservationFiles.SampleHealthAsync(directory, config.InstallationId, token), token));
    }

    private static async Task SampleAsync(TimeSpan interval, Func<Task> sample, CancellationToken token)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            // Sampling starts before the first tick, and I/O, access and Win32 failures are
            // dropped so the loop keeps going.
            try { await Task.Run(sample, token).WaitAsync(token); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception) { }
        }
        while (await timer.WaitForNextTickAsync(token));
    }
}
