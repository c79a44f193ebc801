/*
 * Tests StateStore.ArchiveGapRecoveryEvidence on a temporary root that holds a three-byte database
 * and a checkpoint containing "{}". Plan builds a recovery plan whose hashes are taken from those
 * files, unless a test passes another database hash. Inspection builds the Store's view with a
 * chosen pending count. One test crashes the archive at a named step and then retries it. The
 * other test shows that each refusal leaves the evidence root empty.
 */
using System.Security.Cryptography;
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;

namespace Lanlato.Tests.Store;

/// <summary>
/// The evidence step of gap recovery: the stopped Store's database and the collector checkpoint
/// are copied under EvidenceRoot/{recovery id} with a receipt, pinned by the authorized hashes.
/// </summary>
public sealed class GapEvidenceArchiveTests : IDisposable
{
    /// <summary>
    /// A fixed clock value keeps the receipts reproducible between the two archive calls.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The plan and the inspection share this checkpoint, so they agree on the previous position.
    /// </summary>
    private static readonly CollectorCheckpoint Previous = new(Guid.NewGuid(), 42, new string('a', 64));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("lanlato-gap-").FullName;
    private string Database => Path.Combine(root, "state.db");
    private string Checkpoint => Path.Combine(root, "collector-checkpoint.json");
    private string Evidence => Path.Combine(root, "evidence");

    public GapEvidenceArchiveTests()
    {
        File.WriteAllBytes(Database, [1, 2, 3]);
        File.WriteAllText(Checkpoint, "{}");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, the form in which the plan carries its pinned
    /// hashes.
    /// </summary>
    private static string HashOf(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    /// <summary>
    /// A null databaseHash means the real hash of the file, so only an explicit value creates a
    /// mismatch.
    /// </summary>
    private CollectorGapRecoveryPlan Plan(string? databaseHash = null) => new(Guid.NewGuid(), Previous, new(Guid.NewGuid(), 0, ""), Guid.NewGuid(),
        new string('b', 64), databaseHash ?? HashOf(Database), HashOf(Checkpoint));

    /// <summary>
    /// pending is the fourth positional value; any value other than zero stands for Store output
    /// that has not been delivered yet.
    /// </summary>
    private static StoreGapRecoveryInspection Inspection(long pending = 0) =>
        new(Previous, 0, 0, pending, 0, "ok", new(Guid.NewGuid(), "192.0.2.10", 3389, 1, true), [], 1);

    [Fact]
    public void AnInterruptedArchiveLeavesNothingAndTheRetryPublishesOnce()
    {
        var plan = Plan();
        // The callback receives each step name; throwing at receipt_durable makes the archive fail
        // late, and the next assertion expects nothing left under the evidence root.
        Assert.Throws<IOException>(() => StateStore.ArchiveGapRecoveryEvidence(plan, Inspection(), root, Database, Checkpoint, Evidence, Now,
            step => { if (step == "receipt_durable") throw new IOException("crash"); }));
        Assert.Empty(Directory.GetFileSystemEntries(Evidence));

        // The retry uses the same plan, so it targets the same recovery id directory.
        var receipt = StateStore.ArchiveGapRecoveryEvidence(plan, Inspection(), root, Database, Checkpoint, Evidence, Now);
        // The recovery id in "D" format (hyphenated, without braces) names the directory.
        var directory = Path.Combine(Evidence, plan.RecoveryId.ToString("D"));
        Assert.Equal(directory, receipt.EvidenceDirectory);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(directory, "state.db")));
        // A published directory is never rewritten: a later call only validates and returns it.
        File.WriteAllBytes(Database, [9]);
        // The database was rewritten and the time moved on by five minutes, yet the receipt is
        // equal, so the published copy and its receipt were kept.
        Assert.Equal(receipt, StateStore.ArchiveGapRecoveryEvidence(plan, Inspection(), root, Database, Checkpoint, Evidence, Now.AddMinutes(5)));
    }

    [Theory]
    [InlineData("pending_output", typeof(InvalidOperationException))]
    [InlineData("database_changed", typeof(InvalidDataException))]
    [InlineData("outside_data_root", typeof(UnauthorizedAccessException))]
    public void ArchiveRefusals(string fault, Type expected)
    {
        // Only this case puts the evidence root under the system temp folder, outside root.
        var evidence = fault == "outside_data_root" ? Path.Combine(Path.GetTempPath(), "lanlato-evidence-" + Guid.NewGuid()) : Evidence;
        // A hash of 'c' characters cannot match the file, so it stands for a database that changed
        // after authorization.
        var error = Record.Exception(() => StateStore.ArchiveGapRecoveryEvidence(Plan(fault == "database_changed" ? new string('c', 64) : null),
            Inspection(fault == "pending_output" ? 1 : 0), root, Database, Checkpoint, evidence, Now));
        Assert.IsType(expected, error);
        // Passes if the evidence root was never created, or exists but is empty.
        Assert.False(Directory.Exists(evidence) && Directory.EnumerateFileSystemEntries(evidence).Any());
    }
}
