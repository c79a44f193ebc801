/*
 * Lists the kinds of firewall shard transition and the states a transition is journalled in.
 */
namespace Lanlato.Agent.Core;

public enum FirewallShardTransitionKind { Add, Superset, Subset, Remove }

public enum FirewallShardTransitionState { Prepared, SuccessorApplied, PredecessorRemoved, Completed }
