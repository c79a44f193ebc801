/*
 * Two records pair a FirewallLease with a CleanupState, holding identical fields.
 */
namespace Lanlato.Agent.Core;

public sealed record CleanupEntry(FirewallLease Lease, CleanupState State);
public sealed record CleanupMutation(FirewallLease Lease, CleanupState State);
