using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public interface IAccessRelayCoreBoundary
{
    Task<BoundAccessRelaySession[]> ClaimAsync(
        DateTimeOffset nowUtc,
        int maximum,
        CancellationToken cancellation);

    Task RunSessionAsync(BoundAccessRelaySession value, CancellationToken cancellation);
}
