/*
 * Checks collector checkpoints and picks the checkpoint to resume from when the collector's local
 * copy and the store's copy are compared. Reconcile validates both copies and requires equal
 * generations. It then either resolves them against a pending batch's Before/After pair or
 * requires the store to be level with or ahead of local. Both copies must also pass the caller's
 * anchorMatches callback. ValidatePending applies the same checkpoint rules to a pending batch on
 * its own.
 */
using System.IO;
using System.Security.Cryptography;

namespace Lanlato.Agent.Core;

public static class CollectorRecovery
{
    public static void ValidateCheckpoint(CollectorCheckpoint checkpoint) => Validate(checkpoint);

    public static CollectorCheckpoint Reconcile(
        CollectorCheckpoint local,
        CollectorCheckpoint store,
        PendingCollectorTransaction? pending,
        Func<CollectorCheckpoint, bool> anchorMatches)
    {
        Validate(local);
        Validate(store);
        if (local.Generation != store.Generation)
            throw new InvalidDataException("Collector and Store generations differ.");
        if (pending is not null)
        {
            // Each checkpoint must sit on the batch's Before or After. The one combination
            // rejected is local already at After while the store is still at Before.
            if (pending.RequestId == Guid.Empty || pending.Batch.SourceGap ||
                pending.Batch.Before.Generation != local.Generation ||
                pending.Batch.After.Generation != local.Generation ||
                pending.Batch.After.RecordId < pending.Batch.Before.RecordId ||
                (local != pending.Batch.Before && local != pending.Batch.After) ||
                (store != pending.Batch.Before && store != pending.Batch.After) ||
                (local == pending.Batch.After && store == pending.Batch.Before))
                throw new InvalidDataException("Pending collector transaction is inconsistent.");
            if (!anchorMatches(local) || !anchorMatches(store))
                throw new InvalidDataException("Pending collector transaction anchor is unavailable.");
            // For example, local at Before and store at After returns store. When both are at
            // Before, or both are at After, the two values are equal and that shared value is
            // returned.
            return store == pending.Batch.After ? store : local;
        }
        // With nothing pending, store may be ahead of local but never behind, and the result is
        // always store.
        if (store.RecordId < local.RecordId)
            throw new InvalidDataException("Store collector checkpoint is behind the local checkpoint.");
        if (!anchorMatches(local) || !anchorMatches(store))
            throw new InvalidDataException("Collector checkpoint anchor is unavailable.");
        return store;
    }

    public static void ValidatePending(PendingCollectorTransaction? pending)
    {
        if (pending is null || pending.RequestId == Guid.Empty || pending.Batch is null ||
            pending.Batch.SourceGap)
            throw new InvalidDataException("Invalid pending collector transaction.");
        Validate(pending.Batch.Before);
        Validate(pending.Batch.After);
        if (pending.Batch.Before.Generation != pending.Batch.After.Generation ||
            pending.Batch.After.RecordId < pending.Batch.Before.RecordId)
            throw new InvalidDataException("Invalid pending collector transaction range.");
    }

    private static void Validate(CollectorCheckpoint checkpoint)
    {
        // Record 0 must have an empty anchor. Any higher record needs a 64-character hex anchor,
        // the length of a hex SHA-256 digest.
        if (checkpoint.Generation == Guid.Empty || checkpoint.RecordId < 0 ||
            (checkpoint.RecordId == 0 ? checkpoint.AnchorSha256 != "" :
                checkpoint.AnchorSha256.Length != 64 || !checkpoint.AnchorSha256.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid collector checkpoint.");
    }
}
