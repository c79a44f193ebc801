using System.Runtime.Versioning;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.BrokerService;

internal enum AccessBrokerAuthorityMonitorOutcome
{
    /// <summary>The monitor was cancelled while authority still held.</summary>
    Stopped,
    RevokedOrExpired,
}

/// <summary>
/// Re-asks LanlatoCore every 5 seconds while a legacy session runs. Authority holds only while Core
/// returns a binding that still authorizes the same request and peer; a refusal, an expiry or a
/// Core that cannot answer cancels the session lifetime.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AccessBrokerAuthorityMonitor
{
    public static async Task<AccessBrokerAuthorityMonitorOutcome> RunAsync(
        Func<CancellationToken, Task<AccessBrokerLeaseBinding>> authorize,
        AccessBrokerConnectRequest request,
        VerifiedInteractivePipePeer peer,
        CancellationTokenSource lifetime,
        CancellationToken cancellation)
    {
        using var period = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await period.WaitForNextTickAsync(cancellation).ConfigureAwait(false))
            {
                AccessBrokerLeaseBinding binding = await authorize(cancellation).ConfigureAwait(false);
                AccessBrokerProtocol.Authorize(request, binding, peer, DateTimeOffset.UtcNow);
            }
        }
        // A failure after the monitor was stopped is the stop itself (e.g. the pipe cut by
        // cancellation), not a loss of authority.
        catch (Exception) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            lifetime.Cancel();
            return AccessBrokerAuthorityMonitorOutcome.RevokedOrExpired;
        }
        return AccessBrokerAuthorityMonitorOutcome.Stopped;
    }
}
