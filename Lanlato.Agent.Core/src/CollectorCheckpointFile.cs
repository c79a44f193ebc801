/*
 * Saves a collector checkpoint as JSON by writing a uniquely named temporary file with
 * write-through and a disk flush, then moving it onto the target path. WriteAsync always replaces
 * the file. RestoreMissingFromStoreAsync only creates a missing one and refuses while a sibling
 * ".pending" file exists, which marks a transaction awaiting reconciliation.
 */
using System.Text.Json;

namespace Lanlato.Agent.Core;

public sealed record CollectorCheckpoint(
    Guid Generation,
    long RecordId,
    string AnchorSha256);

public sealed record CollectedBatch(
    CollectorCheckpoint Before,
    CollectorCheckpoint After,
    AuditFailure[] Events,
    bool SourceGap,
    string Reason);

public sealed record PendingCollectorTransaction(
    Guid RequestId,
    CollectedBatch Batch);

public static class CollectorCheckpointFile
{
    public static Task WriteAsync(
        string path,
        CollectorCheckpoint checkpoint,
        CancellationToken cancellation) => WriteAsync(
        path, checkpoint, cancellation, overwrite: true);

    public static Task RestoreMissingFromStoreAsync(
        string path,
        CollectorCheckpoint checkpoint,
        CancellationToken cancellation) {
        if (File.Exists(path + ".pending")) {
            throw new InvalidDataException(
                "Pending collector transaction requires reconciliation.");
        }
        // With overwrite false, File.Move throws if the checkpoint already exists, so a restore
        // never replaces a file on disk.
        return WriteAsync(path, checkpoint, cancellation, overwrite: false);
    }

    private static async Task WriteAsync(
        string path,
        CollectorCheckpoint checkpoint,
        CancellationToken cancellation,
        bool overwrite) {
        if (!Path.IsPathFullyQualified(path)) {
            throw new ArgumentException("Absolute checkpoint path required.");
        }
        CollectorRecovery.ValidateCheckpoint(checkpoint);
        cancellation.ThrowIfCancellationRequested();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(checkpoint);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous)) {
                await stream.WriteAsync(bytes, cancellation);
                stream.Flush(flushToDisk: true);
            }
            cancellation.ThrowIfCancellationRequested();
            // This is checked again after the write because a pending transaction may have started
            // while the temporary file was written, and restoring then would bypass
            // reconciliation.
            if (!overwrite && File.Exists(path + ".pending")) {
                throw new InvalidDataException(
                    "Pending collector transaction appeared during mirror restoration.");
            }
            File.Move(temporaryPath, path, overwrite);
        } finally {
            if (File.Exists(temporaryPath)) {
                File.Delete(temporaryPath);
            }
        }
    }
}
