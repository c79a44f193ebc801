/*
 * Keeps the agent's durable state in one SQLite file bound to a single organization, server,
 * installation and computer. That state covers the collector cursor and anchor, deduplicated
 * security events, RDP failure attempts, the ban plans and firewall rules built from them, Access
 * policy batches, leases and relay sessions, and the critical and monitoring outboxes. An instance
 * holds an exclusive ".writer.lock" file, serialises its methods on one lock object and runs each
 * mutation in a BEGIN IMMEDIATE transaction, with many operations replayed through a transaction
 * ledger. Static gap-recovery methods run on a stopped database in this order: inspect it, archive
 * evidence, prepare a replacement, then switch the active pair under a durable rollback journal.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using SQLitePCL;

namespace Lanlato.Agent.Store;

/// <summary>
/// Instances come only from Create (new file) or Open (existing file). Dispose releases the
/// connection first and the lock file second. While an instance is open, the static recovery
/// methods cannot take the same writer lock.
/// </summary>
public sealed class StateStore : IDisposable
{
    /// <summary>
    /// Key of the single cursor row and the single collector anchor row. Every cursor and anchor
    /// query in this type filters on it, so the store tracks exactly one collection source.
    /// </summary>
    const string Source = "local/security";
    /// <summary>
    /// Ceiling on unacknowledged monitoring_outbox rows. At or above it, QueueAuthEvent only counts
    /// drops in monitoring_overflow. PromoteMonitoringOverflow turns that aggregate into one event
    /// once the backlog falls below the ceiling again.
    /// </summary>
    const long MaximumPendingMonitoringEvents = 20_000;
    /// <summary>
    /// The one native connection used by every instance method. Each access happens under gate, and
    /// each mutation also happens inside Atomic, because the connection holds a single transaction
    /// at a time.
    /// </summary>
    readonly NativeDatabase db;
    readonly object gate = new();
    /// <summary>
    /// Opened with FileShare.None and held for the instance's lifetime. A second instance, another
    /// process, or a static recovery method that opens the same ".writer.lock" path fails when it
    /// opens the file, so this is the cross-process writer exclusion.
    /// </summary>
    readonly FileStream writerLock;
    readonly StoreBinding binding;
    readonly string path;
    /// <summary>
    /// Collection floor in UTC. Ingest skips any event whose SourceUtc is earlier, before the dedup
    /// step, yet the cursor still advances past it. Null means no floor.
    /// </summary>
    readonly DateTimeOffset? collectionNotBeforeUtc;
    public NativeEvidence Native { get; }
    /// <summary>
    /// When set, invoked inside the ingest transaction just after an attempt row is inserted and
    /// before COMMIT. A throw from it therefore rolls back the whole batch.
    /// </summary>
    internal Action? AfterAttemptPersistedForTest { get; set; }
    /// <summary>
    /// When set, invoked inside the ingest transaction just after the anchor update and before the
    /// ledger row and COMMIT.
    /// </summary>
    internal Action? AfterCollectorCheckpointPersistedForTest { get; set; }
    StateStore(string file, StoreBinding expected, StoreInitialization? initialize, DateTimeOffset? collectionNotBeforeUtc)
    {
        // The native hash pin in VerifyNative describes a win-x64 image only, so every other
        // platform or bitness is refused before any file is opened.
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new PlatformNotSupportedException("Approved native SQLite is win-x64 only.");
        // All four identity parts must be present. Identity rows and recovery checks compare them
        // as exact strings, and an empty GUID or computer name would bind the database to nothing
        // in particular.
        if (expected.Scope.OrganizationId == Guid.Empty || expected.Scope.ServerId == Guid.Empty || expected.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(expected.Computer)) throw new ArgumentException("Complete local binding required.");
        // Only the directory has to exist at this point. Whether the file itself must exist
        // depends on Create or Open and is checked after the lock is held.
        if (!Path.IsPathFullyQualified(file) || !Directory.Exists(Path.GetDirectoryName(file)!)) throw new ArgumentException("Existing absolute Store directory required.");
        // The normalised full path is kept because CheckBudget and the lock file derive the
        // "-wal", "-shm" and ".writer.lock" names from it.
        path = Path.GetFullPath(file); binding = expected;
        // Any offset is converted to UTC once, so the floor comparison in Ingest works on instants
        // and not on local wall time.
        this.collectionNotBeforeUtc = collectionNotBeforeUtc?.ToUniversalTime();
        // OpenOrCreate means the lock file persists between runs; it is never deleted here.
        // FileShare.None makes a concurrent opener throw IOException, which is taken before the
        // database existence checks below.
        writerLock = new FileStream(path + ".writer.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // Open requires an existing file, so a mistyped path cannot silently produce a fresh,
            // empty store.
            if (initialize is null && !File.Exists(path)) throw new FileNotFoundException("State database missing.", path);
            // Create refuses an existing file, so initialization never merges seed rows into a
            // database that already holds state.
            if (initialize is not null && File.Exists(path)) throw new IOException("Initialization cannot overwrite a database.");
            // The second argument is true only for Create, letting the connection create the file.
            db = new(path, initialize is not null);
            try
            {
                // Runs before anything else on the connection, so a replaced or outdated SQLite
                // library is rejected before any schema is read or written.
                Native = VerifyNative();
                // Existing databases are checked for migration history and identity before journal
                // mode or migrations change anything. A new file has no identity row yet, so it is
                // checked at step 53 instead.
                if (initialize is null) CheckBinding();
                db.Execute("PRAGMA foreign_keys=ON");
                if (db.Scalar("PRAGMA journal_mode=WAL") != "wal") throw new InvalidDataException("WAL unavailable.");
                db.Execute("PRAGMA synchronous=FULL");
                db.Execute("PRAGMA wal_autocheckpoint=256");
                // Each setting is read back instead of trusted. synchronous=FULL reads back as
                // "2". busy_timeout is not set here, so the connection as opened must already
                // report 200.
                if (db.Scalar("PRAGMA foreign_keys") != "1" || db.Scalar("PRAGMA synchronous") != "2" || db.Scalar("PRAGMA busy_timeout") != "200" || db.Scalar("PRAGMA wal_autocheckpoint") != "256") throw new InvalidDataException("SQLite safety settings could not be applied.");
                // 28672 pages of 4096 bytes give 117,440,512 bytes. The page-size check on the
                // next line is what makes that product hold, and CheckBudget uses the same 112 MiB
                // figure.
                db.Execute("PRAGMA max_page_count=28672"); // Whole main file capped at 112 MiB.
                if (db.Scalar("PRAGMA page_size") != "4096") throw new InvalidDataException("Unsupported page size.");
                // Only for a new file: applies schema 1000 and seeds the identity, endpoint,
                // policy and cursor rows in one transaction.
                if (initialize is not null) Initialize(initialize);
                // Confirms that the freshly seeded identity row and migration history match what
                // was requested.
                if (initialize is not null) CheckBinding();
                // Runs for both new and existing files, so a freshly created store is also stepped
                // forward from 1000 through every later schema.
                UpgradeCollectorSchema();
                // Binds the initial anchor only after the upgrade, so it runs against the final
                // schema. BindCollectorCheckpoint requires the anchor to match the seeded cursor.
                if (initialize?.CollectorAnchor is not null) BindCollectorCheckpoint(initialize.CollectorAnchor);
            }
            catch { db.Dispose(); throw; }
        }
        catch { writerLock.Dispose(); throw; }
    }
    /// <summary>
    /// The binding and collection floor both come from the initialization object, so a created
    /// store's identity is exactly what Initialize writes.
    /// </summary>
    public static StateStore Create(string path, StoreInitialization initialization) =>
        new(path, initialization.Binding, initialization, initialization.CollectionNotBeforeUtc);
    /// <summary>
    /// Opens an existing store. The optional floor applies only to this instance and is not
    /// persisted.
    /// </summary>
    public static StateStore Open(string path, StoreBinding binding, DateTimeOffset? collectionNotBeforeUtc = null) => new(path, binding, null, collectionNotBeforeUtc);

    /// <summary>
    /// Entry point for inspecting a stopped store. It takes the same exclusive writer lock as a
    /// live instance, so inspection fails while the agent or another recovery step has that
    /// database open.
    /// </summary>
    public static StoreGapRecoveryInspection InspectStoppedForGapRecovery(string file, StoreBinding expected)
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("Approved native SQLite is win-x64 only.");
        if (expected.Scope.OrganizationId == Guid.Empty || expected.Scope.ServerId == Guid.Empty ||
            expected.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(expected.Computer))
            throw new ArgumentException("Complete local binding required.");
        // Unlike the constructor, the database file itself must exist, because inspection never
        // creates anything.
        if (!Path.IsPathFullyQualified(file) || !File.Exists(file))
            throw new ArgumentException("Existing absolute Store database required.");

        // Read-only discovery deliberately does not create schema-1011 artifacts in
        // the old database. It simply holds the same OS writer lock and immutable
        // pager window while validating the exact bound previous pair.
        var path = Path.GetFullPath(file);
        // Held through the using declaration until InspectGapRecoveryDatabase returns, so no
        // writer can start in between. The lock file is created if absent, which is the only file
        // this path may add.
        using var writerLock = new FileStream(path + ".writer.lock",
#pragma warning disable CA1416 // Native SQLite and WAL recovery are explicitly Windows x64-only.
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
#pragma warning restore CA1416
        return InspectGapRecoveryDatabase(path, expected);
    }

    /// <summary>
    /// Reads everything needed to decide whether a stopped store can be replaced: the bound
    /// checkpoint, the endpoint, the hashed allowlist, and counts of anything still in flight. The
    /// callers require all the counts to be zero. No lock is taken here, so callers that need
    /// exclusion must already hold the writer lock.
    /// </summary>
    static StoreGapRecoveryInspection InspectGapRecoveryDatabase(string path, StoreBinding expected)
    {
        using var readOnly = new NativeDatabase(path, false, true);
        // Requires the full, hash-matching migration history from 1000 up to the current
        // user_version, with that version between 1006 and 1011. A database outside that range, or
        // one with altered history, is rejected before any table is read.
        if (!HasSchemaHistory(readOnly, 1006))
            throw new InvalidDataException("Store recovery inspection rejected schema identity.");

        // Single throws if the identity row is missing, so an empty or foreign schema fails here
        // too.
        var binding = readOnly.Query(
            "SELECT organization_id,server_id,installation_id,computer FROM identity WHERE singleton=1",
            1).Single();
        if (binding[0] != Id(expected.Scope.OrganizationId) || binding[1] != Id(expected.Scope.ServerId) ||
            binding[2] != Id(expected.InstallationId) || binding[3] != expected.Computer)
            throw new UnauthorizedAccessException("Store recovery inspection binding mismatch.");

        // The inner join means a store that never bound a collector anchor yields no row, and
        // Single throws. Only anchored stores can be inspected.
        var cursor = readOnly.Query(
            "SELECT c.generation,c.record_id,a.anchor_sha256 FROM cursors c " +
            "JOIN collector_anchors a ON a.source=c.source WHERE c.source=$s", 1,
            ("$s", Source)).Single();
        // The stored generation must parse as a GUID and the record id as an invariant integer.
        // ValidateCheckpoint then enforces the canonical anchor form.
        var previous = new CollectorCheckpoint(Guid.Parse(cursor[0]), Number(cursor[1]), cursor[2]);
        ValidateCheckpoint(previous);

        // Fetches up to two rows so that Single can see a second endpoint and throw. A limit of 1
        // would hide a duplicate.
        var endpointRow = readOnly.Query(
            "SELECT id,address,port,mapping_version,verified FROM endpoints", 2).Single();
        // The flag is stored as 0 or 1. Any other text is corruption and not a false value.
        if (endpointRow[4] is not ("0" or "1"))
            throw new InvalidDataException("Store recovery endpoint verification flag is invalid.");
        // The checked cast throws OverflowException for a stored port that does not fit in an int,
        // instead of wrapping it.
        var endpoint = new EndpointDefinition(
            Guid.Parse(endpointRow[0]),
            endpointRow[1],
            checked((int)Number(endpointRow[2])),
            Number(endpointRow[3]),
            endpointRow[4] == "1");
        // The result is discarded. The call runs only so that an address IpPolicy cannot parse
        // stops the inspection.
        IpPolicy.Parse(endpoint.Address);

        var policyRow = readOnly.Query(
            "SELECT version,allowlist_json,sha256 FROM policy WHERE singleton=1", 1).Single();
        // The stored hash must equal the uppercase hex SHA-256 of the exact stored JSON text,
        // which is the form ApplyPolicy and Initialize write.
        if (Hash(Encoding.UTF8.GetBytes(policyRow[1])) != policyRow[2])
            throw new InvalidDataException("Store recovery policy hash mismatch.");
        // Strict options reject unknown members. A JSON null literal deserializes to null and is
        // turned into the exception below.
        string[] allowlist = JsonSerializer.Deserialize<string[]>(policyRow[1], new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true
            }) ??
            throw new InvalidDataException("Store recovery allowlist is missing.");
        // An allowlist longer than 256 entries fails inspection, even though ApplyPolicy accepts
        // up to 4096 entries.
        if (allowlist.Length > 256)
            throw new InvalidDataException("Store recovery allowlist exceeds bounds.");
        foreach (var value in allowlist) IpPolicy.Parse(value);

        // The counts combine as follows. Active protection is non-removed bans plus Access leases.
        // Unresolved effects are intents not yet resolved. Pending outbox is unacknowledged
        // critical and monitoring rows, plus the overflow row, plus queued Access
        // acknowledgements. WalBytes is 0 when no "-wal" file exists, and Integrity is
        // quick_check's text, which is "ok" when clean.
        return new StoreGapRecoveryInspection(
            previous,
            Number(readOnly.Scalar(
                "SELECT (SELECT count(*) FROM bans WHERE status<>'removed')+(SELECT count(*) FROM access_local_leases)")),
            Number(readOnly.Scalar("SELECT count(*) FROM effect_intents WHERE status<>'resolved'")),
            Number(readOnly.Scalar(
                "SELECT (SELECT count(*) FROM critical_outbox WHERE acknowledged_utc IS NULL)+" +
                "(SELECT count(*) FROM monitoring_outbox WHERE acknowledged_utc IS NULL)+" +
                "(SELECT count(*) FROM monitoring_overflow)+(SELECT count(*) FROM access_policy_ack_outbox)")),
            File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0,
            readOnly.Scalar("PRAGMA quick_check"),
            endpoint,
            allowlist,
            Number(policyRow[0]));
    }

    /// <summary>
    /// Converts the archive plan into a recovery plan, carrying the same identifiers and hashes,
    /// and uses the public path with no test boundary.
    /// </summary>
    public static CollectorGapEvidenceReceipt ArchiveGapRecoveryEvidence(
        CollectorGapRecoveryArchivePlan plan, StoreGapRecoveryInspection inspection,
        string dataRoot, string databasePath, string checkpointPath, string evidenceRoot,
        DateTimeOffset archivedAtUtc) => ArchiveGapRecoveryEvidence(new CollectorGapRecoveryPlan(plan.RecoveryId, plan.Previous, plan.Replacement, plan.BootId, plan.AuthorizationSha256, plan.PreviousDatabaseSha256, plan.PreviousCheckpointSha256), inspection, dataRoot, databasePath, checkpointPath, evidenceRoot, archivedAtUtc, null);

    public static CollectorGapEvidenceReceipt ArchiveGapRecoveryEvidence(
        CollectorGapRecoveryPlan plan, StoreGapRecoveryInspection inspection,
        string dataRoot, string databasePath, string checkpointPath, string evidenceRoot,
        DateTimeOffset archivedAtUtc) => ArchiveGapRecoveryEvidence(plan, inspection,
            dataRoot, databasePath, checkpointPath, evidenceRoot, archivedAtUtc, null);

    /// <summary>
    /// Copies the stopped store's database and checkpoint into a staging directory and checks that
    /// both the copies and the sources match the authorized hashes. It then writes a receipt, marks
    /// everything read-only and publishes by renaming the stage to the RecoveryId directory. A
    /// second call with the same plan finds that directory and only validates it.
    /// </summary>
    internal static CollectorGapEvidenceReceipt ArchiveGapRecoveryEvidence(
        CollectorGapRecoveryPlan plan, StoreGapRecoveryInspection inspection,
        string dataRoot, string databasePath, string checkpointPath, string evidenceRoot,
        DateTimeOffset archivedAtUtc, Action<string>? testBoundary)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(inspection);
        // The store must be fully quiescent: nothing active, no unresolved effect, no pending
        // outbox, an empty WAL and a clean integrity check. Only then does the main database file
        // alone represent the whole state, which makes its hash meaningful. Timestamps must carry
        // a zero offset.
        if (plan.RecoveryId == Guid.Empty || archivedAtUtc.Offset != TimeSpan.Zero ||
            !IsLowerHash(plan.AuthorizationSha256) || !IsLowerHash(plan.PreviousDatabaseSha256) ||
            !IsLowerHash(plan.PreviousCheckpointSha256) || inspection.Checkpoint != plan.Previous ||
            inspection.ActiveProtectionCount != 0 || inspection.UnresolvedEffectCount != 0 ||
            inspection.PendingOutboxCount != 0 || inspection.WalBytes != 0 || inspection.Integrity != "ok")
            throw new InvalidOperationException("Gap evidence preconditions are not satisfied.");

        // The data root is validated against itself, which forces it to be absolute, existing and
        // free of reparse points.
        dataRoot = RequireRecoveryPath(dataRoot, dataRoot, true);
        databasePath = RequireRecoveryPath(dataRoot, databasePath, false);
        checkpointPath = RequireRecoveryPath(dataRoot, checkpointPath, false);
        // The evidence root must sit under the data root but may be missing. It is created on the
        // next line and then checked again for reparse points.
        evidenceRoot = RequireRecoveryPath(dataRoot, evidenceRoot, true, true);
        Directory.CreateDirectory(evidenceRoot);
        RejectReparsePoint(dataRoot);
        RejectReparsePoint(evidenceRoot);

        var directory = Path.Combine(evidenceRoot, plan.RecoveryId.ToString("D"));
        var receiptPath = Path.Combine(directory, "receipt.json");
        // If the final directory already exists, the call is a replay. It returns the stored
        // receipt when it matches the plan and throws otherwise, and never rewrites it.
        if (Directory.Exists(directory))
            return ValidateEvidenceReplay(plan, receiptPath, directory);

        // The stage uses the "N" GUID format and a ".prepare-" prefix, while the final name uses
        // "D". The two therefore never collide, and an interrupted stage is never taken for
        // evidence.
        var stage = Path.Combine(evidenceRoot, ".prepare-" + plan.RecoveryId.ToString("N"));
        // A leftover stage throws before the try block, so the cleanup in the catch below never
        // deletes a stage this call did not create.
        if (Directory.Exists(stage) || File.Exists(stage))
            throw new IOException("Foreign or interrupted gap evidence stage requires explicit review.");
        Directory.CreateDirectory(stage);
        try
        {
            var sourceDatabase = Path.Combine(stage, "state.db");
            var sourceCheckpoint = Path.Combine(stage, "collector-checkpoint.json");
            // CopyDurable opens the destination with CreateNew and flushes to disk, so the copy
            // cannot overwrite anything.
            CopyDurable(databasePath, sourceDatabase);
            // Both sides are hashed. The copy proves what was archived, and re-hashing the source
            // proves it did not change during the copy.
            if (HashFile(sourceDatabase) != plan.PreviousDatabaseSha256 ||
                HashFile(databasePath) != plan.PreviousDatabaseSha256)
                throw new InvalidDataException("Store evidence hash does not match authorization.");
            // When a boundary callback is supplied, it is called with a stage name after each
            // durable step. A throw from it exercises the catch path at that exact point.
            testBoundary?.Invoke("database_copied");
            CopyDurable(checkpointPath, sourceCheckpoint);
            if (HashFile(sourceCheckpoint) != plan.PreviousCheckpointSha256 ||
                HashFile(checkpointPath) != plan.PreviousCheckpointSha256)
                throw new InvalidDataException("Collector checkpoint evidence hash does not match authorization.");
            testBoundary?.Invoke("checkpoint_copied");

            // The receipt records the final directory, not the stage path, because
            // ValidateEvidenceReplay compares this field with the published location.
            var receipt = new CollectorGapEvidenceReceipt(plan.RecoveryId, plan.AuthorizationSha256,
                plan.PreviousDatabaseSha256, plan.PreviousCheckpointSha256, directory, archivedAtUtc);
            var receiptBytes = JsonSerializer.SerializeToUtf8Bytes(receipt);
            // CreateNew, write-through and Flush(true) make the receipt bytes durable before the
            // rename publishes them.
            using (var semantic = new FileStream(Path.Combine(stage, "receipt.json"), FileMode.CreateNew,
                       FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                semantic.Write(receiptBytes);
                semantic.Flush(true);
            }

            // The files are marked read-only. DeleteOwnedEvidenceStage clears these attributes
            // before removing a failed stage.
            File.SetAttributes(sourceDatabase, File.GetAttributes(sourceDatabase) | FileAttributes.ReadOnly);
            File.SetAttributes(sourceCheckpoint, File.GetAttributes(sourceCheckpoint) | FileAttributes.ReadOnly);
            File.SetAttributes(Path.Combine(stage, "receipt.json"), FileAttributes.ReadOnly);
            testBoundary?.Invoke("receipt_durable");

            // A directory rename is the only publication point. An interrupted stage
            // has no final name and therefore cannot be confused with verified evidence.
            Directory.Move(stage, directory);
            // Re-reads the receipt from its published location, so a first run and a replay both
            // return through the same checks.
            return ValidateEvidenceReplay(plan, receiptPath, directory);
        }
        catch
        {
            // Removes only this call's stage. If the rename already happened, the stage no longer
            // exists and the published directory is left in place.
            DeleteOwnedEvidenceStage(stage);
            throw;
        }
    }

    public static CollectorGapReplacementReceipt PrepareGapRecoveryReplacement(
        CollectorGapRecoveryPlan plan, StoreGapRecoveryInspection inspection, StoreBinding binding,
        string dataRoot, string replacementRoot, DateTimeOffset preparedAtUtc) => PrepareGapRecoveryReplacement(plan, inspection, binding, dataRoot, replacementRoot, preparedAtUtc, null);

    /// <summary>
    /// Builds a fresh store in a staging directory with Create. It reuses the inspected endpoint,
    /// allowlist and policy version, with plan.Replacement as both the initial cursor and the
    /// anchor. It then writes the replacement checkpoint file, re-inspects the result, records both
    /// hashes in a receipt and publishes by renaming the stage. A replay validates the published
    /// directory instead.
    /// </summary>
    internal static CollectorGapReplacementReceipt PrepareGapRecoveryReplacement(
        CollectorGapRecoveryPlan plan, StoreGapRecoveryInspection inspection, StoreBinding binding,
        string dataRoot, string replacementRoot, DateTimeOffset preparedAtUtc, Action<string>? testBoundary)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(inspection);
        // The same quiescence conditions as archiving apply, because the replacement copies the
        // endpoint and policy from this inspection.
        if (plan.RecoveryId == Guid.Empty || preparedAtUtc.Offset != TimeSpan.Zero ||
            !IsLowerHash(plan.AuthorizationSha256) || inspection.Checkpoint != plan.Previous ||
            inspection.ActiveProtectionCount != 0 || inspection.UnresolvedEffectCount != 0 ||
            inspection.PendingOutboxCount != 0 || inspection.WalBytes != 0 || inspection.Integrity != "ok")
            throw new InvalidOperationException("Gap replacement preconditions are not satisfied.");

        dataRoot = RequireRecoveryPath(dataRoot, dataRoot, true);
        replacementRoot = RequireRecoveryPath(dataRoot, replacementRoot, true, true);
        Directory.CreateDirectory(replacementRoot);
        // Checks the data root and every existing segment down to the replacement root for reparse
        // points.
        RejectReparseChain(dataRoot, replacementRoot);

        var directory = Path.Combine(replacementRoot, plan.RecoveryId.ToString("D"));
        var receiptPath = Path.Combine(directory, "replacement-receipt.json");
        if (Directory.Exists(directory))
            return ValidateReplacementReplay(plan, inspection, binding, receiptPath, directory);

        // A separate ".prepare-" stage for replacement. Leftovers throw before the try block, so
        // they are left for review and not deleted.
        var stage = Path.Combine(replacementRoot, ".prepare-" + plan.RecoveryId.ToString("N"));
        if (Directory.Exists(stage) || File.Exists(stage))
            throw new IOException("Foreign or interrupted replacement stage requires explicit review.");
        Directory.CreateDirectory(stage);
        try
        {
            var sourceDatabase = Path.Combine(stage, "state.db");
            // Runs the full constructor in the stage: it takes the writer lock, checks the native
            // library, initializes at schema 1000, upgrades through 1011 and binds the anchor. The
            // empty using block disposes at once, and the ".writer.lock" file it creates stays in
            // the stage. Replacement.Generation and RecordId seed the cursor, so Initialize's
            // anchor check passes.
            using (var prepared = Create(sourceDatabase, new StoreInitialization(binding, inspection.Endpoint,
                       inspection.Allowlist.ToArray(), plan.Replacement.Generation, plan.Replacement.RecordId,
                       plan.Replacement, inspection.PolicyVersion))) { }
            // After dispose, the WAL must be empty or absent. Otherwise the hash of state.db alone
            // would not describe the replacement database.
            if (File.Exists(sourceDatabase + "-wal") && new FileInfo(sourceDatabase + "-wal").Length != 0)
                throw new InvalidDataException("Replacement Store did not close to a self-contained database.");
            testBoundary?.Invoke("database_prepared");

            var sourceCheckpoint = Path.Combine(stage, "collector-checkpoint.json");
            // The checkpoint file holds exactly the serialized plan.Replacement. Its hash, taken
            // below, goes into the receipt.
            var checkpointBytes = JsonSerializer.SerializeToUtf8Bytes(plan.Replacement);
            using (var semantic = new FileStream(sourceCheckpoint, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
                       4096, FileOptions.WriteThrough))
            {
                semantic.Write(checkpointBytes);
                semantic.Flush(true);
            }

            // Re-inspects the staged database through the public path, which takes that file's
            // writer lock. The replacement must carry the planned checkpoint, zero counts and the
            // same endpoint, policy version and allowlist order as the inspected source.
            var verification = InspectStoppedForGapRecovery(sourceDatabase, binding);
            if (verification.Checkpoint != plan.Replacement || verification.ActiveProtectionCount != 0 ||
                verification.UnresolvedEffectCount != 0 || verification.PendingOutboxCount != 0 ||
                verification.WalBytes != 0 || verification.Integrity != "ok" ||
                verification.Endpoint != inspection.Endpoint ||
                verification.PolicyVersion != inspection.PolicyVersion ||
                !verification.Allowlist.SequenceEqual(inspection.Allowlist, StringComparer.Ordinal))
                throw new InvalidDataException("Replacement Store verification failed.");
            // The hashes are taken after verification, so the receipt binds exactly the bytes that
            // passed the checks.
            var databaseHash = HashFile(sourceDatabase);
            var checkpointHash = HashFile(sourceCheckpoint);
            var receipt = new CollectorGapReplacementReceipt(plan.RecoveryId, plan.AuthorizationSha256,
                databaseHash, checkpointHash, directory, preparedAtUtc);
            WriteDurableJson(Path.Combine(stage, "replacement-receipt.json"), receipt);
            File.SetAttributes(Path.Combine(stage, "replacement-receipt.json"), FileAttributes.ReadOnly);
            testBoundary?.Invoke("replacement_durable");
            // The rename is the publication point for the replacement, just as for evidence.
            Directory.Move(stage, directory);
            return ValidateReplacementReplay(plan, inspection, binding, receiptPath, directory);
        }
        catch
        {
            DeleteOwnedEvidenceStage(stage);
            throw;
        }
    }

    /// <summary>
    /// Public form of the switch with no test boundary callback.
    /// </summary>
    public static CollectorGapSwitchReceipt CommitGapRecoverySwitch(CollectorGapRecoveryPlan plan,
        StoreGapRecoveryInspection prior, StoreBinding binding, CollectorGapEvidenceReceipt evidence,
        CollectorGapReplacementReceipt replacement, string dataRoot, string activeDatabasePath,
        string activeCheckpointPath, string switchRoot, DateTimeOffset committedAtUtc) =>
        CommitGapRecoverySwitch(plan, prior, binding, evidence, replacement, dataRoot,
            activeDatabasePath, activeCheckpointPath, switchRoot, committedAtUtc, null);

    /// <summary>
    /// Swaps the active database and checkpoint for the prepared replacement. The steps run in this
    /// order: revalidate both published receipts, take the active writer lock, write a read-only
    /// journal, re-inspect and re-hash the active pair, copy the replacement beside it as ".next",
    /// rename old to ".old" and next to active, then verify. A committed receipt marks success. Any
    /// failure before that receipt triggers RollbackIncompleteSwitch, and a rerun either replays a
    /// commit or completes a rollback.
    /// </summary>
    internal static CollectorGapSwitchReceipt CommitGapRecoverySwitch(CollectorGapRecoveryPlan plan,
        StoreGapRecoveryInspection prior, StoreBinding binding, CollectorGapEvidenceReceipt evidence,
        CollectorGapReplacementReceipt replacement, string dataRoot, string activeDatabasePath,
        string activeCheckpointPath, string switchRoot, DateTimeOffset committedAtUtc,
        Action<string>? testBoundary)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(prior);
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(replacement);
        // The prior inspection must still describe a quiescent store bound to plan.Previous. The
        // preflight check below repeats this against the live file under the lock.
        if (committedAtUtc.Offset != TimeSpan.Zero || plan.RecoveryId == Guid.Empty ||
            prior.Checkpoint != plan.Previous || prior.ActiveProtectionCount != 0 ||
            prior.UnresolvedEffectCount != 0 || prior.PendingOutboxCount != 0 || prior.WalBytes != 0 ||
            prior.Integrity != "ok")
            throw new InvalidOperationException("Gap switch preconditions are not satisfied.");
        dataRoot = RequireRecoveryPath(dataRoot, dataRoot, true);
        activeDatabasePath = RequireRecoveryPath(dataRoot, activeDatabasePath, false);
        activeCheckpointPath = RequireRecoveryPath(dataRoot, activeCheckpointPath, false);
        switchRoot = RequireRecoveryPath(dataRoot, switchRoot, true, true);
        Directory.CreateDirectory(switchRoot);
        RejectReparseChain(dataRoot, switchRoot);

        // Re-establish the stable delivery anchor before any active-path entries are
        // moved. These receipts are write-once; replay can no longer be broken by a
        // final old database that was later legitimately deleted.
        var evidenceDirectory = RequireRecoveryPath(dataRoot, evidence.EvidenceDirectory, true);
        // Both receipt directories must exist under the data root. The receipts are then re-read
        // from disk and compared with the supplied objects, so a caller cannot pass receipts that
        // differ from the durable ones.
        var replacementDirectory = RequireRecoveryPath(dataRoot, replacement.ReplacementDirectory, true);
        if (ValidateEvidenceReplay(plan, Path.Combine(evidenceDirectory, "receipt.json"), evidenceDirectory) != evidence ||
            ValidateReplacementReplay(plan, prior, binding, Path.Combine(replacementDirectory, "replacement-receipt.json"),
                replacementDirectory) != replacement)
            throw new InvalidDataException("Gap switch input receipts do not match durable artifacts.");
        // Held until the method returns, which covers every rename and any rollback in the catch,
        // so no store instance can open the active database mid-switch.
        using var writerLock = new FileStream(activeDatabasePath + ".writer.lock",
#pragma warning disable CA1416 // Native SQLite and WAL recovery are explicitly Windows x64-only.
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
#pragma warning restore CA1416

        var transactionDirectory = Path.Combine(switchRoot, plan.RecoveryId.ToString("D"));
        var committedPath = Path.Combine(transactionDirectory, "committed.json");
        var rolledBackPath = Path.Combine(transactionDirectory, "rolled-back.json");
        // An existing transaction directory means a previous attempt. A committed receipt is
        // replayed. A directory without a journal is foreign and refused. Otherwise rollback is
        // completed if needed and confirmed, and the call throws, so a RecoveryId whose switch
        // rolled back can never be retried.
        if (Directory.Exists(transactionDirectory))
        {
            RejectReparsePoint(transactionDirectory);
            if (File.Exists(committedPath))
                return ValidateCommittedSwitch(plan, prior, binding, replacement, committedPath,
                    transactionDirectory, activeDatabasePath, activeCheckpointPath);
            if (!File.Exists(Path.Combine(transactionDirectory, "journal.json")))
                throw new InvalidDataException("Foreign gap switch directory is not owned by Lanlato.");
            if (!File.Exists(rolledBackPath))
                RollbackIncompleteSwitch(plan, evidence, replacement, transactionDirectory,
                    activeDatabasePath, activeCheckpointPath);
            ValidateRolledBackSwitch(plan, transactionDirectory, activeDatabasePath, activeCheckpointPath);
            throw new InvalidOperationException("Previous gap switch was rolled back; a new authorization is required.");
        }

        // The side-file names are derived from the RecoveryId. RollbackIncompleteSwitch recomputes
        // them the same way and refuses a journal that names anything else.
        var nonce = ".gap-" + plan.RecoveryId.ToString("N");
        var old = new
        {
            Database = activeDatabasePath + nonce + ".old",
            Checkpoint = activeCheckpointPath + nonce + ".old"
        };
        var next = new
        {
            Database = activeDatabasePath + nonce + ".next",
            Checkpoint = activeCheckpointPath + nonce + ".next"
        };
        // Any existing side path aborts the switch before the journal is written, so rollback
        // never meets a file this attempt did not create.
        foreach (var path in new[] { old.Database, old.Checkpoint, next.Database, next.Checkpoint })
            if (File.Exists(path) || Directory.Exists(path))
                throw new IOException("Gap switch side file already exists and requires review.");

        // The complete rollback set is durable before the first DataRoot mutation.
        Directory.CreateDirectory(transactionDirectory);
        // The journal records all six paths and four hashes. Rollback needs nothing else to
        // classify each file it finds.
        var journal = new CollectorGapSwitchJournal(plan.RecoveryId, plan.AuthorizationSha256, "prepared",
            activeDatabasePath, activeCheckpointPath, old.Database, old.Checkpoint, next.Database, next.Checkpoint,
            plan.PreviousDatabaseSha256, plan.PreviousCheckpointSha256, replacement.DatabaseSha256,
            replacement.CheckpointSha256);
        WriteDurableJson(Path.Combine(transactionDirectory, "journal.json"), journal);
        // The read-only attribute guards the journal against in-place edits between the attempt
        // and any later rollback.
        File.SetAttributes(Path.Combine(transactionDirectory, "journal.json"), FileAttributes.ReadOnly);
        try
        {
            // The preceding recovery has already quiesced capture locally; this
            // second exact pair inspection rejects a legacy/external writer race
            // before any active name is moved.
            var preflight = InspectGapRecoveryDatabase(activeDatabasePath, binding);
            // The preflight calls InspectGapRecoveryDatabase directly, because this method already
            // holds the writer lock and a second FileShare.None open of it would fail. The active
            // database and checkpoint must still hash to the authorized values.
            if (preflight.Checkpoint != prior.Checkpoint || preflight.ActiveProtectionCount != 0 ||
                preflight.UnresolvedEffectCount != 0 || preflight.PendingOutboxCount != 0 ||
                preflight.WalBytes != 0 || preflight.Integrity != "ok" ||
                HashFile(activeDatabasePath) != plan.PreviousDatabaseSha256 ||
                HashFile(activeCheckpointPath) != plan.PreviousCheckpointSha256)
                throw new InvalidDataException("Active gap-recovery sources changed after authorization.");
            // Removes an empty "-wal" and any "-shm" before the database is renamed, so no old
            // sidecar ends up next to the replacement. A non-empty WAL aborts the switch into
            // rollback.
            DeleteEmptySqliteSidecars(activeDatabasePath);

            // The copies come from the published replacement directory, not from the stage, and
            // are hashed against the replacement receipt before any active name moves.
            CopyDurable(Path.Combine(replacementDirectory, "state.db"), next.Database);
            CopyDurable(Path.Combine(replacementDirectory, "collector-checkpoint.json"), next.Checkpoint);
            if (HashFile(next.Database) != replacement.DatabaseSha256 ||
                HashFile(next.Checkpoint) != replacement.CheckpointSha256)
                throw new InvalidDataException("Gap switch next-file verification failed.");
            testBoundary?.Invoke("next_files_durable");

            // Four renames in a fixed order. Every intermediate state is one RestoreAuthorizedFile
            // can classify by hash. For example, after "database_switched" the active file holds
            // the new hash, ".old" holds the previous one and ".next" is gone.
            File.Move(activeDatabasePath, old.Database);
            testBoundary?.Invoke("old_database_moved");
            File.Move(next.Database, activeDatabasePath);
            testBoundary?.Invoke("database_switched");
            File.Move(activeCheckpointPath, old.Checkpoint);
            testBoundary?.Invoke("old_checkpoint_moved");
            File.Move(next.Checkpoint, activeCheckpointPath);
            testBoundary?.Invoke("checkpoint_switched");

            // Verifies the pair now in place: the new checkpoint, zero counts, an empty WAL, a
            // clean integrity check and both file hashes equal to the replacement receipt.
            var active = InspectGapRecoveryDatabase(activeDatabasePath, binding);
            if (active.Checkpoint != plan.Replacement || active.ActiveProtectionCount != 0 ||
                active.UnresolvedEffectCount != 0 || active.PendingOutboxCount != 0 ||
                active.WalBytes != 0 || active.Integrity != "ok" ||
                HashFile(activeDatabasePath) != replacement.DatabaseSha256 ||
                HashFile(activeCheckpointPath) != replacement.CheckpointSha256)
                throw new InvalidDataException("Gap switch active pair verification failed.");
            var receipt = new CollectorGapSwitchReceipt(plan.RecoveryId, plan.AuthorizationSha256,
                plan.PreviousDatabaseSha256, plan.PreviousCheckpointSha256, replacement.DatabaseSha256,
                replacement.CheckpointSha256, activeDatabasePath, activeCheckpointPath, transactionDirectory,
                committedAtUtc);
            // The existence of committed.json is the commit marker. From here on, the catch below
            // no longer rolls back, and a rerun takes the committed replay path.
            WriteDurableJson(committedPath, receipt);
            File.SetAttributes(committedPath, FileAttributes.ReadOnly);
            testBoundary?.Invoke("committed_receipt_durable");

            // Only exact, authorized side files are removed after the active pair is
            // verified under the surviving, authorized transaction receipts.
            DeleteExactOwnedFile(old.Database, plan.PreviousDatabaseSha256);
            // The ".old" files are deleted only after the commit is durable, and only when they
            // still hash to the authorized previous values. A missing file is skipped.
            DeleteExactOwnedFile(old.Checkpoint, plan.PreviousCheckpointSha256);
            return ValidateCommittedSwitch(plan, prior, binding, replacement, committedPath, transactionDirectory,
                activeDatabasePath, activeCheckpointPath);
        }
        catch
        {
            // A failure after the committed receipt exists, for example while deleting ".old"
            // files, is rethrown without rollback, because the switch has already taken effect.
            if (!File.Exists(committedPath))
                RollbackIncompleteSwitch(plan, evidence, replacement, transactionDirectory,
                    activeDatabasePath, activeCheckpointPath);
            throw;
        }
    }

    /// <summary>
    /// Checks that the committed receipt matches the plan and replacement hashes, and that its
    /// paths match the given ones (case-insensitive). The files currently at the active paths must
    /// still hash to the receipt's values. Finally it re-inspects the active database against the
    /// prior endpoint, policy version and allowlist.
    /// </summary>
    static CollectorGapSwitchReceipt ValidateCommittedSwitch(CollectorGapRecoveryPlan plan, StoreGapRecoveryInspection prior,
        StoreBinding binding, CollectorGapReplacementReceipt replacement, string receiptPath, string transactionDirectory,
        string activeDatabasePath, string activeCheckpointPath)
    {
        var receipt = ReadBoundedJson<CollectorGapSwitchReceipt>(receiptPath, 16 * 1024);
        if (receipt.RecoveryId != plan.RecoveryId || receipt.AuthorizationSha256 != plan.AuthorizationSha256 ||
            receipt.PreviousDatabaseSha256 != plan.PreviousDatabaseSha256 ||
            receipt.PreviousCheckpointSha256 != plan.PreviousCheckpointSha256 ||
            receipt.ActiveDatabaseSha256 != replacement.DatabaseSha256 ||
            receipt.ActiveCheckpointSha256 != replacement.CheckpointSha256 ||
            receipt.CommittedAtUtc.Offset != TimeSpan.Zero ||
            !string.Equals(Path.GetFullPath(receipt.SwitchDirectory), Path.GetFullPath(transactionDirectory),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(receipt.ActiveDatabasePath), Path.GetFullPath(activeDatabasePath),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(receipt.ActiveCheckpointPath), Path.GetFullPath(activeCheckpointPath),
                StringComparison.OrdinalIgnoreCase) ||
            HashFile(activeDatabasePath) != receipt.ActiveDatabaseSha256 ||
            HashFile(activeCheckpointPath) != receipt.ActiveCheckpointSha256)
            throw new InvalidDataException("Committed gap switch receipt is invalid.");

        var active = InspectGapRecoveryDatabase(activeDatabasePath, binding);
        if (active.Checkpoint != plan.Replacement || active.ActiveProtectionCount != 0 ||
            active.UnresolvedEffectCount != 0 || active.PendingOutboxCount != 0 ||
            active.WalBytes != 0 || active.Integrity != "ok" ||
            active.Endpoint != prior.Endpoint || active.PolicyVersion != prior.PolicyVersion ||
            !active.Allowlist.SequenceEqual(prior.Allowlist, StringComparer.Ordinal))
            throw new InvalidDataException("Committed gap switch Store verification failed.");
        return receipt;
    }

    /// <summary>
    /// Restores the previous pair from whatever the interrupted switch left behind. The journal
    /// must match the plan and replacement hashes, and its six paths must equal those derived from
    /// the active paths and the RecoveryId nonce. After the database and checkpoint are restored
    /// and re-hashed, a rolled-back receipt is written once.
    /// </summary>
    static void RollbackIncompleteSwitch(CollectorGapRecoveryPlan plan, CollectorGapEvidenceReceipt evidence,
        CollectorGapReplacementReceipt replacement, string transactionDirectory, string active, string activeCheckpoint)
    {
        var journal = ReadBoundedJson<CollectorGapSwitchJournal>(Path.Combine(transactionDirectory, "journal.json"), 16 * 1024);
        if (journal.RecoveryId != plan.RecoveryId || journal.AuthorizationSha256 != plan.AuthorizationSha256 ||
            journal.PreviousDatabaseSha256 != plan.PreviousDatabaseSha256 ||
            journal.PreviousCheckpointSha256 != plan.PreviousCheckpointSha256 ||
            journal.NewDatabaseSha256 != replacement.DatabaseSha256 ||
            journal.NewCheckpointSha256 != replacement.CheckpointSha256)
            throw new InvalidDataException("Gap switch rollback journal does not match authorization.");

        var nonce = ".gap-" + plan.RecoveryId.ToString("N");
        if (!SamePath(journal.ActiveDatabasePath, active) || !SamePath(journal.ActiveCheckpointPath, activeCheckpoint) ||
            !SamePath(journal.OldDatabasePath, active + nonce + ".old") ||
            !SamePath(journal.OldCheckpointPath, activeCheckpoint + nonce + ".old") ||
            !SamePath(journal.NextDatabasePath, active + nonce + ".next") ||
            !SamePath(journal.NextCheckpointPath, activeCheckpoint + nonce + ".next"))
            throw new InvalidDataException("Gap switch rollback journal paths are not bound to the active pair.");

        // The archived evidence copy is passed as a last resort, for the case where neither the
        // active file nor ".old" holds the previous bytes.
        RestoreAuthorizedFile(active, journal.OldDatabasePath, journal.NextDatabasePath,
            Path.Combine(evidence.EvidenceDirectory, "state.db"), journal.PreviousDatabaseSha256, journal.NewDatabaseSha256);
        RestoreAuthorizedFile(activeCheckpoint, journal.OldCheckpointPath, journal.NextCheckpointPath,
            Path.Combine(evidence.EvidenceDirectory, "collector-checkpoint.json"),
            journal.PreviousCheckpointSha256, journal.NewCheckpointSha256);
        if (HashFile(active) != plan.PreviousDatabaseSha256 ||
            HashFile(activeCheckpoint) != plan.PreviousCheckpointSha256)
            throw new InvalidDataException("Gap switch rollback could not restore authorized sources.");

        // Written only if absent, so repeated rollbacks of the same transaction keep the first
        // receipt.
        var rolledBackPath = Path.Combine(transactionDirectory, "rolled-back.json");
        if (!File.Exists(rolledBackPath))
        {
            WriteDurableJson(rolledBackPath, new CollectorGapRollbackReceipt(plan.RecoveryId,
                plan.AuthorizationSha256, plan.PreviousDatabaseSha256, plan.PreviousCheckpointSha256));
            File.SetAttributes(rolledBackPath, FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Confirms the rollback receipt belongs to this plan and that the active pair still hashes to
    /// the previous authorized values.
    /// </summary>
    static void ValidateRolledBackSwitch(CollectorGapRecoveryPlan plan, string transactionDirectory,
        string active, string activeCheckpoint)
    {
        var receiptPath = Path.Combine(transactionDirectory, "rolled-back.json");
        var receipt = ReadBoundedJson<CollectorGapRollbackReceipt>(receiptPath, 16 * 1024);
        if (receipt.RecoveryId != plan.RecoveryId || receipt.AuthorizationSha256 != plan.AuthorizationSha256 ||
            receipt.DatabaseSha256 != plan.PreviousDatabaseSha256 ||
            receipt.CheckpointSha256 != plan.PreviousCheckpointSha256 ||
            HashFile(active) != plan.PreviousDatabaseSha256 ||
            HashFile(activeCheckpoint) != plan.PreviousCheckpointSha256)
            throw new InvalidDataException("Rolled-back gap switch evidence is invalid.");
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively, as the Windows-only recovery paths
    /// require.
    /// </summary>
    static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides each step by hash and never by file name alone. Trace after "database_switched":
    /// active holds the new hash and is deleted; ".old" holds the old hash and, with active now
    /// absent, is moved back; ".next" is absent. The result is the old file in place. Any file
    /// whose hash is neither the old nor the new value stops the rollback with an exception.
    /// </summary>
    static void RestoreAuthorizedFile(string active, string old, string next, string evidence,
        string oldHash, string newHash)
    {
        if (File.Exists(active))
        {
            var current = HashFile(active);
            if (current == newHash) File.Delete(active);
            else if (current != oldHash) throw new InvalidDataException("Unknown active file blocks gap rollback.");
        }
        if (File.Exists(old))
        {
            if (HashFile(old) != oldHash)
                throw new InvalidDataException("Unknown backup file blocks gap rollback.");
            // If active already holds the previous bytes, the redundant backup is deleted under
            // its hash. Otherwise the backup is moved back into place.
            if (File.Exists(active)) DeleteExactOwnedFile(old, oldHash); else File.Move(old, active);
        }
        // Only when neither the active path nor the backup produced the file is the evidence copy
        // restored.
        if (!File.Exists(active)) CopyDurable(evidence, active);
        if (HashFile(active) != oldHash)
            throw new InvalidDataException("Evidence restore hash mismatch.");
        if (File.Exists(next)) DeleteExactOwnedFile(next, newHash);
    }

    /// <summary>
    /// A missing path is a no-op, so cleanup can be repeated. The read-only attribute set on
    /// published files is cleared before deletion.
    /// </summary>
    static void DeleteExactOwnedFile(string path, string expectedHash)
    {
        if (!File.Exists(path)) return;
        if (HashFile(path) != expectedHash)
            throw new InvalidDataException("Unknown side file is never deleted.");
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    /// <summary>
    /// An empty WAL carries no committed pages and can be dropped. A non-empty one means unflushed
    /// data, and the switch stops instead of discarding it.
    /// </summary>
    static void DeleteEmptySqliteSidecars(string databasePath)
    {
        var wal = databasePath + "-wal";
        if (File.Exists(wal))
        {
            if (new FileInfo(wal).Length != 0)
                throw new InvalidDataException("Non-empty WAL blocks gap switch.");
            File.Delete(wal);
        }
        var shm = databasePath + "-shm";
        if (File.Exists(shm)) File.Delete(shm);
    }

    /// <summary>
    /// Checks the replacement receipt's identifiers, UTC time and directory, re-hashes both
    /// replacement files, and re-inspects the replacement database against the prior endpoint,
    /// policy version and allowlist order.
    /// </summary>
    static CollectorGapReplacementReceipt ValidateReplacementReplay(CollectorGapRecoveryPlan plan,
        StoreGapRecoveryInspection prior, StoreBinding binding, string receiptPath, string replacementDirectory)
    {
        var receipt = ReadBoundedJson<CollectorGapReplacementReceipt>(receiptPath, 16 * 1024);
        if (receipt.RecoveryId != plan.RecoveryId || receipt.AuthorizationSha256 != plan.AuthorizationSha256 ||
            receipt.PreparedAtUtc.Offset != TimeSpan.Zero ||
            !string.Equals(Path.GetFullPath(receipt.ReplacementDirectory), Path.GetFullPath(replacementDirectory),
                StringComparison.OrdinalIgnoreCase) ||
            HashFile(Path.Combine(replacementDirectory, "state.db")) != receipt.DatabaseSha256 ||
            HashFile(Path.Combine(replacementDirectory, "collector-checkpoint.json")) != receipt.CheckpointSha256)
            throw new InvalidDataException("Gap replacement replay does not match the authorized plan.");
        var verification = InspectStoppedForGapRecovery(Path.Combine(replacementDirectory, "state.db"), binding);
        if (verification.Checkpoint != plan.Replacement || verification.ActiveProtectionCount != 0 ||
            verification.UnresolvedEffectCount != 0 || verification.PendingOutboxCount != 0 ||
            verification.WalBytes != 0 || verification.Integrity != "ok" ||
            verification.Endpoint != prior.Endpoint || verification.PolicyVersion != prior.PolicyVersion ||
            !verification.Allowlist.SequenceEqual(prior.Allowlist, StringComparer.Ordinal))
            throw new InvalidDataException("Gap replacement replay verification failed.");
        return receipt;
    }

    /// <summary>
    /// Reads a receipt or journal of 1 to maximum bytes with strict JSON options. A missing file, a
    /// size outside the bound, unknown members or a null literal all throw InvalidDataException or
    /// a serializer error.
    /// </summary>
    static T ReadBoundedJson<T>(string path, long maximum)
    {
        if (!File.Exists(path)) throw new InvalidDataException("Recovery receipt is missing.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Recovery receipt bounds rejected.");
        return JsonSerializer.Deserialize<T>(stream, new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true
            }) ??
            throw new InvalidDataException("Recovery receipt is missing.");
    }

    /// <summary>
    /// CreateNew makes each receipt write-once: a second write to the same path throws instead of
    /// replacing the file. Write-through and Flush(true) make the bytes durable before the caller
    /// moves on.
    /// </summary>
    static void WriteDurableJson<T>(string path, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.Flush(true);
    }
    /// <summary>
    /// The same bounded strict read as ReadBoundedJson, with a 16 KiB limit. The archived files are
    /// then re-hashed, so evidence that was altered after publication fails replay.
    /// </summary>
    static CollectorGapEvidenceReceipt ValidateEvidenceReplay(CollectorGapRecoveryPlan plan,
        string receiptPath, string evidenceDirectory)
    {
        if (!File.Exists(receiptPath)) throw new InvalidDataException("Gap evidence receipt is missing.");
        using var stream = new FileStream(receiptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > 16 * 1024) throw new InvalidDataException("Gap evidence receipt bounds rejected.");
        var receipt = JsonSerializer.Deserialize<CollectorGapEvidenceReceipt>(stream, new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true
            }) ??
            throw new InvalidDataException("Gap evidence receipt is missing.");
        if (receipt.RecoveryId != plan.RecoveryId || receipt.AuthorizationSha256 != plan.AuthorizationSha256 ||
            receipt.ArchivedAtUtc.Offset != TimeSpan.Zero ||
            receipt.DatabaseSha256 != plan.PreviousDatabaseSha256 ||
            receipt.CheckpointSha256 != plan.PreviousCheckpointSha256 ||
            !string.Equals(Path.GetFullPath(receipt.EvidenceDirectory), Path.GetFullPath(evidenceDirectory),
                StringComparison.OrdinalIgnoreCase) ||
            HashFile(Path.Combine(evidenceDirectory, "state.db")) != receipt.DatabaseSha256 ||
            HashFile(Path.Combine(evidenceDirectory, "collector-checkpoint.json")) != receipt.CheckpointSha256)
            throw new InvalidDataException("Gap evidence replay does not match the authorized plan.");
        return receipt;
    }

    /// <summary>
    /// Confines a path to the data root. With root C:\Data, the value C:\Data\evidence gives the
    /// relative path "evidence" and is accepted, while C:\Other gives "..\Other" and is refused. A
    /// path on another drive comes back rooted and is refused too. The root itself gives "." and is
    /// accepted. Existence is checked unless allowMissing is set, and then every existing segment
    /// is checked for reparse points.
    /// </summary>
    static string RequireRecoveryPath(string root, string value, bool directory, bool allowMissing = false)
    {
        if (!Path.IsPathFullyQualified(root) || !Path.IsPathFullyQualified(value))
            throw new ArgumentException("Gap recovery paths must be absolute.");
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
        var relative = Path.GetRelativePath(fullRoot, full);
        if (relative == "." && full != fullRoot || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
            throw new UnauthorizedAccessException("Gap recovery path escapes DataRoot.");
        if (!allowMissing && (directory ? !Directory.Exists(full) : !File.Exists(full)))
            throw new FileNotFoundException("Gap recovery input is missing.", full);
        RejectReparseChain(fullRoot, full);
        return full;
    }

    /// <summary>
    /// Walks from the root toward the target one segment at a time and rejects any segment that is
    /// a reparse point. It stops at the first segment that does not exist, because nothing below it
    /// can exist either.
    /// </summary>
    static void RejectReparseChain(string root, string path)
    {
        RejectReparsePoint(root);
        var relative = Path.GetRelativePath(root, path);
        if (relative == ".") return;
        var current = root;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!File.Exists(current) && !Directory.Exists(current)) break;
            RejectReparsePoint(current);
        }
    }

    static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Gap recovery reparse points are forbidden.");
    }

    /// <summary>
    /// Refuses a reparse-point source, never overwrites the destination (CreateNew), and flushes
    /// the copy through to disk before returning.
    /// </summary>
    static void CopyDurable(string source, string destination)
    {
        RejectReparsePoint(source);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
            64 * 1024, FileOptions.WriteThrough);
        input.CopyTo(output);
        output.Flush(true);
    }

    /// <summary>
    /// Returns lowercase hex, the form IsLowerHash requires of authorized hashes. Internal values
    /// stored by Hash use uppercase, so the two forms must not be compared with each other.
    /// </summary>
    static string HashFile(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex, so uppercase or shorter digests fail.
    /// </summary>
    static bool IsLowerHash(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Clears read-only attributes first, because the stage may already hold files marked read-only
    /// before the failure.
    /// </summary>
    static void DeleteOwnedEvidenceStage(string stage)
    {
        if (!Directory.Exists(stage)) return;
        // This stage is Lanlato-owned, hash-guarded and private to one prepares-once
        // attempt. Deleting it preserves the plan for a fresh authorization without
        // exposing a published receipt as verified evidence.
        foreach (var file in Directory.GetFiles(stage, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(stage, true);
    }

    /// <summary>
    /// Rejects a SQLite engine older than 3.51.3. It then finds the single loaded e_sqlite3.dll
    /// module; Single throws if there are zero or several. It hashes that file's bytes and compares
    /// them with the pinned uppercase hex digest. The returned evidence holds the version, source
    /// id and hash.
    /// </summary>
    NativeEvidence VerifyNative()
    {
        var version = db.Scalar("SELECT sqlite_version()");
        if (Version.Parse(version) < new Version(3, 51, 3)) throw new InvalidDataException("Unapproved SQLite version.");
        using var process = Process.GetCurrentProcess();
        var module = process.Modules.Cast<ProcessModule>().Single(m => string.Equals(m.ModuleName, "e_sqlite3.dll", StringComparison.OrdinalIgnoreCase));
        using var image = File.OpenRead(module.FileName!);
        var hash = Convert.ToHexString(SHA256.HashData(image));
        // Independent release-time pin. A native library replaced in the deployment
        // directory changes this exact linked-image hash and is rejected at startup.
        if (hash != "6AD8E149F8CE3ED3716402B4B3A2268EBBDC7B64391B5FAFED747E03BB1B9418")
            throw new InvalidDataException("Native SQLite hash differs from pinned win-x64 dependency.");
        return new(version, db.Scalar("SELECT sqlite_source_id()"), hash);
    }
    /// <summary>
    /// Loads the embedded script for a version and returns it with the uppercase SHA-256 of its
    /// UTF-8 text. Existing databases record that hash, so any edit to an embedded script makes
    /// HasSchemaHistory reject databases that ran the old text.
    /// </summary>
    static (string Sql, string Hash) Migration(int version = 1000)
    {
        using var stream = typeof(StateStore).Assembly.GetManifestResourceStream($"Lanlato.Agent.Store.schema.{version}.sql")!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var sql = reader.ReadToEnd(); return (sql, Hash(Encoding.UTF8.GetBytes(sql)));
    }
    /// <summary>
    /// Validates the seed values and then writes schema 1000 together with the identity, endpoint,
    /// policy and cursor rows in a single transaction, so a failed initialization leaves no partial
    /// seed.
    /// </summary>
    void Initialize(StoreInitialization input)
    {
        var endpoint = input.Endpoint;
        // The port must be 1 to 65535, the mapping version at least 1, the policy version between
        // 0 and 9007199254740991 and the tail record id non-negative.
        if (endpoint.Id == Guid.Empty || endpoint.Port is < 1 or > 65535 || endpoint.MappingVersion < 1 || input.PolicyVersion is < 0 or > 9007199254740991 || input.LogGeneration == Guid.Empty || input.TailRecordId < 0) throw new ArgumentException("Invalid initialization.");
        if (input.CollectorAnchor is not null)
        {
            // An initial anchor must be canonical and sit exactly at the seeded cursor, so
            // BindCollectorCheckpoint after the upgrade cannot fail on a mismatch.
            ValidateCheckpoint(input.CollectorAnchor);
            if (input.CollectorAnchor.Generation != input.LogGeneration || input.CollectorAnchor.RecordId != input.TailRecordId)
                throw new ArgumentException("Collector anchor does not match the initial cursor.");
        }
        // The results are discarded. The endpoint address must parse, and IsAllowed runs over the
        // allowlist so any exception it raises stops initialization before anything is written.
        IpPolicy.Parse(endpoint.Address); IpPolicy.IsAllowed(IPAddress.Parse("192.0.2.1"), input.Allowlist);
        var migration = Migration();
        Atomic(() =>
        {
            // Drops lines that start with "--", rejoins the rest and executes each ';'-separated
            // piece in order. The embedded scripts can therefore use ';' only as a statement
            // terminator.
            foreach (var statement in string.Join('\n', migration.Sql.Split('\n').Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal))).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
            db.Execute("INSERT INTO schema_migrations VALUES(1000,$hash)", ("$hash", migration.Hash));
            db.Execute("INSERT INTO identity VALUES(1,$org,$server,$install,$computer)", ("$org", Id(binding.Scope.OrganizationId)), ("$server", Id(binding.Scope.ServerId)), ("$install", Id(binding.InstallationId)), ("$computer", binding.Computer));
            db.Execute("INSERT INTO endpoints VALUES($id,$address,$port,$mapping,$verified)", ("$id", Id(endpoint.Id)), ("$address", endpoint.Address), ("$port", endpoint.Port), ("$mapping", endpoint.MappingVersion), ("$verified", endpoint.Verified ? 1 : 0));
            // The allowlist JSON is stored with its uppercase hash. ApplyPolicy and recovery
            // inspection both compare against this exact serialized text.
            var allow = JsonSerializer.Serialize(input.Allowlist); db.Execute("INSERT INTO policy VALUES(1,$version,$allow,$hash)", ("$version", input.PolicyVersion), ("$allow", allow), ("$hash", Hash(Encoding.UTF8.GetBytes(allow))));
            // The cursor starts at the given generation and tail record, so Ingest's first batch
            // must use the tail as its ExpectedCursor.
            db.Execute("INSERT INTO cursors VALUES($source,$generation,$record)", ("$source", Source), ("$generation", Id(input.LogGeneration)), ("$record", input.TailRecordId));
            return 0;
        });
    }
    /// <summary>
    /// The user_version must parse and fall between minimumVersion and 1011. For example, version
    /// 1003 requires history rows for 1000, 1001, 1002 and 1003, each equal to the embedded
    /// script's hash. Any gap or mismatch returns false.
    /// </summary>
    static bool HasSchemaHistory(NativeDatabase database, int minimumVersion)
    {
        if (!int.TryParse(database.Scalar("PRAGMA user_version"), out var version) ||
            version < minimumVersion || version > 1011) return false;
        // Verify the exact immutable migration history before ever mutating an old
        // same-installation database. Unknown or future schemas still fail before
        // the state transition executes any migration statements.
        for (var expected = 1000; expected <= version; expected++)
            if (database.Scalar("SELECT sha256 FROM schema_migrations WHERE version=$version", ("$version", expected)) !=
                Migration(expected).Hash) return false;
        return true;
    }
    /// <summary>
    /// Requires a valid history from 1000 upward, then compares the stored identity with the
    /// binding as exact strings. A mismatch throws UnauthorizedAccessException.
    /// </summary>
    void CheckBinding()
    {
        if (!HasSchemaHistory(db, 1000))
            throw new InvalidDataException("Unknown or changed schema migration.");
        var value = db.Query("SELECT organization_id,server_id,installation_id,computer FROM identity WHERE singleton=1", 1).Single();
        if (value[0] != Id(binding.Scope.OrganizationId) || value[1] != Id(binding.Scope.ServerId) || value[2] != Id(binding.InstallationId) || value[3] != binding.Computer) throw new UnauthorizedAccessException("Database binding mismatch.");
    }
    /// <summary>
    /// Each block re-reads user_version after the previous one, so a single call steps a 1000
    /// database through every migration to 1011. Every step is its own transaction that inserts its
    /// history row. A failure between steps leaves an intermediate version, which a later open
    /// resumes from.
    /// </summary>
    void UpgradeCollectorSchema()
    {
        // Forward migration only. Existing v1000 cursor and external intent identities are preserved;
        // v1001 adds a write-once UTC acquisition floor without synthesizing historical source events.
        if (db.Scalar("PRAGMA user_version") == "1000")
        {
            var migration = Migration(1001);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1001,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                // Same pattern for 1001 to 1002: comment lines are stripped, the script is split
                // on ';', and the history row is recorded with the hash.
                if (db.Scalar("PRAGMA user_version") == "1001")
        {
            var migration = Migration(1002);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1002,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1002")
        {
            var migration = Migration(1003);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1003,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1003")
        {
            var migration = Migration(1004);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1004,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1004")
        {
            var migration = Migration(1005);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1005,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1005")
        {
            var migration = Migration(1006);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1006,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1006")
        {
            var migration = Migration(1007);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1007,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
                if (db.Scalar("PRAGMA user_version") == "1007")
        {
            var migration = Migration(1008);
            Atomic(() =>
            {
                foreach (var statement in string.Join('\n', migration.Sql.Split('\n')
                             .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
                             .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1008,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
        // From 1009 onward the script text is split on ';' directly, without stripping "--" lines,
        // before each piece runs.
        if (db.Scalar("PRAGMA user_version") == "1008")
        {
            var migration = Migration(1009);
            Atomic(() =>
            {
                foreach (var statement in migration.Sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1009,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
        if (db.Scalar("PRAGMA user_version") == "1009")
        {
            var migration = Migration(1010);
            Atomic(() =>
            {
                foreach (var statement in migration.Sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    db.Execute(statement);
                db.Execute("INSERT INTO schema_migrations VALUES(1010,$hash)", ("$hash", migration.Hash));
                return 0;
            });
        }
        if (db.Scalar("PRAGMA user_version") == "1010")
        {
            // SQLite ignores changes to foreign_keys inside an open transaction, so enforcement is
            // switched off just before Atomic begins and restored in the finally block below,
            // whether the migration commits or rolls back.
            var migration = Migration(1011);

            // 1011 rebuilds parent tables inside the transaction. Re-enable the
            // connection-wide enforcement immediately afterward and then prove that
            // deferred checking found no dangling attempt/dedup/outbox reference.
            db.Execute("PRAGMA foreign_keys=OFF");
            try
            {
                Atomic(() =>
                {
                    foreach (var statement in migration.Sql.Split(
                                 ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        db.Execute(statement);
                    }

                    if (db.Scalar("SELECT count(*) FROM pragma_foreign_key_check") != "0")
                        throw new InvalidDataException("Ban migration would leave dangling references.");
                    db.Execute("INSERT INTO schema_migrations VALUES(1011,$hash)", ("$hash", migration.Hash));
                    return 0;
                });
            }
            finally
            {
                db.Execute("PRAGMA foreign_keys=ON");
            }

            // Confirms that enforcement really came back on. The instance does not continue on a
            // connection without foreign keys.
            if (db.Scalar("PRAGMA foreign_keys") != "1")
                throw new InvalidDataException("SQLite foreign keys could not be restored.");
        }
    }
    /// <summary>
    /// The inbox holds at most one batch. Re-staging the same sequence with the same bytes returns
    /// false, and any other pending batch throws until CompleteAccessPolicyBatch clears it. The
    /// batch is validated against the last committed sequence, and last_server_sequence is advanced
    /// at staging time, which is why ReadPendingAccessPolicyBatch validates against sequence minus
    /// one.
    /// </summary>
    public bool StageAccessPolicyBatch(AgentV3AccessPolicies batch, DateTimeOffset receivedUtc)
    {
        if (receivedUtc.Offset != TimeSpan.Zero) throw new ArgumentException("UTC Access receipt time required.", nameof(receivedUtc));
        // The serialized form is bounded to 64 KiB. Its uppercase hash is what the replay
        // comparison at 935 uses.
        var bytes = AgentV3Wire.SerializeBounded(batch, 65536);
        var json = Encoding.UTF8.GetString(bytes); var hash = Hash(bytes);
        lock (gate) return Atomic(() =>
        {
            var committed = Number(db.Scalar("SELECT last_server_sequence FROM access_enforcement_state WHERE singleton=1")!);
            var pending = db.Query("SELECT sequence,payload_sha256 FROM access_policy_inbox WHERE singleton=1", 1).SingleOrDefault();
            if (pending is not null)
            {
                if (Number(pending[0]) == batch.Sequence && pending[1] == hash) return false;
                throw new InvalidOperationException("Pending Access policy batch must be reconciled first.");
            }
            AccessEnforcementPolicy.ValidateBatch(batch, receivedUtc, committed);
            db.Execute("INSERT INTO access_policy_inbox VALUES(1,$sequence,$received,$json,$hash)", ("$sequence", batch.Sequence), ("$received", Millis(receivedUtc)), ("$json", json), ("$hash", hash));
            db.Execute("UPDATE access_enforcement_state SET last_server_sequence=$sequence WHERE singleton=1", ("$sequence", batch.Sequence));
            return true;
        });
    }
    /// <summary>
    /// Re-hashes the stored JSON, deserializes it within 64 KiB, checks that its sequence matches
    /// the row and revalidates it as of the stored receipt time. Sequence minus one reproduces the
    /// committed value that staging saw before it advanced it.
    /// </summary>
    public AgentV3AccessPolicies? ReadPendingAccessPolicyBatch()
    {
        lock (gate)
        {
            var row = db.Query("SELECT sequence,received_utc,payload_json,payload_sha256 FROM access_policy_inbox WHERE singleton=1", 1).SingleOrDefault();
            if (row is null) return null;
            var bytes = Encoding.UTF8.GetBytes(row[2]);
            if (Hash(bytes) != row[3]) throw new InvalidDataException("Access policy inbox hash mismatch.");
            var batch = AgentV3Wire.DeserializeBounded<AgentV3AccessPolicies>(bytes, 65536);
            var sequence = Number(row[0]);
            if (batch.Sequence != sequence) throw new InvalidDataException("Access policy inbox sequence mismatch.");
            AccessEnforcementPolicy.ValidateBatch(batch, DateTimeOffset.FromUnixTimeMilliseconds(Number(row[1])), sequence - 1);
            return batch;
        }
    }
    /// <summary>
    /// The stored sequence must be non-negative. A negative value is treated as corruption.
    /// </summary>
    public long ReadAccessLastServerSequence()
    {
        lock (gate)
        {
            var sequence = Number(db.Scalar("SELECT last_server_sequence FROM access_enforcement_state WHERE singleton=1")!);
            if (sequence < 0) throw new InvalidDataException("Access server sequence is invalid.");
            return sequence;
        }
    }
    /// <summary>
    /// Clears the pending batch only after every policy in it has a durable acknowledgement row for
    /// this sequence, lease and digest. Results therefore cannot be lost between applying a batch
    /// and dropping it.
    /// </summary>
    public void CompleteAccessPolicyBatch(long sequence)
    {
        if (sequence < 1) throw new ArgumentOutOfRangeException(nameof(sequence));
        lock (gate) Atomic(() =>
        {
            // Calls the public reader from inside the transaction. That works because C# lock is
            // re-entrant on the same thread and the reader does not start its own transaction.
            var batch = ReadPendingAccessPolicyBatch() ?? throw new InvalidOperationException("Pending Access policy batch is missing.");
            if (batch.Sequence != sequence)
                throw new InvalidOperationException("Exact pending Access policy batch is missing.");
            foreach (var policy in batch.Policies)
                if (db.Scalar("SELECT id FROM access_policy_ack_outbox WHERE batch_sequence=$sequence AND lease_id=$lease AND policy_digest=$digest",
                        ("$sequence", sequence), ("$lease", policy.LeaseId), ("$digest", policy.PolicyDigest)) is null)
                    throw new InvalidOperationException("Access policy result must be durable before batch completion.");
            db.Execute("DELETE FROM access_policy_inbox WHERE singleton=1 AND sequence=$sequence", ("$sequence", sequence));
            if (db.Changes != 1) throw new InvalidOperationException("Exact pending Access policy batch is missing.");
            return 0;
        });
    }
    /// <summary>
    /// Status must be "applied" with no error code, or "rejected" with a valid one. The policy must
    /// match a pending-batch entry byte for byte. A repeat with identical values returns false,
    /// while different values for the same lease and digest throw. The outbox is capped at 1024
    /// rows.
    /// </summary>
    public bool EnqueueAccessPolicyAcknowledgement(long batchSequence, AgentV3AccessPolicy policy, string status, string? errorCode, DateTimeOffset now)
    {
        if (batchSequence < 1 || now.Offset != TimeSpan.Zero || status is not ("applied" or "rejected") || status == "applied" && errorCode is not null || status == "rejected" && !ValidAccessErrorCode(errorCode)) throw new ArgumentException("Access policy acknowledgement binding rejected.");
        var validated = AccessEnforcementPolicy.ValidateStored(policy);
        var policyBytes = AgentV3Wire.SerializeBounded(policy, 8192);
        var policyJson = Encoding.UTF8.GetString(policyBytes);
        lock (gate) return Atomic(() =>
        {
            var batch = ReadPendingAccessPolicyBatch() ?? throw new InvalidOperationException("Pending Access policy batch is missing.");
            if (batch.Sequence != batchSequence) throw new InvalidOperationException("Access acknowledgement batch sequence mismatch.");
            var current = batch.Policies.SingleOrDefault(item => item.LeaseId == policy.LeaseId && item.PolicyDigest == policy.PolicyDigest);
            if (current is null || !AgentV3Wire.SerializeBounded(current, 8192).AsSpan().SequenceEqual(policyBytes)) throw new InvalidOperationException("Access acknowledgement policy is not in the pending batch.");
            var existing = db.Query("SELECT batch_sequence,status,error_code,policy_json FROM access_policy_ack_outbox WHERE lease_id=$lease AND policy_digest=$digest", 1, ("$lease", policy.LeaseId), ("$digest", policy.PolicyDigest)).SingleOrDefault();
            if (existing is not null)
            {
                if (Number(existing[0]) == batchSequence && existing[1] == status && existing[2] == errorCode && existing[3] == policyJson) return false;
                throw new InvalidOperationException("Access acknowledgement result conflict.");
            }
            if (Number(db.Scalar("SELECT count(*) FROM access_policy_ack_outbox")!) >= 1024) throw new IOException("Access acknowledgement outbox capacity exceeded.");
            CheckBudget();
            // The id is the first 16 bytes of a SHA-256 over the installation, sequence, lease,
            // digest, status and error code, so identical inputs always produce the same
            // acknowledgement id.
            var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{binding.InstallationId:D}|{batchSequence}|{policy.LeaseId}|{policy.PolicyDigest}|{status}|{errorCode}")).AsSpan(0, 16));
            db.Execute("INSERT INTO access_policy_ack_outbox VALUES($id,$sequence,$grant,$lease,$epoch,$digest,$status,$error,$json,$created)", ("$id", Id(id)), ("$sequence", batchSequence), ("$grant", Id(validated.GrantId)), ("$lease", Id(validated.LeaseId)), ("$epoch", policy.LeaseEpoch), ("$digest", policy.PolicyDigest), ("$status", status), ("$error", errorCode), ("$json", policyJson), ("$created", Millis(now)));
            return true;
        });
    }
    /// <summary>
    /// Returns up to 64 rows, oldest first and tied by id. Each row is revalidated against its
    /// stored policy JSON, so a tampered column throws instead of being sent.
    /// </summary>
    public AccessPolicyAcknowledgement[] ReadAccessPolicyAcknowledgements(int maximum = 64)
    {
        if (maximum is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(maximum));
        lock (gate)
        {
            // Enqueue stops at 1024, so more rows than that can only mean outside modification,
            // and the read refuses to proceed.
            if (Number(db.Scalar("SELECT count(*) FROM access_policy_ack_outbox")!) > 1024) throw new InvalidDataException("Access acknowledgement outbox exceeds bounds.");
            return db.Query("SELECT id,batch_sequence,grant_id,lease_id,lease_epoch,policy_digest,status,error_code,policy_json,created_utc FROM access_policy_ack_outbox ORDER BY created_utc,id LIMIT $maximum", maximum, ("$maximum", maximum)).Select(row =>
            {
                var policy = AgentV3Wire.DeserializeBounded<AgentV3AccessPolicy>(Encoding.UTF8.GetBytes(row[8]), 8192);
                var validated = AccessEnforcementPolicy.ValidateStored(policy);
                if (Id(validated.GrantId) != row[2] || Id(validated.LeaseId) != row[3] || policy.LeaseEpoch != Number(row[4]) || policy.PolicyDigest != row[5] || row[6] is not ("applied" or "rejected") || row[6] == "applied" && row[7] is not null || row[6] == "rejected" && !ValidAccessErrorCode(row[7])) throw new InvalidDataException("Access acknowledgement row binding mismatch.");
                return new AccessPolicyAcknowledgement(Guid.Parse(row[0]), Number(row[1]), policy, row[6], row[7], DateTimeOffset.FromUnixTimeMilliseconds(Number(row[9])));
            }).ToArray();
        }
    }
    /// <summary>
    /// An id that is already gone returns false, so a repeated completion after a lost reply is
    /// harmless. A row that exists with a different digest throws.
    /// </summary>
    public bool CompleteAccessPolicyAcknowledgement(Guid id, string policyDigest)
    {
        if (id == Guid.Empty || !IsLowerHash(policyDigest)) throw new ArgumentException("Exact Access acknowledgement identity required.");
        lock (gate) return Atomic(() =>
        {
            var existing = db.Scalar("SELECT policy_digest FROM access_policy_ack_outbox WHERE id=$id", ("$id", Id(id)));
            if (existing is null) return false;
            if (existing != policyDigest) throw new InvalidOperationException("Access acknowledgement digest mismatch.");
            db.Execute("DELETE FROM access_policy_ack_outbox WHERE id=$id AND policy_digest=$digest", ("$id", Id(id)), ("$digest", policyDigest));
            if (db.Changes != 1) throw new InvalidOperationException("Access acknowledgement changed during completion.");
            return true;
        });
    }
    /// <summary>
    /// The snapshot is bound to the current local leases before it is stored. An identical payload
    /// returns false. A different payload must carry a strictly later server time, so an older or
    /// equal-time conflicting snapshot is refused. The snapshot is replaced wholesale.
    /// </summary>
    public bool StageAccessRelaySessions(AgentV3AccessRelaySessions batch, DateTimeOffset receivedUtc)
        {
        if (receivedUtc.Offset != TimeSpan.Zero) throw new ArgumentException("UTC Access relay receipt time required.", nameof(receivedUtc));
        var bytes = AgentV3Wire.SerializeBounded(batch, 65536);
        var json = Encoding.UTF8.GetString(bytes); var hash = Hash(bytes);
        lock (gate) return Atomic(() =>
        {
            // Bind against the current local lease state before the snapshot is persisted.
            AccessRelaySessionProtocol.BindToActiveLeases(batch, ReadAccessLocalLeasesUnsafe(), receivedUtc);
            var existing = db.Query("SELECT server_time_utc,payload_sha256 FROM access_relay_snapshot WHERE singleton=1", 1).SingleOrDefault();
            if (existing is not null) { if (existing[1] == hash) return false; if (Millis(batch.ServerTime) <= Number(existing[0])) throw new InvalidDataException("Access relay snapshot rollback or equivocation rejected."); }
            db.Execute("INSERT INTO access_relay_snapshot VALUES(1,$server,$received,$json,$hash) ON CONFLICT(singleton) DO UPDATE SET server_time_utc=$server,received_utc=$received,payload_json=$json,payload_sha256=$hash", ("$server", Millis(batch.ServerTime)), ("$received", Millis(receivedUtc)), ("$json", json), ("$hash", hash));
            // Prunes at most 256 claims older than ten minutes per call, oldest first. If more
            // than 1024 remain afterwards, the exception rolls back the new snapshot as well.
            db.Execute("DELETE FROM access_relay_claims WHERE session_id IN(SELECT session_id FROM access_relay_claims WHERE claimed_utc<$cutoff ORDER BY claimed_utc LIMIT 256)", ("$cutoff", Millis(receivedUtc.AddMinutes(-10))));
            if (Number(db.Scalar("SELECT count(*) FROM access_relay_claims")!) > 1024) throw new IOException("Access relay claim capacity exceeded.");
            return true;
        });
    }
    /// <summary>
    /// Returns sessions not yet handed out with their current ticket, up to the maximum, and
    /// records a claim for each. A session whose ticket changes is returned again, while one
    /// already claimed with the same ticket hash is skipped.
    /// </summary>
    public BoundAccessRelaySession[] ClaimAccessRelaySessions(DateTimeOffset nowUtc, int maximum = 16)
    {
        if (nowUtc.Offset != TimeSpan.Zero || maximum is < 1 or > 16) throw new ArgumentException("Access relay claim bounds rejected.");
        lock (gate) return Atomic(() =>
        {
            var snapshot = db.Query("SELECT received_utc,payload_json,payload_sha256 FROM access_relay_snapshot WHERE singleton=1", 1).SingleOrDefault();
            // With no stored snapshot there is nothing to claim, and an empty array comes back
            // without writing.
            if (snapshot is null) return [];
            var bytes = Encoding.UTF8.GetBytes(snapshot[1]);
            if (Hash(bytes) != snapshot[2]) throw new InvalidDataException("Access relay snapshot hash mismatch.");
            var received = DateTimeOffset.FromUnixTimeMilliseconds(Number(snapshot[0]));
            var batch = AgentV3Wire.DeserializeBounded<AgentV3AccessRelaySessions>(bytes, 65536);
            var leases = ReadAccessLocalLeasesUnsafe();
            // Only sessions of currently active local leases are rebound.
            var activeLeaseIds = leases
                .Where(item => item.Phase == "active")
                .Select(item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId.ToString("D"))
                .ToHashSet(StringComparer.Ordinal);
            // The stored snapshot is re-bound as of its receipt time, keeping only sessions whose
            // lease is currently in the "active" phase. Sessions of leases that were removed or
            // are still preparing are dropped.
            var current = AccessRelaySessionProtocol.BindToActiveLeases(
                batch with
                {
                    Sessions = batch.Sessions
                        .Where(item => activeLeaseIds.Contains(item.LeaseId))
                        .ToArray()
                },
                leases,
                received);
            var claimed = new List<BoundAccessRelaySession>(maximum);
            // Both the ticket and the session must still be unexpired at nowUtc. An expired
            // session is never claimed, even if its claim row is gone.
            foreach (var session in current.Where(item => item.Session.TicketExpiresAt > nowUtc && item.Session.SessionExpiresAt > nowUtc))
            {
                var ticketHash = Hash(Encoding.UTF8.GetBytes(session.Session.Ticket));
                // A claim holding the same ticket hash means this ticket was already returned
                // once.
                if (db.Scalar("SELECT ticket_sha256 FROM access_relay_claims WHERE session_id=$session", ("$session", session.Session.SessionId)) == ticketHash) continue;
                // Upserts the claim, so a changed ticket replaces the earlier hash and claim time
                // for that session.
                db.Execute("INSERT INTO access_relay_claims VALUES($session,$ticket,$claimed) ON CONFLICT(session_id) DO UPDATE SET ticket_sha256=$ticket,claimed_utc=$claimed", ("$session", session.Session.SessionId), ("$ticket", ticketHash), ("$claimed", Millis(nowUtc)));
                claimed.Add(session);
                if (claimed.Count == maximum) break;
            }
            return claimed.ToArray();
        });
    }
    /// <summary>
    /// Public wrapper that takes gate around the unlocked reader.
    /// </summary>
    public AccessLocalLease[] ReadAccessLocalLeases()
    {
        lock (gate) return ReadAccessLocalLeasesUnsafe();
    }
    /// <summary>
    /// Moves a lease into "apply_prepared" or "remove_prepared" before the platform effect runs. A
    /// repeat for the same lease, phase and digest returns the stored lease unchanged. Otherwise
    /// the reconciler computes the new lease state, and the result is written as an insert, a
    /// renewal update or a removal update.
    /// </summary>
    public AccessLocalLease PrepareAccessEffect(AccessEnforcementIntent intent, DateTimeOffset now)
    {
        if (now.Offset != TimeSpan.Zero) throw new ArgumentException("UTC Access effect time required.", nameof(now));
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.Kind is not ("apply" or "remove")) throw new InvalidOperationException("Only an Access platform effect can be prepared.");
        lock (gate) return Atomic(() =>
        {
            var leases = ReadAccessLocalLeasesUnsafe();
            var leaseId = AccessEnforcementPolicy.ValidateStored(intent.Policy).LeaseId;
            var existing = leases.SingleOrDefault(item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId == leaseId);
            var expectedPhase = intent.Kind == "apply" ? "apply_prepared" : "remove_prepared";
            if (existing is not null && existing.Phase == expectedPhase && existing.Policy.PolicyDigest == intent.Policy.PolicyDigest)
                return existing;
            // The reconciler must produce exactly one entry for this lease id. Single throws
            // otherwise.
            var reconciled = AccessEnforcementReconciler.Prepare(leases, intent).Single(item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId == leaseId);
            if (intent.Kind == "apply")
            {
                // A renewal is refused if its predecessor has already expired at the given time.
                var renewal = reconciled.PreviousPolicy;
                if (renewal is not null && AccessEnforcementPolicy.ValidateStored(renewal).ExpiresAt <= now)
                    throw new InvalidOperationException("Expired predecessor cannot be renewed.");
            }
            var validated = AccessEnforcementPolicy.ValidateStored(reconciled.Policy);
            var json = Encoding.UTF8.GetString(AgentV3Wire.SerializeBounded(reconciled.Policy, 8192));
            if (intent.Kind == "apply")
            {
                // Persist the exact predecessor before replacing the visible lease.
                if (reconciled.PreviousPolicy is { } renewal)
                {
                    // For a renewal, the old policy is journalled first. The visible lease is then
                    // updated only if it still carries the predecessor's digest, and db.Changes
                    // confirms that exactly one row moved.
                    db.Execute("INSERT INTO access_renewal_predecessors VALUES($lease,$digest,$json)", ("$lease", Id(validated.LeaseId)), ("$digest", reconciled.Policy.PolicyDigest), ("$json", Encoding.UTF8.GetString(AgentV3Wire.SerializeBounded(renewal, 8192))));
                    db.Execute("UPDATE access_local_leases SET lease_epoch=$epoch,policy_digest=$digest,phase=$phase,starts_utc=$starts,expires_utc=$expires,policy_json=$json,updated_utc=$updated WHERE lease_id=$lease AND policy_digest=$previous", ("$epoch", reconciled.Policy.LeaseEpoch), ("$digest", reconciled.Policy.PolicyDigest), ("$phase", reconciled.Phase), ("$starts", Millis(validated.StartsAt)), ("$expires", Millis(validated.ExpiresAt)), ("$json", json), ("$updated", Millis(now)), ("$lease", Id(validated.LeaseId)), ("$previous", renewal.PolicyDigest));
                    if (db.Changes != 1) throw new InvalidOperationException("Renewal predecessor changed.");
                    return reconciled;
                }
            }
            // A new apply inserts the lease row. A removal instead flips the existing row to
            // "remove_prepared", matched by lease and digest.
            if (intent.Kind == "apply")
                db.Execute("INSERT INTO access_local_leases VALUES($lease,$grant,$resource,$epoch,$digest,$phase,$starts,$expires,$json,$updated)", ("$lease", Id(validated.LeaseId)), ("$grant", Id(validated.GrantId)), ("$resource", Id(validated.ResourceId)), ("$epoch", reconciled.Policy.LeaseEpoch), ("$digest", reconciled.Policy.PolicyDigest), ("$phase", reconciled.Phase), ("$starts", Millis(validated.StartsAt)), ("$expires", Millis(validated.ExpiresAt)), ("$json", json), ("$updated", Millis(now)));
            else
            {
                db.Execute("UPDATE access_local_leases SET phase='remove_prepared',updated_utc=$updated WHERE lease_id=$lease AND policy_digest=$digest", ("$updated", Millis(now)), ("$lease", Id(validated.LeaseId)), ("$digest", reconciled.Policy.PolicyDigest));
                if (db.Changes != 1) throw new InvalidOperationException("Exact Access removal lease changed.");
            }
            return reconciled;
        });
    }
    /// <summary>
    /// Finishes a prepared effect. A renewal that already has a receipt, or an ordinary effect
    /// whose receipt already exists, returns true with the current lease and no changes. Otherwise
    /// the prepared phase and digest are checked, a receipt is written, an apply becomes "active"
    /// or a removal deletes the lease, and the predecessor journal is cleared. In that case the
    /// completion's first value is false.
    /// </summary>
    public AccessEffectCompletion CompleteAccessEffect(Guid leaseId, string policyDigest, string effect, DateTimeOffset now)
    {
        if (leaseId == Guid.Empty || !IsLowerHash(policyDigest) || effect is not ("apply" or "remove") || now.Offset != TimeSpan.Zero) throw new ArgumentException("Exact Access completion binding required.");
        lock (gate) return Atomic(() =>
        {
            if (effect == "apply" && db.Scalar("SELECT policy_digest FROM access_renewal_receipts WHERE lease_id=$lease AND policy_digest=$digest", ("$lease", Id(leaseId)), ("$digest", policyDigest)) is not null)
                return new AccessEffectCompletion(true, ReadAccessLocalLeasesUnsafe().SingleOrDefault(item => item.Policy.LeaseId == Id(leaseId)));
            var renewedFromDigest = db.Scalar("SELECT target_digest FROM access_renewal_predecessors WHERE lease_id=$lease", ("$lease", Id(leaseId)));
            var existingReceipt = db.Query("SELECT policy_digest FROM access_effect_receipts WHERE lease_id=$lease AND effect=$effect", 1, ("$lease", Id(leaseId)), ("$effect", effect)).SingleOrDefault();
            if (existingReceipt is not null && renewedFromDigest is null)
            {
                // A stored receipt for the same lease and effect with another digest is a conflict
                // and not a replay.
                if (existingReceipt[0] != policyDigest) throw new InvalidOperationException("Access completion receipt conflict.");
                var completed = effect == "apply" ? ReadAccessLocalLeasesUnsafe().SingleOrDefault(item => AccessEnforcementPolicy.ValidateStored(item.Policy).LeaseId == leaseId) : null;
                return new AccessEffectCompletion(true, completed);
            }
            var row = db.Query("SELECT policy_json,phase FROM access_local_leases WHERE lease_id=$lease", 1, ("$lease", Id(leaseId))).SingleOrDefault()
                ?? throw new InvalidOperationException("Prepared Access lease is missing.");
            var policy = AgentV3Wire.DeserializeBounded<AgentV3AccessPolicy>(Encoding.UTF8.GetBytes(row[0]), 8192);
            var validated = AccessEnforcementPolicy.ValidateStored(policy);
            var expectedPhase = effect == "apply" ? "apply_prepared" : "remove_prepared";
            if (row[1] != expectedPhase || policy.PolicyDigest != policyDigest || validated.LeaseId != leaseId) throw new InvalidOperationException("Access completion phase or digest mismatch.");
            // When a renewal is pending, only completion of the renewed target digest is accepted.
            if (renewedFromDigest is not null && renewedFromDigest != policyDigest) throw new InvalidOperationException("Renewal completion digest mismatch.");
            if (effect == "apply" && renewedFromDigest is not null)
                db.Execute("INSERT INTO access_renewal_receipts VALUES($lease,$digest,$completed)", ("$lease", Id(leaseId)), ("$digest", policyDigest), ("$completed", Millis(now)));
            else
                db.Execute("INSERT INTO access_effect_receipts VALUES($lease,$effect,$digest,$completed)", ("$lease", Id(leaseId)), ("$effect", effect), ("$digest", policyDigest), ("$completed", Millis(now)));
            AccessLocalLease? completedLease = null;
            if (effect == "apply")
            {
                db.Execute("UPDATE access_local_leases SET phase='active',updated_utc=$updated WHERE lease_id=$lease", ("$updated", Millis(now)), ("$lease", Id(leaseId)));
                completedLease = new AccessLocalLease(policy, "active");
            }
            else
            {
                db.Execute("DELETE FROM access_local_leases WHERE lease_id=$lease", ("$lease", Id(leaseId)));
            }
            // The predecessor journal is cleared on every fresh completion.
            // ReadAccessLocalLeasesUnsafe refuses an "active" lease that still has one.
            db.Execute("DELETE FROM access_renewal_predecessors WHERE lease_id=$lease", ("$lease", Id(leaseId)));
            // Receipt indexes keep only the newest 1024 rows.
            db.Execute("DELETE FROM access_renewal_receipts WHERE rowid IN (SELECT rowid FROM access_renewal_receipts ORDER BY completed_utc DESC LIMIT -1 OFFSET 1024)");
            // LIMIT -1 OFFSET 1024 selects every row after the newest 1024 by completion time, so
            // each receipt table is trimmed back to 1024 rows.
            db.Execute("DELETE FROM access_effect_receipts WHERE rowid IN (SELECT rowid FROM access_effect_receipts ORDER BY completed_utc DESC LIMIT -1 OFFSET 1024)");
            return new AccessEffectCompletion(false, completedLease);
        });
    }
    /// <summary>
    /// The caller must hold gate. Up to 257 rows are read so that a 257th row proves the 256-lease
    /// limit was exceeded. Each row's columns must match its stored policy JSON. A predecessor
    /// journal must target the current digest, belong to a lease that is not "active", and pass the
    /// renewal-transition check.
    /// </summary>
    AccessLocalLease[] ReadAccessLocalLeasesUnsafe()
    {
        var rows = db.Query("SELECT lease_id,grant_id,resource_id,lease_epoch,policy_digest,phase,starts_utc,expires_utc,policy_json FROM access_local_leases ORDER BY expires_utc,lease_id", 257);
        if (rows.Count > 256) throw new InvalidDataException("Access local lease capacity exceeded.");
        return rows.Select(row =>
        {
            var policy = AgentV3Wire.DeserializeBounded<AgentV3AccessPolicy>(Encoding.UTF8.GetBytes(row[8]), 8192);
            var validated = AccessEnforcementPolicy.ValidateStored(policy);
            if (Id(validated.LeaseId) != row[0] || Id(validated.GrantId) != row[1] || Id(validated.ResourceId) != row[2] || policy.LeaseEpoch != Number(row[3]) || policy.PolicyDigest != row[4] || Millis(validated.StartsAt) != Number(row[6]) || Millis(validated.ExpiresAt) != Number(row[7])) throw new InvalidDataException("Access local lease row binding mismatch.");
            var renewal = db.Query("SELECT target_digest,previous_policy_json FROM access_renewal_predecessors WHERE lease_id=$lease", 1, ("$lease", Id(validated.LeaseId))).SingleOrDefault();
            AgentV3AccessPolicy? previous = null;
            if (renewal is not null)
            {
                previous = AgentV3Wire.DeserializeBounded<AgentV3AccessPolicy>(Encoding.UTF8.GetBytes(renewal[1]), 8192);
                if (renewal[0] != policy.PolicyDigest || row[5] == "active" || !AccessLeaseRenewalTransition.IsRenewal(previous, policy))
                    throw new InvalidDataException("Renewal predecessor journal binding mismatch.");
            }
            return new AccessLocalLease(policy, row[5], previous);
        }).ToArray();
    }
    /// <summary>
    /// The checkpoint must equal the durable cursor exactly. The anchor is write-once: binding the
    /// same hash again is a no-op, and a different hash throws.
    /// </summary>
    public void BindCollectorCheckpoint(CollectorCheckpoint checkpoint)
    {
        ValidateCheckpoint(checkpoint);
        lock (gate) Atomic(() =>
        {
            var cursor = db.Query("SELECT generation,record_id FROM cursors WHERE source=$s", 1, ("$s", Source)).Single();
            if (cursor[0] != Id(checkpoint.Generation) || Number(cursor[1]) != checkpoint.RecordId)
                throw new InvalidOperationException("Collector bootstrap must match durable cursor.");
            var existing = db.Scalar("SELECT anchor_sha256 FROM collector_anchors WHERE source=$s", ("$s", Source));
            if (existing is not null && existing != checkpoint.AnchorSha256)
                throw new InvalidOperationException("Collector anchor cannot be rebound.");
            if (existing is null)
                db.Execute("INSERT INTO collector_anchors VALUES($s,$h)", ("$s", Source), ("$h", checkpoint.AnchorSha256));
            return 0;
        });
    }
    /// <summary>
    /// Returns null when no anchor is bound, because the inner join yields no row.
    /// </summary>
    public CollectorCheckpoint? GetCollectorCheckpoint()
    {
        lock (gate)
        {
            var row = db.Query("SELECT c.generation,c.record_id,a.anchor_sha256 FROM cursors c JOIN collector_anchors a ON a.source=c.source WHERE c.source=$s", 1, ("$s", Source)).SingleOrDefault();
            return row is null ? null : new CollectorCheckpoint(Guid.Parse(row[0]), Number(row[1]), row[2]);
        }
    }
    /// <summary>
    /// A batch flagged with a source gap throws before anything is written, so the cursor stays
    /// where it was. Otherwise the collector's before and after checkpoints become the cursor range
    /// and proofs.
    /// </summary>
    public IngestResult IngestCollected(Guid transactionId, ServerScope scope, CollectedBatch batch, DateTimeOffset now, bool clockTrusted)
    {
        if (batch.SourceGap) throw new InvalidOperationException("Source gap requires explicit reconciliation; cursor preserved.");
        return Ingest(new(transactionId, scope, batch.Before.Generation, batch.Before.RecordId, batch.After.RecordId,
            batch.Events, now, clockTrusted, false, false, batch.Before, batch.After));
    }

    /// <summary>
    /// Record id 0 requires an empty anchor string. Any positive record id requires exactly 64
    /// lowercase hex characters. For example, (generation, 0, "") is valid, while (generation, 5,
    /// "") is not.
    /// </summary>
    static void ValidateCheckpoint(CollectorCheckpoint checkpoint)
    {
        if (checkpoint.Generation == Guid.Empty || checkpoint.RecordId < 0 || checkpoint.AnchorSha256 is null ||
            (checkpoint.RecordId == 0 ? checkpoint.AnchorSha256 != "" :
                checkpoint.AnchorSha256.Length != 64 || checkpoint.AnchorSha256.Any(static c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))))
            throw new ArgumentException("Invalid canonical collector checkpoint.");
    }
    /// <summary>
    /// Ingest runs as one transaction. It replays a repeated transaction id, checks capacity and
    /// the cursor, verifies collector proofs, and deduplicates each event. Events become monitoring
    /// entries or RDP failure attempts, and reaching the threshold queues a ban plan. The cursor
    /// and anchor then advance and the result goes to the ledger. Any exception rolls back every
    /// event in the batch.
    /// </summary>
    public IngestResult Ingest(IngestBatch request)
    {
        if (request.Scope != binding.Scope) throw new UnauthorizedAccessException("Wrong server scope.");
        // At most 64 events. NextCursor may equal ExpectedCursor, which gives an empty advance.
        if (request.TransactionId == Guid.Empty || request.LogGeneration == Guid.Empty || request.Events.Length > 64 || request.ExpectedCursor < 0 || request.NextCursor < request.ExpectedCursor) throw new ArgumentException("Invalid batch bounds.");
        // The SHA-256 of the serialized request is the replay key. The same transaction id with
        // any other content throws in Replay.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request); if (bytes.Length > 65536) throw new ArgumentException("Batch byte budget exceeded.");
        var hash = Hash(bytes);
        lock (gate) return Atomic(() =>
        {
            // Replay runs before the budget check, so retrying an already committed batch succeeds
            // even while the capacity gate is closed.
            var previous = Replay<IngestResult>(request.TransactionId, "ingest", hash); if (previous is not null) return previous;
            CheckBudget();
            var cursor = db.Query("SELECT generation,record_id FROM cursors WHERE source=$s", 1, ("$s", Source)).Single();
            // Optimistic check: the batch must start exactly at the durable cursor in the same log
            // generation. Anything else needs reconciliation, not a partial apply.
            if (cursor[0] != Id(request.LogGeneration) || Number(cursor[1]) != request.ExpectedCursor) throw new InvalidOperationException("Source cursor/generation conflict; reconciliation required.");
            var anchor = db.Scalar("SELECT anchor_sha256 FROM collector_anchors WHERE source=$s", ("$s", Source));
            // Once an anchor is bound, every batch must carry both proofs, and proofs are refused
            // while no anchor exists.
            if (request.Before is not null || request.After is not null || anchor is not null)
            {
                if (request.Before is null || request.After is null || anchor is null) throw new InvalidOperationException("Bound collector requires both checkpoint proofs.");
                ValidateCheckpoint(request.Before);
                ValidateCheckpoint(request.After);
                // Both checkpoints must stay in this generation and match the cursor range, and
                // Before must carry the stored anchor. An empty advance must repeat the same
                // checkpoint.
                if (request.SourceGap || request.Before.Generation != request.LogGeneration || request.After.Generation != request.LogGeneration ||
                    request.Before.RecordId != request.ExpectedCursor || request.After.RecordId != request.NextCursor ||
                    request.Before.AnchorSha256 != anchor || (request.ExpectedCursor == request.NextCursor && request.Before != request.After))
                    throw new InvalidOperationException("Collector checkpoint conflict.");
                var lastEvent = request.Events.LastOrDefault();
                // If the batch ends with the record at NextCursor, that event's XML hash must be
                // the After anchor. A batch whose last event is earlier leaves this unchecked.
                if (lastEvent is not null && lastEvent.RecordId == request.NextCursor && lastEvent.XmlSha256 != request.After.AnchorSha256) throw new InvalidDataException("Last event does not match collector anchor.");
            }
            var endpoint = db.Query("SELECT id,verified,mapping_version,address,port FROM endpoints", 1).Single();
            var endpointId = Guid.Parse(endpoint[0]); var policy = db.Query("SELECT version,allowlist_json FROM policy WHERE singleton=1", 1).Single();
            var allowlist = JsonSerializer.Deserialize<string[]>(policy[1])!;
            // pendingMonitoring starts from the stored backlog and is passed by ref, so events
            // queued earlier in this batch count toward the 20,000 ceiling.
            var accepted = 0; var attempts = 0; var pendingMonitoring = Number(db.Scalar("SELECT count(*) FROM monitoring_outbox WHERE acknowledged_utc IS NULL")!); var queued = new List<Guid>(); var last = request.ExpectedCursor;
            foreach (var item in request.Events)
            {
                // Record ids must lie after ExpectedCursor, be no later than NextCursor and never
                // decrease, so repeats are possible and dedup handles them. Uri.IsHexDigit accepts
                // either letter case.
                if (item.RecordId <= request.ExpectedCursor || item.RecordId > request.NextCursor || item.RecordId < last || item.XmlSha256.Length != 64 || !item.XmlSha256.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid record identity/order/hash.");
                // Ordering is checked before the collection-floor skip, so even skipped records
                // must be in order, and the cursor still advances past them.
                last = item.RecordId;
                // Records older than the configured collection floor are skipped.
                if (collectionNotBeforeUtc is { } floor && item.SourceUtc < floor) continue;
                var eventKey = $"{item.Provider}/{item.Channel}/{request.LogGeneration:D}/{item.RecordId}";
                var existing = db.Scalar("SELECT xml_sha256 FROM dedup WHERE event_key=$key", ("$key", eventKey));
                // A repeat with the same hash is skipped without counting. The same key with a
                // different hash aborts the whole batch.
                if (existing is not null) { if (existing != item.XmlSha256) throw new InvalidDataException("Event identity hash conflict."); continue; }
                db.Execute("INSERT INTO dedup VALUES($key,$s,$g,$r,$h,$now)", ("$key", eventKey), ("$s", Source), ("$g", Id(request.LogGeneration)), ("$r", item.RecordId), ("$h", item.XmlSha256), ("$now", Millis(request.NowUtc)));
                accepted++;
                // Event ids other than 4625 never become attempts. Only Security-channel events
                // from that provider with logon type 10 and one of the four listed ids become
                // monitoring events.
                if (item.EventId != 4625)
                {
                    if (item.LogonType == 10 && item.Provider == "Microsoft-Windows-Security-Auditing" &&
                        item.Channel == "Security" &&
                        item.EventId switch
                        {
                            4624 => "auth_success",
                            4778 => "session_reconnect",
                            4779 => "session_disconnect",
                            4634 => "session_logoff",
                            _ => null
                        } is { } publicEventType)
                    {
                        QueueAuthEvent(eventKey, publicEventType, item, request.NowUtc, ref pendingMonitoring);
                    }
                    continue;
                }
                // Each 4625 is queued as auth_failure before address parsing. A source address
                // IpPolicy cannot parse is still reported with a null IP but does not count toward
                // a ban.
                QueueAuthEvent(eventKey, "auth_failure", item, request.NowUtc, ref pendingMonitoring);
                string sourceIp; try { sourceIp = IpPolicy.Parse(item.SourceIp).ToString(); } catch (FormatException) { continue; }
                // A counter reset row supplies the generation and cutoff. Without one, attempts
                // use generation 1 and no cutoff.
                var reset = db.Query("SELECT generation,cutoff_utc FROM counter_resets WHERE endpoint_id=$e AND ip=$ip", 1, ("$e", Id(endpointId)), ("$ip", sourceIp)).SingleOrDefault();
                var generation = reset is null ? 1 : Number(reset[0]);
                var resetAt = reset is null ? DateTimeOffset.MinValue : DateTimeOffset.FromUnixTimeMilliseconds(Number(reset[1]));
                // The endpoint id is passed only when the endpoint is verified, and Guid.Empty
                // otherwise, together with the stored allowlist, address and port.
                var admission = RdpAdmission.Evaluate(item, new(binding.Scope, binding.Computer, request.LogGeneration, true, false, request.HistoricalImport, request.ClockTrusted, request.SourceGap, false, endpoint[1] == "1" ? endpointId : Guid.Empty, true, request.NowUtc, resetAt, allowlist, endpoint[3], checked((int)Number(endpoint[4]))));
                // Not a counted failure, or an NLA flow record already claimed by another event,
                // means no attempt row. One flow therefore counts once.
                if (admission.Failure is null || item.NlaFlow is not null && db.Scalar("SELECT event_key FROM nla_flow_claims WHERE generation=$g AND flow_record_id=$r", ("$g", Id(request.LogGeneration)), ("$r", item.NlaFlow.RecordId)) is not null) continue;
                db.Execute("INSERT INTO attempts VALUES($key,$e,$ip,$g,$time,$parser,$classifier)", ("$key", eventKey), ("$e", Id(endpointId)), ("$ip", sourceIp), ("$g", generation), ("$time", Millis(item.SourceUtc)), ("$parser", admission.Failure.ParserVersion), ("$classifier", admission.Failure.ClassifierVersion));
                if (item.NlaFlow is not null)
                    db.Execute("INSERT INTO nla_flow_claims VALUES($g,$r,$key)", ("$g", Id(request.LogGeneration)), ("$r", item.NlaFlow.RecordId), ("$key", eventKey));
                attempts++;
                AfterAttemptPersistedForTest?.Invoke();
                // Counts this address's attempts in the current generation within (now − 10 min,
                // now]. The sixth such failure in ten minutes reaches the threshold.
                var count = Number(db.Scalar("SELECT count(*) FROM attempts WHERE endpoint_id=$e AND ip=$ip AND counter_generation=$g AND source_utc>$start AND source_utc<=$now", ("$e", Id(endpointId)), ("$ip", sourceIp), ("$g", generation), ("$start", Millis(request.NowUtc.AddMinutes(-10))), ("$now", Millis(request.NowUtc))));
                // A ban is queued only at 6 or more counted attempts, when no non-removed ban
                // exists for this endpoint and address, and when the policy version is at least 1.
                if (count >= 6 && db.Scalar("SELECT id FROM bans WHERE endpoint_id=$e AND ip=$ip AND status<>'removed'", ("$e", Id(endpointId)), ("$ip", sourceIp)) is null && Number(policy[0]) >= 1)
                {
                    // At 2000 non-removed bans the whole batch throws and rolls back, so the
                    // cursor does not move past events that could not be acted on.
                    if (Number(db.Scalar("SELECT count(*) FROM bans WHERE status<>'removed'")!) >= 2000) throw new IOException("Firewall plan capacity reached; ingestion requires recovery.");
                    // A new ban expires 72 hours after the batch's NowUtc and records the attempt
                    // count that triggered it.
                    queued.Add(QueueRdpBlock(endpointId, endpoint[3], Number(endpoint[4]), sourceIp, generation, Number(policy[0]), Number(endpoint[2]), count, request.NowUtc, request.NowUtc.AddHours(72)));
                }
            }
            // The cursor moves to NextCursor even when every event was skipped or deduplicated.
            db.Execute("UPDATE cursors SET record_id=$record WHERE source=$s", ("$record", request.NextCursor), ("$s", Source));
            if (request.After is not null)
            {
                db.Execute("UPDATE collector_anchors SET anchor_sha256=$h WHERE source=$s", ("$h", request.After.AnchorSha256), ("$s", Source));
                AfterCollectorCheckpointPersistedForTest?.Invoke();
            }
            // The result is stored in the ledger under the request hash, so a retry returns these
            // exact counts and ban ids.
            var result = new IngestResult(request.NextCursor, accepted, attempts, queued.ToArray()); SaveLedger(request.TransactionId, "ingest", hash, result, request.NowUtc); return result;
        });
    }
    public BanState? GetBan(Guid id)
    {
        lock (gate) { var row = db.Query("SELECT id,endpoint_id,ip,status,created_utc,expires_utc FROM bans WHERE id=$id", 1, ("$id", Id(id))).SingleOrDefault(); return row is null ? null : new(Guid.Parse(row[0]), Guid.Parse(row[1]), row[2], row[3], DateTimeOffset.FromUnixTimeMilliseconds(Number(row[4])), DateTimeOffset.FromUnixTimeMilliseconds(Number(row[5]))); }
    }
    /// <summary>
    /// For "active", this returns only bans whose expiry has passed, earliest expiry first, which
    /// are the bans due for removal. Other statuses return oldest created first.
    /// </summary>
    public Guid[] GetBansByStatus(string status, DateTimeOffset now, int limit = 16)
    {
        if (status is not ("pending_apply" or "dispatch_fenced" or "active" or "pending_remove") || limit is < 1 or > 100) throw new ArgumentException("Invalid ban query.");
        lock (gate) return (status == "active" ? db.Query("SELECT id FROM bans WHERE status=$status AND expires_utc<=$now ORDER BY expires_utc,id LIMIT $limit", limit, ("$status", status), ("$now", Millis(now)), ("$limit", limit)) : db.Query("SELECT id FROM bans WHERE status=$status ORDER BY created_utc,id LIMIT $limit", limit, ("$status", status), ("$limit", limit))).Select(row => Guid.Parse(row[0])).ToArray();
    }
    /// <summary>
    /// Every ban has exactly two rules, TCP (6) and UDP (17), ordered by protocol. Each rebuilt
    /// lease is validated, and its computed rule name must equal the stored rule id.
    /// </summary>
    public FirewallLease[] GetFirewallLeases(Guid banId)
    {
        lock (gate)
        {
            var rows = db.Query("SELECT b.endpoint_id,b.counter_generation,b.policy_version,b.mapping_version,b.created_utc,b.expires_utc,f.rule_id,f.protocol,f.local_address,f.local_port,f.remote_ip FROM bans b JOIN firewall_objects f ON f.ban_id=b.id WHERE b.id=$id ORDER BY f.protocol", 2, ("$id", Id(banId)));
            if (rows.Count != 2) throw new InvalidDataException("Incomplete firewall plan.");
            return rows.Select(row => { var lease = new FirewallLease(binding.Scope, binding.InstallationId, banId, Guid.Parse(row[0]), Number(row[1]), Number(row[2]), Number(row[3]), (int)Number(row[7]), row[8], (int)Number(row[9]), row[10], DateTimeOffset.FromUnixTimeMilliseconds(Number(row[4])), DateTimeOffset.FromUnixTimeMilliseconds(Number(row[5]))); lease.Validate(); if (row[6] != lease.RuleName) throw new InvalidDataException("Firewall plan identity mismatch."); return lease; }).ToArray();
        }
    }
    /// <summary>
    /// Moves a fenced ban to "active" only while it is unexpired, resolves its intent and emits
    /// local_rule_verified. The request hash includes now, so a retry with a different time under
    /// the same transaction id conflicts.
    /// </summary>
    public StateTransition RecordLocalApplied(Guid transactionId, Guid banId, string[] verifiedRuleIds, DateTimeOffset now)
    {
        ValidateReceipt(transactionId, banId, verifiedRuleIds); var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new { banId, verifiedRuleIds, now }));
        lock (gate) return Atomic(() =>
        {
            var previous = Replay<StateTransition>(transactionId, "local_applied", hash); if (previous is not null) return previous;
            db.Execute("UPDATE bans SET status='active' WHERE id=$id AND status='dispatch_fenced' AND expires_utc>$now", ("$id", Id(banId)), ("$now", Millis(now)));
            if (db.Changes != 1) throw new InvalidOperationException("Stale/cancelled/expired apply receipt rejected.");
            db.Execute("UPDATE effect_intents SET status='resolved' WHERE id=$id AND status='dispatch_fenced'", ("$id", Id(banId)));
            if (db.Changes != 1) throw new InvalidDataException("Effect receipt state conflict.");
            AddOutbox(banId, "local_rule_verified", now);
            var result = new StateTransition(banId, "active"); SaveLedger(transactionId, "local_applied", hash, result, now); return result;
        });
    }
    /// <summary>
    /// Removal completes only from "pending_remove", and only when the effect intent is "prepared"
    /// or "resolved". An intent in "dispatch_fenced" or "unknown_outcome" must be reconciled first.
    /// </summary>
    public StateTransition RecordAbsent(Guid transactionId, Guid banId, string[] absentRuleIds, DateTimeOffset now)
    {
        ValidateReceipt(transactionId, banId, absentRuleIds); var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new { banId, absentRuleIds, now }));
        lock (gate) return Atomic(() =>
        {
            var previous = Replay<StateTransition>(transactionId, "local_absent", hash); if (previous is not null) return previous;
            var intent = db.Scalar("SELECT status FROM effect_intents WHERE id=$id", ("$id", Id(banId)));
            if (intent is not ("prepared" or "resolved")) throw new InvalidOperationException("Unknown dispatch must be reconciled before declaring removal complete.");
            db.Execute("UPDATE bans SET status='removed',removed_utc=$now WHERE id=$id AND status='pending_remove'", ("$now", Millis(now)), ("$id", Id(banId)));
            if (db.Changes != 1) throw new InvalidOperationException("Removal not requested or stale receipt.");
            db.Execute("UPDATE effect_intents SET status='resolved' WHERE id=$id", ("$id", Id(banId)));
            AddOutbox(banId, "rules_absent_verified", now);
            var result = new StateTransition(banId, "removed"); SaveLedger(transactionId, "local_absent", hash, result, now); return result;
        });
    }
    /// <summary>
    /// Exactly two distinct rule ids that equal, as a set, the rule names of the ban's stored plan.
    /// GetFirewallLeases takes gate itself, which is why this runs before the caller's lock.
    /// </summary>
    void ValidateReceipt(Guid transactionId, Guid banId, string[] ruleIds)
    {
        if (transactionId == Guid.Empty || ruleIds.Length != 2 || ruleIds.Distinct(StringComparer.Ordinal).Count() != 2 || !GetFirewallLeases(banId).Select(plan => plan.RuleName).Order(StringComparer.Ordinal).SequenceEqual(ruleIds.Order(StringComparer.Ordinal), StringComparer.Ordinal)) throw new InvalidDataException("Receipt does not match exact two-rule plan.");
    }
    /// <summary>
    /// Grants dispatch of a pending ban exactly once. A fresh fence returns true, while a replay of
    /// the same transaction returns the recorded outcome with false, so a caller can tell whether
    /// it owns the dispatch.
    /// </summary>
    public FenceGrant FenceBan(Guid transactionId, Guid banId, DateTimeOffset now)
    {
        if (transactionId == Guid.Empty) throw new ArgumentException("Transaction identity required.");
        var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new { banId, now }));
        lock (gate) return Atomic(() =>
        {
            var outcome = Replay<StateTransition>(transactionId, "fence_ban", hash); if (outcome is not null) return new FenceGrant(outcome, false);
            CheckBudget();
            var ban = db.Query("SELECT b.status,b.expires_utc,b.ip,b.policy_version,b.mapping_version,e.mapping_version,e.verified FROM bans b JOIN endpoints e ON e.id=b.endpoint_id WHERE b.id=$id", 1, ("$id", Id(banId))).SingleOrDefault() ?? throw new KeyNotFoundException("Ban not found.");
            var policy = db.Query("SELECT version,allowlist_json FROM policy WHERE singleton=1", 1).Single();
            // The ban must be pending_apply and unexpired. Its policy version must be current and
            // its mapping version must equal the endpoint's. The endpoint must be verified, and
            // the address must not be allowlisted now.
            if (ban[0] != "pending_apply" || Number(ban[1]) <= Millis(now) || ban[3] != policy[0] || ban[4] != ban[5] || ban[6] != "1" || IpPolicy.IsAllowed(IpPolicy.Parse(ban[2]), JsonSerializer.Deserialize<string[]>(policy[1])!)) throw new InvalidOperationException("Ban no longer dispatchable.");
            db.Execute("UPDATE bans SET status='dispatch_fenced' WHERE id=$id", ("$id", Id(banId)));
            db.Execute("UPDATE effect_intents SET status='dispatch_fenced',fenced_utc=$now WHERE id=$id AND status='prepared'", ("$now", Millis(now)), ("$id", Id(banId)));
            if (db.Changes != 1) throw new InvalidDataException("Intent state mismatch.");
            var result = new StateTransition(banId, "dispatch_fenced"); SaveLedger(transactionId, "fence_ban", hash, result, now); return new FenceGrant(result, true);
        });
    }
    /// <summary>
    /// Examines up to 100 fenced intents. A callback that reports a durable dispatch leaves an
    /// intent untouched. Any other intent, with or without a callback, becomes unknown_outcome with
    /// an effect_unknown outbox entry. Returns how many changed.
    /// </summary>
    public int RecoverInterruptedEffects(DateTimeOffset now, Func<Guid, bool>? hasDurableDispatch = null)
    {
        lock (gate) return Atomic(() =>
        {
            var rows = db.Query("SELECT id FROM effect_intents WHERE status='dispatch_fenced' LIMIT 100", 100);
            var recovered = 0;
            foreach (var row in rows)
            {
                var banId = Guid.Parse(row[0]);
                if (hasDurableDispatch?.Invoke(banId) == true)
                    continue;
                db.Execute("UPDATE effect_intents SET status='unknown_outcome' WHERE id=$id", ("$id", row[0]));
                db.Execute("UPDATE bans SET status='unknown_outcome' WHERE id=$id AND status='dispatch_fenced'", ("$id", row[0]));
                AddOutbox(banId, "effect_unknown", now);
                recovered++;
            }
            return recovered;
        });
    }
    /// <summary>
    /// A ban already removed or pending removal is left as it is and reported. Otherwise it becomes
    /// pending_remove, the address's counter generation advances and a removal outbox entry is
    /// added.
    /// </summary>
    public StateTransition RequestRemoval(Guid transactionId, Guid banId, DateTimeOffset now)
    {
        if (transactionId == Guid.Empty) throw new ArgumentException("Transaction identity required.");
        var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new { banId, now }));
        lock (gate) return Atomic(() =>
        {
            var previous = Replay<StateTransition>(transactionId, "request_removal", hash); if (previous is not null) return previous;
            var ban = db.Query("SELECT endpoint_id,ip,status FROM bans WHERE id=$id", 1, ("$id", Id(banId))).SingleOrDefault() ?? throw new KeyNotFoundException("Ban not found.");
            if (ban[2] is not ("removed" or "pending_remove"))
            {
                db.Execute("UPDATE bans SET status='pending_remove' WHERE id=$id", ("$id", Id(banId)));
                // The first reset for an address writes generation 2, which is one past the
                // default of 1. Later resets increment it, so attempts recorded before the reset
                // stop counting toward a new ban.
                db.Execute("INSERT INTO counter_resets VALUES($e,$ip,2,$now) ON CONFLICT(endpoint_id,ip) DO UPDATE SET generation=generation+1,cutoff_utc=max(cutoff_utc,excluded.cutoff_utc)", ("$e", ban[0]), ("$ip", ban[1]), ("$now", Millis(now)));
                AddOutbox(banId, "ban_removal_requested", now);
            }
            var result = new StateTransition(banId, ban[2] == "removed" ? "removed" : "pending_remove"); SaveLedger(transactionId, "request_removal", hash, result, now); return result;
        });
    }
    /// <summary>
    /// Returns the last column of each EXPLAIN QUERY PLAN row for the attempt-count lookup. The
    /// bound values only fill the parameters and are never executed as data.
    /// </summary>
    public string[] ExplainAttemptLookup() { lock (gate) return db.Query("EXPLAIN QUERY PLAN SELECT count(*) FROM attempts WHERE endpoint_id=$e AND ip=$ip AND counter_generation=1 AND source_utc>0", 10, ("$e", "example"), ("$ip", "192.0.2.1")).Select(row => row[^1]).ToArray(); }
    /// <summary>
    /// Integrity is reported as "not_checked" because quick_check runs only through CheckIntegrity.
    /// </summary>
    public StoreHealth Health() { lock (gate) return new(Number(db.Scalar("SELECT record_id FROM cursors WHERE source=$s", ("$s", Source))!), Number(db.Scalar("SELECT count(*) FROM attempts")!), Number(db.Scalar("SELECT count(*) FROM bans WHERE status<>'removed'")!), Number(db.Scalar("SELECT (SELECT count(*) FROM critical_outbox WHERE acknowledged_utc IS NULL)+(SELECT count(*) FROM monitoring_outbox WHERE acknowledged_utc IS NULL)+(SELECT count(*) FROM monitoring_overflow)")!), Native, db.Scalar("PRAGMA journal_mode")!, "not_checked"); }
    /// <summary>
    /// Lists unacknowledged critical entries whose target ban exists, oldest first. The final flag
    /// is true when the ban's removal came from a manual unban.
    /// </summary>
    public PendingOutboxItem[] ReadPendingOutbox(int limit = 64)
    {
        if (limit is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(limit));
        lock (gate) return db.Query("SELECT o.id,o.kind,o.target_id,o.created_utc,b.ip,b.expires_utc,b.attempts,m.ban_id FROM critical_outbox o JOIN bans b ON b.id=o.target_id LEFT JOIN manual_unbans m ON m.ban_id=b.id WHERE o.acknowledged_utc IS NULL ORDER BY o.created_utc,o.id LIMIT $limit", limit, ("$limit", limit)).Select(row => new PendingOutboxItem(Guid.Parse(row[0]), row[1], Guid.Parse(row[2]), DateTimeOffset.FromUnixTimeMilliseconds(Number(row[3])), row[4], DateTimeOffset.FromUnixTimeMilliseconds(Number(row[5])), Number(row[6]), row[7] is not null)).ToArray();
    }
    public PendingAgentEvent[] ReadPendingAgentEvents(int limit = 64, DateTimeOffset? utc = null)
    {
        if (limit is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(limit));
        var now = utc ?? DateTimeOffset.UtcNow;
        if (now.Offset != TimeSpan.Zero) throw new ArgumentException("Monitoring read clock must be UTC.", nameof(utc));
        lock (gate) return Atomic(() =>
        {
            // A recorded overflow is promoted once there is room in the outbox.
            PromoteMonitoringOverflow(now);
            // Even this read can write, because overflow promotion runs first in the same
            // transaction. Each payload must parse as a JSON object, and a clone is returned so it
            // outlives the disposed document.
            return db.Query("SELECT id,event_type,occurred_utc,payload_json FROM monitoring_outbox WHERE acknowledged_utc IS NULL ORDER BY created_utc,id LIMIT $limit", limit, ("$limit", limit)).Select(row =>
            {
                using var document = JsonDocument.Parse(row[3]);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Monitoring outbox payload is not an object.");
                return new PendingAgentEvent(Guid.Parse(row[0]), row[1], DateTimeOffset.FromUnixTimeMilliseconds(Number(row[2])), document.RootElement.Clone());
            }).ToArray();
        });
    }
    /// <summary>
    /// The id must exist in exactly one of the two outboxes. coalesce keeps the first
    /// acknowledgement time on a repeat, and the freed capacity may let a recorded overflow be
    /// promoted.
    /// </summary>
    public void AcknowledgeOutbox(Guid id, DateTimeOffset now)
    {
        if (id == Guid.Empty || now.Offset != TimeSpan.Zero) throw new ArgumentException("Invalid outbox acknowledgement.");
        lock (gate) Atomic(() =>
        {
            var text = Id(id);
            var critical = Number(db.Scalar("SELECT count(*) FROM critical_outbox WHERE id=$id", ("$id", text))!);
            var monitoring = Number(db.Scalar("SELECT count(*) FROM monitoring_outbox WHERE id=$id", ("$id", text))!);
            if (critical + monitoring != 1) throw new KeyNotFoundException("Outbox item not found or ambiguous.");
            var table = critical == 1 ? "critical_outbox" : "monitoring_outbox";
            db.Execute($"UPDATE {table} SET acknowledged_utc=coalesce(acknowledged_utc,$now) WHERE id=$id", ("$now", Millis(now)), ("$id", text));
            if (db.Changes != 1) throw new InvalidDataException("Outbox acknowledgement failed.");
            PromoteMonitoringOverflow(now);
            return 0;
        });
    }
    /// <summary>
    /// Creates a ban in pending_apply with a random id, a prepared effect intent and two firewall
    /// rules (TCP 6 and UDP 17). Each rule is named from the installation, ban, counter generation
    /// and protocol, and the ban_proposed outbox entry is added at the end.
    /// </summary>
    Guid QueueRdpBlock(Guid endpoint, string localAddress, long port, string sourceAddress, long generation, long policyVersion, long mappingVersion, long attempts, DateTimeOffset now, DateTimeOffset expiry)
    {
        var banId = Guid.NewGuid();
        // Deterministic rule identity is independent of localized protocol names and user-editable titles.
        db.Execute("INSERT INTO bans VALUES($id,$e,$ip,$g,'pending_apply',$now,$expiry,NULL,$policy,$mapping,$hits)", ("$id", Id(banId)), ("$e", Id(endpoint)), ("$ip", sourceAddress), ("$g", generation), ("$now", Millis(now)), ("$expiry", Millis(expiry)), ("$policy", policyVersion), ("$mapping", mappingVersion), ("$hits", attempts));
        db.Execute("INSERT INTO effect_intents VALUES($id,$resource,'prepared',NULL)", ("$id", Id(banId)), ("$resource", $"rdp/{endpoint:D}/{sourceAddress}"));
        foreach (var protocol in new[] { 6, 17 })
            db.Execute("INSERT INTO firewall_objects VALUES($rule,$ban,$protocol,$address,$port,$ip,$expiry)", ("$rule", $"Lanlato3/{binding.InstallationId:D}/{banId:D}/{generation}/{protocol}"), ("$ban", Id(banId)), ("$protocol", protocol), ("$address", localAddress), ("$port", port), ("$ip", sourceAddress), ("$expiry", Millis(expiry)));
        AddOutbox(banId, "ban_proposed", now); return banId;
    }
    /// <summary>
    /// A policy version may not go backwards. An equal version must carry the same allowlist hash,
    /// and a higher one replaces the policy. Then every non-removed ban whose address is
    /// allowlisted, or matches an explicit removal request, moves to pending_remove. Manual blocks
    /// are queued last, in the same transaction.
    /// </summary>
    public void ApplyPolicy(long version, string[] allowlist, DateTimeOffset now, AgentManualUnban[]? manualUnbans = null, AgentManualBlock[]? manualBlocks = null)
    {
        if (version < 1 || allowlist.Length > 4096 || now.Offset != TimeSpan.Zero) throw new ArgumentException("Policy bounds rejected.");
        IpPolicy.IsAllowed(IPAddress.Parse("192.0.2.1"), allowlist);
        if (manualUnbans is not null && manualUnbans.Length > 64) throw new ArgumentException("Too many removal requests.");
        if (manualBlocks is not null && manualBlocks.Length > 64) throw new ArgumentException("Too many manual block requests.");
        var removals = (manualUnbans ?? []).Select(request =>
        {
            if (request.ExpiresAt.Offset != TimeSpan.Zero) throw new ArgumentException("Removal request expiry must be UTC.");
            return (IpPolicy.Parse(request.SourceIp).ToString(), Millis(request.ExpiresAt));
        }).ToHashSet();
        var json = JsonSerializer.Serialize(allowlist); var hash = Hash(Encoding.UTF8.GetBytes(json));
        lock (gate) Atomic(() =>
        {
            var current = db.Query("SELECT version,sha256 FROM policy WHERE singleton=1", 1).Single(); var currentVersion = Number(current[0]);
            // With stored version 5 and hash H, version 5 with H changes nothing but still
            // re-evaluates bans. Version 5 with another hash and version 4 both throw, while
            // version 6 replaces the stored policy.
            if (version < currentVersion || (version == currentVersion && current[1] != hash)) throw new InvalidOperationException("Policy version/hash conflict.");
            if (version > currentVersion) db.Execute("UPDATE policy SET version=$version,allowlist_json=$allow,sha256=$hash WHERE singleton=1", ("$version", version), ("$allow", json), ("$hash", hash));
            foreach (var ban in db.Query("SELECT id,endpoint_id,ip,status,expires_utc FROM bans WHERE status<>'removed'", 2001))
            {
                var explicitExpiry = Number(ban[4]);
                // An explicit removal matches by normalised address text and exact expiry in
                // milliseconds, and only for a ban that has not yet expired.
                var explicitRequest = explicitExpiry > Millis(now) && removals.Contains((ban[2], explicitExpiry));
                if (!explicitRequest && !IpPolicy.IsAllowed(IpPolicy.Parse(ban[2]), allowlist)) continue;
                // A ban already pending removal is skipped, so a repeated policy does not add
                // duplicate resets or outbox entries.
                if (ban[3] == "pending_remove") continue;
                // Records that this removal was requested manually. ReadPendingOutbox reports this
                // as the manual flag.
                if (explicitRequest) db.Execute("INSERT INTO manual_unbans VALUES($id)", ("$id", ban[0]));
                db.Execute("UPDATE bans SET status='pending_remove' WHERE id=$id", ("$id", ban[0])); db.Execute("INSERT INTO counter_resets VALUES($e,$ip,2,$now) ON CONFLICT(endpoint_id,ip) DO UPDATE SET generation=generation+1,cutoff_utc=max(cutoff_utc,excluded.cutoff_utc)", ("$e", ban[1]), ("$ip", ban[2]), ("$now", Millis(now))); AddOutbox(Guid.Parse(ban[0]), "ban_removal_requested", now);
            }
            // Manual blocks are queued as ordinary two-rule plans in the same transaction.
            if (manualBlocks is not null && manualBlocks.Length > 0)
                ApplyManualBlocks(manualBlocks, allowlist, now, version);
            return 0;
        });
    }
    /// <summary>
    /// No manual blocks are queued while the endpoint is unverified. Each block counts against the
    /// 2000 non-removed ban ceiling and is queued as an ordinary two-rule plan with zero attempts.
    /// </summary>
    void ApplyManualBlocks(AgentManualBlock[] requests, string[] allowlist, DateTimeOffset now, long policyVersion)
    {
        var endpoint = db.Query("SELECT id,verified,mapping_version,address,port FROM endpoints", 1).Single();
        if (endpoint[1] != "1") return;
        var local = IpPolicy.Parse(endpoint[3]); var endpointId = Guid.Parse(endpoint[0]);
        // 2,000 nonremoved plans are the Core ingestion/capacity ceiling; preserve
        // that immutable bound when applying portable local controls too.
        var remaining = 2000L - Number(db.Scalar("SELECT count(*) FROM bans WHERE status<>'removed'")!);
        // Requests are handled in order, and the loop stops once the remaining capacity reaches
        // zero.
        foreach (var request in requests)
        {
            if (remaining <= 0) break;
            var remote = IpPolicy.Parse(request.SourceIp);
            // An expiry without a UTC offset, already past, or more than 72 hours ahead is skipped
            // silently and does not throw.
            if (request.ExpiresAt.Offset != TimeSpan.Zero || request.ExpiresAt <= now || request.ExpiresAt > now.AddHours(72)) continue;
            // The endpoint's own address, other address families, ineligible and allowlisted sources are skipped.
            if (remote.Equals(local) || remote.AddressFamily != local.AddressFamily || !IpPolicy.IsEligibleSource(remote) || IpPolicy.IsAllowed(remote, allowlist)) continue;
            // The lookup below skips an address with a live ban on this endpoint, and also skips a
            // removed manual block (zero attempts) with the same expiry. Resending the same
            // request therefore does not recreate a block that was lifted.
            var sourceIp = remote.ToString();
            if (db.Scalar("SELECT id FROM bans WHERE endpoint_id=$e AND ip=$ip AND (status<>'removed' OR (attempts=0 AND expires_utc=$expiry)) LIMIT 1", ("$e", Id(endpointId)), ("$ip", sourceIp), ("$expiry", Millis(request.ExpiresAt))) is not null) continue;
            // Uses the current counter generation, defaulting to 1, so the new rule name matches
            // the generation that attempts are counted under.
            var generation = Number(db.Scalar("SELECT coalesce((SELECT generation FROM counter_resets WHERE endpoint_id=$e AND ip=$ip),1)", ("$e", Id(endpointId)), ("$ip", sourceIp))!);
            QueueRdpBlock(endpointId, endpoint[3], Number(endpoint[4]), sourceIp, generation, policyVersion, Number(endpoint[2]), 0, now, request.ExpiresAt);
            remaining--;
        }
    }
    /// <summary>
    /// Runs SQLite's quick_check and returns its text, which is "ok" for a clean database.
    /// </summary>
    public string CheckIntegrity() { lock (gate) return db.Scalar("PRAGMA quick_check")!; }
    /// <summary>
    /// Runs up to four passes, each in its own transaction and under a freshly taken lock, so other
    /// callers can interleave. Each pass deletes at most 500 acknowledged monitoring rows older
    /// than an hour, 500 attempts older than twelve minutes (past the ten-minute counting window),
    /// and 500 dedup rows older than an hour that no attempt or monitoring row still references.
    /// </summary>
    public void Maintain(DateTimeOffset? utc = null)
    {
        var now = utc ?? DateTimeOffset.UtcNow;
        for (var pass = 0; pass < 4; pass++)
            lock (gate) Atomic(() =>
        {
            db.Execute("DELETE FROM monitoring_outbox WHERE id IN(SELECT id FROM monitoring_outbox WHERE acknowledged_utc IS NOT NULL AND acknowledged_utc<$cutoff LIMIT 500)", ("$cutoff", Millis(now.AddHours(-1))));
            db.Execute("DELETE FROM attempts WHERE event_key IN(SELECT event_key FROM attempts WHERE source_utc<$cutoff LIMIT 500)", ("$cutoff", Millis(now.AddMinutes(-12))));
            db.Execute("DELETE FROM dedup WHERE event_key IN(SELECT d.event_key FROM dedup d WHERE received_utc<$cutoff AND NOT EXISTS(SELECT 1 FROM attempts a WHERE a.event_key=d.event_key) AND NOT EXISTS(SELECT 1 FROM monitoring_outbox m WHERE m.event_key=d.event_key) LIMIT 500)", ("$cutoff", Millis(now.AddHours(-1))));
            return 0;
        });
    }
    /// <summary>
    /// Applies the same retention deletions to a store file without creating an instance. It takes
    /// no writer lock and does no native check. It requires schema 1006 to 1011 with intact history
    /// and a matching identity, and it turns foreign key enforcement on first.
    /// </summary>
    public static void MaintainExternal(string file, StoreBinding expected, DateTimeOffset? utc = null)
    {
        if (!Path.IsPathFullyQualified(file) || !File.Exists(file) ||
            expected.Scope.OrganizationId == Guid.Empty || expected.Scope.ServerId == Guid.Empty ||
            expected.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(expected.Computer))
            throw new ArgumentException("Existing bound Store database required.");
        using var database = new NativeDatabase(Path.GetFullPath(file), create: false);
        database.Execute("PRAGMA foreign_keys=ON");
        if (database.Scalar("PRAGMA foreign_keys") != "1")
            throw new InvalidDataException("Store maintenance foreign key enforcement unavailable.");
        if (!HasSchemaHistory(database, 1006))
            throw new InvalidDataException("Store maintenance rejected schema identity.");
        var value = database.Query(
            "SELECT organization_id,server_id,installation_id,computer FROM identity WHERE singleton=1", 1).Single();
        if (value[0] != Id(expected.Scope.OrganizationId) || value[1] != Id(expected.Scope.ServerId) ||
            value[2] != Id(expected.InstallationId) || value[3] != expected.Computer)
            throw new UnauthorizedAccessException("Store maintenance binding mismatch.");
        var now = utc ?? DateTimeOffset.UtcNow;
        for (var pass = 0; pass < 4; pass++)
        {
            // IMMEDIATE takes the write lock at BEGIN, so each pass either commits all three
            // deletions or none.
            database.Execute("BEGIN IMMEDIATE");
            try
            {
                database.Execute("DELETE FROM monitoring_outbox WHERE id IN(SELECT id FROM monitoring_outbox WHERE acknowledged_utc IS NOT NULL AND acknowledged_utc<$cutoff LIMIT 500)", ("$cutoff", Millis(now.AddHours(-1))));
                database.Execute("DELETE FROM attempts WHERE event_key IN(SELECT event_key FROM attempts WHERE source_utc<$cutoff LIMIT 500)", ("$cutoff", Millis(now.AddMinutes(-12))));
                database.Execute("DELETE FROM dedup WHERE event_key IN(SELECT d.event_key FROM dedup d WHERE received_utc<$cutoff AND NOT EXISTS(SELECT 1 FROM attempts a WHERE a.event_key=d.event_key) AND NOT EXISTS(SELECT 1 FROM monitoring_outbox m WHERE m.event_key=d.event_key) LIMIT 500)", ("$cutoff", Millis(now.AddHours(-1))));
                database.Execute("COMMIT");
            }
            catch
            {
                // A failing ROLLBACK is ignored, so the original exception is what propagates.
                try { database.Execute("ROLLBACK"); } catch { }
                throw;
            }
        }
    }
    /// <summary>
    /// Every mutation goes through here. BEGIN IMMEDIATE reserves the write lock up front, and any
    /// exception rolls back. It must not be nested, because SQLite rejects BEGIN inside an open
    /// transaction.
    /// </summary>
    T Atomic<T>(Func<T> operation)
    {
        db.Execute("BEGIN IMMEDIATE");
        try { var result = operation(); db.Execute("COMMIT"); return result; }
        catch { db.Execute("ROLLBACK"); throw; }
    }
    /// <summary>
    /// Looks up a transaction id in the ledger. An unknown id returns null. A known id must carry
    /// the same operation and request hash, or it throws, and then returns the stored result
    /// deserialized.
    /// </summary>
    T? Replay<T>(Guid id, string operation, string hash) where T : class
    {
        var row = db.Query("SELECT operation,request_sha256,result_json FROM transaction_ledger WHERE id=$id", 1, ("$id", Id(id))).SingleOrDefault();
        if (row is null) return null; if (row[0] != operation || row[1] != hash) throw new InvalidOperationException("Transaction ID/hash conflict.");
        return JsonSerializer.Deserialize<T>(row[2]);
    }
    /// <summary>
    /// Stores the result in the same transaction as the state change, so a replay returns exactly
    /// what the original call committed.
    /// </summary>
    void SaveLedger<T>(Guid id, string operation, string hash, T result, DateTimeOffset now) => db.Execute("INSERT INTO transaction_ledger VALUES($id,$op,$hash,$result,$now)", ("$id", Id(id)), ("$op", operation), ("$hash", hash), ("$result", JsonSerializer.Serialize(result)), ("$now", Millis(now)));
    /// <summary>
    /// Each outbox entry gets a new random id, with the affected ban as target and no
    /// acknowledgement yet.
    /// </summary>
    void AddOutbox(Guid id, string kind, DateTimeOffset now) => db.Execute("INSERT INTO critical_outbox VALUES($id,$kind,$target,$now,NULL)", ("$id", Id(Guid.NewGuid())), ("$kind", kind), ("$target", Id(id)), ("$now", Millis(now)));

    /// <summary>
    /// Queues one monitoring event inside the caller's transaction. Events timestamped more than 90
    /// days before or 5 minutes after receipt, and events arriving at the backlog ceiling, are only
    /// counted as drops. The counter shared with the caller is incremented only when a row is
    /// actually written.
    /// </summary>
    void QueueAuthEvent(string eventKey, string eventType, AuditFailure source, DateTimeOffset receivedUtc, ref long pendingMonitoring)
    {
        // Observations older than 90 days or more than 5 minutes ahead are only counted as drops.
        if (source.SourceUtc < receivedUtc.AddDays(-90) || source.SourceUtc > receivedUtc.AddMinutes(5))
        {
            // Out-of-window timestamps are aggregated under reason "timestamp" instead of being
            // stored.
            RecordMonitoringDrop(source.SourceUtc, receivedUtc, "timestamp");
            return;
        }
        if (pendingMonitoring >= MaximumPendingMonitoringEvents) { RecordMonitoringDrop(source.SourceUtc, receivedUtc, "capacity"); return; }
        // An unparsable source address is sent as null.
        string? sourceIp;
        // An address IpPolicy cannot parse is sent as null instead of aborting the batch.
        try { sourceIp = IpPolicy.Parse(source.SourceIp).ToString(); }
        catch (FormatException) { sourceIp = null; }
        // For auth_failure, status and substatus are 8-digit lowercase hex, so 255 becomes
        // "0x000000ff". Other event types carry the session name as status and a null substatus.
        var payload = JsonSerializer.Serialize(new { source_ip = sourceIp, username = source.Username, windows_event_id = source.EventId, logon_type = source.LogonType,
            status = eventType == "auth_failure" ? $"0x{source.Status:x8}" : source.SessionName,
            substatus = eventType == "auth_failure" ? $"0x{source.SubStatus:x8}" : null,
            session_logon_id = source.SessionLogonId,
            record_id = source.RecordId });
        // A payload over 8 KiB throws, rolling back the whole ingest batch instead of truncating
        // the event.
        if (Encoding.UTF8.GetByteCount(payload) > 8192)
            throw new InvalidDataException("Monitoring event payload exceeds its durable bound.");
        db.Execute("INSERT INTO monitoring_outbox VALUES($id,$key,$type,$occurred,$payload,$created,NULL)",
            ("$id", Id(Guid.NewGuid())), ("$key", eventKey), ("$type", eventType), ("$occurred", Millis(source.SourceUtc)), ("$payload", payload), ("$created", Millis(receivedUtc)));
        pendingMonitoring++;
    }
    /// <summary>
    /// Keeps one aggregate row. The first times are kept, the last times and the count are updated,
    /// and the reason becomes "mixed" once two different reasons have occurred.
    /// </summary>
    void RecordMonitoringDrop(DateTimeOffset sourceUtc, DateTimeOffset recordedUtc, string reason)
    {
        db.Execute("INSERT INTO monitoring_overflow VALUES(1,1,$source,$source,$recorded,$recorded,$reason) ON CONFLICT(singleton) DO UPDATE SET dropped_count=dropped_count+1,last_source_utc=$source,last_recorded_utc=$recorded,reason=CASE WHEN reason=$reason THEN reason ELSE 'mixed' END",
            ("$source", Millis(sourceUtc)), ("$recorded", Millis(recordedUtc)), ("$reason", reason));
    }
    // Replace the overflow aggregate with exactly one sealed gap event only once
    // the bounded volatile backlog has durably acknowledged capacity.
    void PromoteMonitoringOverflow(DateTimeOffset now)
    {
        // Promotion waits until the unacknowledged backlog is below the 20,000 ceiling.
        if (Number(db.Scalar("SELECT count(*) FROM monitoring_outbox WHERE acknowledged_utc IS NULL")!) >= MaximumPendingMonitoringEvents) return;
        var row = db.Query("SELECT dropped_count,first_source_utc,last_source_utc,first_recorded_utc,last_recorded_utc,reason FROM monitoring_overflow WHERE singleton=1", 1).SingleOrDefault();
        if (row is null) return;
        var payload = JsonSerializer.Serialize(new { reason = "monitoring_outbox_" + row[5], dropped_count = Number(row[0]),
            first_source_at = DateTimeOffset.FromUnixTimeMilliseconds(Number(row[1])),
            last_source_at = DateTimeOffset.FromUnixTimeMilliseconds(Number(row[2])),
            first_recorded_at = DateTimeOffset.FromUnixTimeMilliseconds(Number(row[3])),
            last_recorded_at = DateTimeOffset.FromUnixTimeMilliseconds(Number(row[4])) });
        // The gap event has no event key, which leaves dedup retention unaffected. It replaces the
        // aggregate row in the same transaction, so a drop is reported once.
        db.Execute("INSERT INTO monitoring_outbox VALUES($id,NULL,'collector_gap',$occurred,$payload,$created,NULL)",
            ("$id", Id(Guid.NewGuid())), ("$occurred", Millis(now)), ("$payload", payload), ("$created", Millis(now)));
        db.Execute("DELETE FROM monitoring_overflow WHERE singleton=1");
    }
    /// <summary>
    /// Closes new writes when the WAL reaches 32 MiB, when database, WAL and shared-memory files
    /// together reach 112 MiB, or when the volume has less than 256 MiB free.
    /// </summary>
    void CheckBudget()
    {
        static long Size(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;
        var wal = Size(path + "-wal");
        if (wal >= 32L * 1024 * 1024 || Size(path) + wal + Size(path + "-shm") >= 112L * 1024 * 1024 || new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace < 256L * 1024 * 1024) throw new IOException("Store capacity safety gate: new ingest paused.");
    }
    /// <summary>
    /// Number parses invariant-culture integers. Id formats GUIDs in "D" form. Millis gives Unix
    /// milliseconds. Hash yields uppercase hex, unlike HashFile's lowercase.
    /// </summary>
    static long Number(string value) => long.Parse(value, CultureInfo.InvariantCulture); static string Id(Guid value) => value.ToString("D"); static long Millis(DateTimeOffset value) => value.ToUnixTimeMilliseconds(); static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// An error code has 1 to 64 characters, each an ASCII letter, a digit, '_', '-', '.' or ':'.
    /// </summary>
    static bool ValidAccessErrorCode(string? value) => value is not null && value.Length is >= 1 and <= 64 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-' or '.' or ':');
    /// <summary>
    /// Takes gate so an operation already running finishes before the connection closes. The lock
    /// file is released only after the connection.
    /// </summary>
    public void Dispose() { lock (gate) { db.Dispose(); writerLock.Dispose(); } }
}
