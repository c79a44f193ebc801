/*
 * Declares name-keyed firewall shard rule operations and a journal that returns transition entries
 * keyed by Guid and appends transition states.
 */
namespace Lanlato.Agent.Core;

public interface IFirewallShardAdapter
{
    FirewallShardObservation Read(string name);
    void AddDisabled(FirewallShardSnapshot snapshot, string metadata);
    void Enable(string name);
    void Delete(string name);
}

public interface IFirewallShardJournal
{
    IReadOnlyDictionary<Guid, FirewallShardTransitionEntry> Read();
    void Append(FirewallShardTransition transition, FirewallShardTransitionState state);
}
