using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Each call hands out one fresh proof for a connectivity request on the grant's lease.
/// </summary>
public interface IAccessConnectivityProofSource
{
    AccessGrantStateRequest Next(Guid grantId, Guid leaseId);
}
