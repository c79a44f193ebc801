/*
 * Applies firewall shard transitions (add, strict superset, strict subset, remove) through a
 * journal, so an interrupted transition can resume from its last recorded state. Apply validates a
 * transition with the derived bucket key and then walks through Prepared, SuccessorApplied,
 * PredecessorRemoved and Completed. Each state is appended only after the firewall change it
 * stands for has been read back. Ownership is judged by comparing an observed rule with a
 * snapshot, including keyed metadata, and a mismatch raises an exception instead of overwriting or
 * deleting the rule. The workflow holds both derived keys and zeroes them on Dispose.
 */
using System.Security.Cryptography;
namespace Lanlato.Agent.Core;
/// <summary>
/// Add may carry only a successor and Remove only a predecessor, while Superset and Subset need
/// both, with the successor a strict superset or subset as the snapshot methods judge it. Undefined
/// kinds are rejected before the switch. StatePath lists the ordered states for each kind: Add
/// skips PredecessorRemoved and Remove skips SuccessorApplied, matching the steps Apply takes.
/// </summary>
public sealed record FirewallShardTransition(Guid TransitionId,FirewallShardTransitionKind Kind,FirewallShardSnapshot? Predecessor,FirewallShardSnapshot? Successor){public void Validate(ReadOnlySpan<byte> shardKey){if(TransitionId==Guid.Empty||!Enum.IsDefined(Kind))throw new InvalidDataException("Invalid firewall shard transition identity.");switch(Kind){case FirewallShardTransitionKind.Add:if(Predecessor is not null||Successor is null)throw new InvalidDataException("Invalid initial shard add.");Successor.Validate(shardKey);break;case FirewallShardTransitionKind.Superset:if(Predecessor is null||Successor is null||!Successor.IsStrictSupersetOf(Predecessor,shardKey))throw new InvalidDataException("Shard writer requires an exact strict superset successor.");break;case FirewallShardTransitionKind.Subset:if(Predecessor is null||Successor is null||!Successor.IsStrictSubsetOf(Predecessor,shardKey))throw new InvalidDataException("Shard Guard requires an exact strict subset successor.");break;case FirewallShardTransitionKind.Remove:if(Predecessor is null||Successor is not null)throw new InvalidDataException("Invalid shard removal.");Predecessor.Validate(shardKey);break;}
 }public static FirewallShardTransitionState[] StatePath(FirewallShardTransitionKind kind)=>kind switch{FirewallShardTransitionKind.Add=>[FirewallShardTransitionState.Prepared,FirewallShardTransitionState.SuccessorApplied,FirewallShardTransitionState.Completed],FirewallShardTransitionKind.Superset or FirewallShardTransitionKind.Subset=>[FirewallShardTransitionState.Prepared,FirewallShardTransitionState.SuccessorApplied,FirewallShardTransitionState.PredecessorRemoved,FirewallShardTransitionState.Completed],FirewallShardTransitionKind.Remove=>[FirewallShardTransitionState.Prepared,FirewallShardTransitionState.PredecessorRemoved,FirewallShardTransitionState.Completed],_=>throw new InvalidDataException("Unknown firewall shard transition kind.")};
}
/// <summary>
/// Pairs a transition with the last state the journal recorded for it.
/// </summary>
public sealed record FirewallShardTransitionEntry(FirewallShardTransition Transition,FirewallShardTransitionState State);
public sealed record FirewallShardObservation(string Name,string Metadata,int Protocol,string LocalAddress,int LocalPort,string[] RemoteAddresses,bool Enabled,bool Inbound,bool Block,int Profiles,string Application,string Service,string InterfaceTypes,string RemotePorts,bool EdgeTraversal);
public static class FirewallShardOwnership{
 /// <summary>
 /// An invalid snapshot or an ownership key that is not 32 bytes throws rather than returning
 /// false.
 /// </summary>
 public static bool Matches(FirewallShardObservation rule,FirewallShardSnapshot snapshot,ReadOnlySpan<byte> shardKey,ReadOnlySpan<byte> ownershipKey){snapshot.Validate(shardKey);if(ownershipKey.Length!=32)throw new ArgumentException("Ownership key required.");
  // A malformed address makes the rule count as not owned. Remote addresses are sorted ordinally,
  // so their order in the rule does not matter, but duplicates are kept, so the counts must agree.
  string[] remote;string local;try{remote=rule.RemoteAddresses.Select(CanonicalHost).Order(StringComparer.Ordinal).ToArray();local=CanonicalHost(rule.LocalAddress);}catch(FormatException){return false;}
  var expectedRemote=snapshot.Members.Select(value=>value.RemoteAddress).Order(StringComparer.Ordinal).ToArray();
  // Enabled is not compared here; RequireOwned checks it separately. Beyond the snapshot's fields,
  // the rule must be an inbound block rule with Profiles 7, no application or service, all
  // interface types, any remote port and no edge traversal.
  return rule.Name==snapshot.RuleName&&rule.Metadata==snapshot.Metadata(ownershipKey)&&rule.Protocol==snapshot.Key.Protocol&&local==snapshot.LocalAddress&&rule.LocalPort==snapshot.LocalPort&&remote.SequenceEqual(expectedRemote,StringComparer.Ordinal)&&rule.Inbound&&rule.Block&&rule.Profiles==7&&string.IsNullOrEmpty(rule.Application)&&string.IsNullOrEmpty(rule.Service)&&rule.InterfaceTypes=="All"&&rule.RemotePorts=="*"&&!rule.EdgeTraversal;}
 private static string CanonicalHost(string value){var parts=value.Split('/');if(parts.Length>2)throw new FormatException();var address=IpPolicy.Parse(parts[0]);int bits=address.GetAddressBytes().Length*8;if(parts.Length==2&&parts[1]!=bits.ToString(System.Globalization.CultureInfo.InvariantCulture)&&!(bits==32&&parts[1]=="255.255.255.255"))throw new FormatException();return address.ToString();}
}
public sealed class FirewallShardWorkflow:IDisposable{
 private readonly IFirewallShardAdapter firewall;private readonly IFirewallShardJournal journal;private readonly byte[] shardKey;private readonly byte[] ownershipKey;
 /// <summary>
 /// Only the two derived keys are kept; the local key itself is not stored.
 /// </summary>
 public FirewallShardWorkflow(IFirewallShardAdapter firewall,IFirewallShardJournal journal,byte[] localKey){if(localKey.Length!=32)throw new ArgumentException("256-bit local key required.");this.firewall=firewall;this.journal=journal;shardKey=FirewallShardKeys.DeriveBucketKey(localKey);ownershipKey=FirewallShardKeys.DeriveOwnershipKey(localKey);}
 /// <summary>
 /// The successor is checked against the safety policy before anything is written to the journal.
 /// </summary>
 public void Apply(FirewallShardTransition transition,Func<FirewallShardSnapshot,bool> safetyAllows){transition.Validate(shardKey);if(transition.Successor is not null&&!safetyAllows(transition.Successor))throw new InvalidOperationException("Firewall shard successor rejected by current safety policy.");
  // A known transition re-appends its recorded state and resumes from it, so it never moves back
  // to Prepared.
  FirewallShardTransitionState state;if(journal.Read().TryGetValue(transition.TransitionId,out var existing)){journal.Append(transition,existing.State);state=existing.State;}else{journal.Append(transition,FirewallShardTransitionState.Prepared);state=FirewallShardTransitionState.Prepared;}
  // A completed transition only re-checks the final firewall state.
  if(state==FirewallShardTransitionState.Completed){ReconcileTerminal(transition);return;}
  // If the successor rule is not yet present, the predecessor must still exist, be enabled and be
  // owned before the successor is added.
  if(state==FirewallShardTransitionState.Prepared&&transition.Successor is not null){if(transition.Predecessor is not null&&firewall.Read(transition.Successor.RuleName)is null)RequireOwned(transition.Predecessor,true);EnsureSuccessor(transition.Successor,safetyAllows);journal.Append(transition,FirewallShardTransitionState.SuccessorApplied);state=FirewallShardTransitionState.SuccessorApplied;}
  // This runs for Remove straight from Prepared, or for Superset and Subset once the successor is
  // applied. That puts the successor in place before the predecessor is deleted.
  if(transition.Kind!=FirewallShardTransitionKind.Add&&(state==FirewallShardTransitionState.Prepared&&transition.Successor is null||state==FirewallShardTransitionState.SuccessorApplied)){if(transition.Predecessor is not null)RemoveOwnedIfPresent(transition.Predecessor);journal.Append(transition,FirewallShardTransitionState.PredecessorRemoved);state=FirewallShardTransitionState.PredecessorRemoved;}
  // Completed is appended only when the state this kind needs last has been reached.
  if(transition.Kind==FirewallShardTransitionKind.Add&&state==FirewallShardTransitionState.SuccessorApplied||transition.Kind!=FirewallShardTransitionKind.Add&&state==FirewallShardTransitionState.PredecessorRemoved)journal.Append(transition,FirewallShardTransitionState.Completed);
 }
 /// <summary>
 /// A rule that already has the successor's name is reused only if it matches; this lets a resumed
 /// run find its own earlier add.
 /// </summary>
 private void EnsureSuccessor(FirewallShardSnapshot successor,Func<FirewallShardSnapshot,bool> safetyAllows){var existing=firewall.Read(successor.RuleName);if(existing is not null&&!FirewallShardOwnership.Matches(existing,successor,shardKey,ownershipKey))throw new InvalidDataException("Conflicting firewall shard object; no overwrite permitted.");
  // The rule is created disabled and then read back, so it can be verified before it takes effect.
  if(existing is null){firewall.AddDisabled(successor,successor.Metadata(ownershipKey));existing=firewall.Read(successor.RuleName);}
  if(existing is null||!FirewallShardOwnership.Matches(existing,successor,shardKey,ownershipKey))throw new InvalidDataException("Disabled firewall shard readback mismatch.");
  // Safety is checked again just before enabling; if it now refuses, the disabled rule is deleted.
  if(!safetyAllows(successor)){RemoveOwnedIfPresent(successor);throw new InvalidOperationException("Firewall shard safety changed before enable.");}
  // Enable is skipped when the rule is already on, so a resumed run does not repeat it. A final
  // readback confirms the rule is enabled and owned.
  if(!existing.Enabled)firewall.Enable(successor.RuleName);RequireOwned(successor,true);
 }
 /// <summary>
 /// An absent rule counts as removed. A present rule is deleted only if it matches, and a second
 /// read confirms it is gone.
 /// </summary>
 private void RemoveOwnedIfPresent(FirewallShardSnapshot snapshot){var observed=firewall.Read(snapshot.RuleName);if(observed is not null){if(!FirewallShardOwnership.Matches(observed,snapshot,shardKey,ownershipKey))throw new InvalidDataException("Conflicting firewall shard object preserved.");firewall.Delete(snapshot.RuleName);}if(firewall.Read(snapshot.RuleName)is not null)throw new IOException("Firewall shard removal not confirmed.");}
 private void RequireOwned(FirewallShardSnapshot snapshot,bool enabled){var observed=firewall.Read(snapshot.RuleName);if(observed is null||observed.Enabled!=enabled||!FirewallShardOwnership.Matches(observed,snapshot,shardKey,ownershipKey))throw new InvalidDataException("Firewall shard ownership/readback mismatch.");}
 private void ReconcileTerminal(FirewallShardTransition transition){if(transition.Successor is not null)RequireOwned(transition.Successor,true);if(transition.Predecessor is not null)RemoveOwnedIfPresent(transition.Predecessor);}
 /// <summary>
 /// Zeroes both key arrays, so the workflow cannot check ownership afterwards.
 /// </summary>
 public void Dispose(){CryptographicOperations.ZeroMemory(shardKey);CryptographicOperations.ZeroMemory(ownershipKey);}
}
