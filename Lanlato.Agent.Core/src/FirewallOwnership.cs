/*
 * Declares name-keyed firewall rule operations and a disposable scope opened around work on one
 * rule.
 */
namespace Lanlato.Agent.Core;

public interface IFirewallAdapter
{
    FirewallObservation Read(string name);
    void AddDisabled(FirewallLease lease, string metadata);
    void Enable(string name);
    void Delete(string name);
}

public interface IFirewallOperationScope
{
    IDisposable BeginOperation(string ruleName);
}
