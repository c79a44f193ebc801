/*
 * Runs an authorized collector gap recovery from start to finish. ExecuteAsync binds the
 * authorization to the store scope, installation and expected agent epoch, and checks that the
 * clock is trusted and the independent management path is up. It then passes a maintenance lease
 * and a mutation delegate to GapRecoveryServiceSequence.RunAsync. The delegate inspects the
 * database, archives evidence, confirms the archive, prepares a replacement and commits the
 * switch, in that order, each step taking the previous step's output. The switch receipt is stored
 * in a captured local that ExecuteAsync returns. CountPendingTransportSpool checks the spool's
 * location before counting its ready files.
 */
namespace Lanlato.Agent.Store;

using Lanlato.Agent.Core;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record CollectorGapRecoveryExecutionRequest(
 CollectorGapRecoveryAuthorization Authorization,
 StoreBinding Binding,
 long ExpectedAgentEpoch,
 string DataRoot,
 string DatabasePath,
 string CheckpointPath,
 string TransportSpoolDirectory,
 string EvidenceRoot,
 string ReplacementRoot,
 string SwitchRoot);

public sealed record CollectorGapRecoveryExecutionResult(
 GapRecoveryServiceSequenceResult Services,
 CollectorGapSwitchReceipt SwitchReceipt);

public static class CollectorGapRecoveryExecutor
{
 public static async Task<CollectorGapRecoveryExecutionResult> ExecuteAsync(
  CollectorGapRecoveryExecutionRequest request,
  IGapRecoveryServiceRuntime runtime,
  Func<CancellationToken,Task<bool>> verifyIndependentManagementPath,
  Func<bool> clockTrusted,
  Func<DateTimeOffset> utcNow,
  CancellationToken cancellation)
 {
  ArgumentNullException.ThrowIfNull(request);
  ArgumentNullException.ThrowIfNull(runtime);
  ArgumentNullException.ThrowIfNull(verifyIndependentManagementPath);
  ArgumentNullException.ThrowIfNull(clockTrusted);
  ArgumentNullException.ThrowIfNull(utcNow);
  // This timestamp is read once and used for binding, the lease start and RunAsync. The mutation
  // reads utcNow again at each step.
  var now=utcNow();
  // Binding runs before the clock-trust check. The bound result supplies the recovery id,
  // authorization hash and expiry used below.
  var authorization=CollectorGapRecovery.BindAuthorization(request.Authorization,request.Binding.Scope,
   request.Binding.InstallationId,request.ExpectedAgentEpoch,now);
  if(!clockTrusted()) throw new InvalidDataException("Gap recovery requires a trusted clock.");
  if(!await verifyIndependentManagementPath(cancellation))
   throw new InvalidOperationException("Independent management path is unavailable.");
  // The lease names both services and runs from now until the authorization expires.
  var maintenanceLease=new GapRecoveryMaintenanceLease(1,authorization.RecoveryId,
   authorization.AuthorizationSha256,["LanlatoCollector","LanlatoStore"],now,authorization.ExpiresAtUtc);
  // Captured by the delegate. It stays null if RunAsync returns without running the mutation, and
  // the return statement turns that case into an exception.
  CollectorGapSwitchReceipt? switchReceipt=null;
  Func<CancellationToken,Task> mutation=async stoppedCancellation=>
  {
   var observedAt=utcNow();
   if(!clockTrusted()) throw new InvalidDataException("Gap recovery clock became untrusted.");
   // A false result does not throw here. It is recorded in the preconditions, so PrepareArchive
   // judges it.
   var stoppedManagement=await verifyIndependentManagementPath(stoppedCancellation);
   var checkpointPresent=File.Exists(request.CheckpointPath+".pending");
   var transportSpool=CountPendingTransportSpool(request.DataRoot,request.TransportSpoolDirectory);
   var database=StateStore.InspectStoppedForGapRecovery(request.DatabasePath,request.Binding);
   // The checked context makes a database count above int.MaxValue throw OverflowException instead
   // of wrapping to a negative value.
   var preconditions=checked(new CollectorGapRecoveryPreconditions(true,true,true,
    checkpointPresent,(int)database.ActiveProtectionCount,(int)database.UnresolvedEffectCount,
    (int)database.PendingOutboxCount,transportSpool,database.WalBytes,database.Integrity,
    false,stoppedManagement,observedAt));
   var archivePlan=CollectorGapRecovery.PrepareArchive(
    request.Authorization,preconditions,request.Binding.Scope,request.Binding.InstallationId,
    request.ExpectedAgentEpoch,observedAt);
   // Stops if the archive plan was hashed against a different authorization than the one bound
   // before the sequence started.
   if(archivePlan.AuthorizationSha256!=authorization.AuthorizationSha256)
    throw new InvalidDataException("Stopped-data plan changed authorization binding.");
   var evidence=StateStore.ArchiveGapRecoveryEvidence(archivePlan,database,request.DataRoot,
    request.DatabasePath,request.CheckpointPath,request.EvidenceRoot,observedAt);
   // The same preconditions are reused with EvidenceArchiveDurable set to true, since archiving
   // has just returned. The evidence hashes are passed along so the archive can be confirmed.
   var archivedPlan=CollectorGapRecovery.ConfirmArchive(
    request.Authorization,preconditions with { EvidenceArchiveDurable=true },archivePlan,
    evidence.AuthorizationSha256,evidence.DatabaseSha256,evidence.CheckpointSha256,
    request.Binding.Scope,request.Binding.InstallationId,request.ExpectedAgentEpoch,utcNow());
   var replacement=StateStore.PrepareGapRecoveryReplacement(
    archivedPlan,database,request.Binding,request.DataRoot,request.ReplacementRoot,utcNow());
   switchReceipt=StateStore.CommitGapRecoverySwitch(
    archivedPlan,database,request.Binding,evidence,replacement,request.DataRoot,request.DatabasePath,
    request.CheckpointPath,request.SwitchRoot,utcNow());
   // Has no effect; the delegate's real work above runs synchronously.
   await Task.CompletedTask;
  };
  var services=await GapRecoveryServiceSequence.RunAsync(authorization,maintenanceLease,runtime,mutation,
   now,cancellation);
  return new CollectorGapRecoveryExecutionResult(services,switchReceipt
   ?? throw new InvalidOperationException("Gap recovery completed without a switch receipt."));
 }

 private static int CountPendingTransportSpool(string dataRoot,string spoolDirectory)
 {
  // A separator is appended so that a sibling such as /data2 does not match the prefix /data/.
  // Because the spool path is trimmed, the root itself also fails the test, so the spool must be a
  // subdirectory.
  var fullRoot=Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  var fullSpool=Path.GetFullPath(spoolDirectory).TrimEnd(Path.DirectorySeparatorChar);
  if(!fullSpool.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase) || !Directory.Exists(fullSpool))
   throw new UnauthorizedAccessException("Transport spool is outside the protected DataRoot.");
  // Walks every ancestor up to the volume root, not only the ones inside DataRoot.
  for(DirectoryInfo? cursor=new(fullSpool);cursor!=null;cursor=cursor.Parent)
   if(cursor.Exists && (cursor.Attributes&FileAttributes.ReparsePoint)!=0)
    throw new IOException("Transport spool cannot traverse a reparse point.");
  var count=0;
  foreach(var file in Directory.EnumerateFiles(fullSpool,"*.event.ready",SearchOption.TopDirectoryOnly))
  {
   if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)
    throw new IOException("Transport spool item cannot be a reparse point.");
   // The counter increments before the comparison, so 100000 files pass and the 100001st throws.
   if(++count>100000)
    throw new InvalidDataException("Transport spool count exceeds bounds.");
  }
  return count;
 }
}
