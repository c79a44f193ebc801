/*
 * Checks the Store schema without StateStore.Create, by replaying the embedded schema scripts into
 * a temporary SQLite file. Migrate applies scripts 1000 through a given version, records each
 * script in schema_migrations, and then writes the identity row for Binding. The first test builds
 * the final schema and asks SQLite to prepare every SQL literal found in the Store assembly. The
 * others run StateStore.MaintainExternal against rows whose ages and links are known, and against
 * a history that is too short or a binding that differs.
 */
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using SQLitePCL;

namespace Lanlato.Tests.Store;

/// <summary>
/// StateStore.Create and Open refuse anything but Windows x64, so the embedded schema steps are
/// applied here through NativeDatabase by the rules StateStore applies them with.
/// </summary>
public sealed class StoreSchemaTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    internal static readonly StoreBinding Binding = new(new ServerScope(Guid.NewGuid(), Guid.NewGuid()), Guid.NewGuid(), "HOST-1");
    private readonly string folder = Directory.CreateTempSubdirectory("lanlato-store-").FullName;
    private string Database => Path.Combine(folder, "state.db");

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each step runs in one transaction and records its hash, as StateStore's Initialize and
    /// UpgradeCollectorSchema do; 1011 runs with foreign keys off and must pass foreign_key_check.
    /// </summary>
    private void Migrate(int through)
    {
        using var db = new NativeDatabase(Database, true);
        // Foreign keys are enforced for every step except 1011, which turns them off and back on
        // around itself.
        db.Execute("PRAGMA foreign_keys=ON");
        for (var version = 1000; version <= through; version++)
        {
            // The resource name comes from the version; the null-forgiving operator means a
            // missing script fails here, because StreamReader rejects a null stream.
            using var reader = new StreamReader(typeof(StateStore).Assembly.GetManifestResourceStream($"Lanlato.Agent.Store.schema.{version}.sql")!, Encoding.UTF8);
            // The hash is taken over the full text before any comment lines are removed, so the
            // recorded hash matches the resource as it was read.
            var sql = reader.ReadToEnd(); var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql)));
            // Up to 1008 "--" lines are dropped before the split; from 1009 on the text is split as it is.
            var text = version <= 1008 ? string.Join('\n', sql.Split('\n').Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal))) : sql;
            if (version == 1011) db.Execute("PRAGMA foreign_keys=OFF");
            db.Execute("BEGIN IMMEDIATE");
            // Splitting on every ';' cuts statements wherever a semicolon appears, and
            // RemoveEmptyEntries drops the empty piece after the final one.
            foreach (var statement in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) db.Execute(statement);
            // The check runs before COMMIT, so a violation fails the test while the step is still
            // uncommitted.
            if (version == 1011) Assert.Equal("0", db.Scalar("SELECT count(*) FROM pragma_foreign_key_check"));
            // The migration row is written in the same transaction, so the version and its hash
            // commit together with the step.
            db.Execute("INSERT INTO schema_migrations VALUES($v,$hash)", ("$v", version), ("$hash", hash));
            db.Execute("COMMIT");
            if (version == 1011) db.Execute("PRAGMA foreign_keys=ON");
            // Each script is expected to set user_version to its own number.
            Assert.Equal(version.ToString(), db.Scalar("PRAGMA user_version"));
        }
        // Written once, after the last step; MaintainExternal later compares it with the binding
        // it is given.
        db.Execute("INSERT INTO identity VALUES(1,$org,$server,$install,$computer)", ("$org", Binding.Scope.OrganizationId.ToString("D")),
            ("$server", Binding.Scope.ServerId.ToString("D")), ("$install", Binding.InstallationId.ToString("D")), ("$computer", Binding.Computer));
    }

    [Fact]
    public void SchemaStepsReachTheFinalVersionAndEveryStoreStatementPrepares()
    {
        Migrate(1011);
        using (var db = new NativeDatabase(Database, false, true))
            Assert.Equal("0", db.Scalar("SELECT last_server_sequence FROM access_enforcement_state WHERE singleton=1"));

        // Every SQL literal compiled into the Store assembly must name existing tables and columns.
        using var pe = new PEReader(File.OpenRead(typeof(StateStore).Assembly.Location));
        var metadata = pe.GetMetadataReader(); var statements = new List<string>();
        // User-string heap handles start at offset 1, since offset 0 is the empty entry;
        // GetNextHandle returns a nil handle after the last string.
        for (var handle = MetadataTokens.UserStringHandle(1); !handle.IsNil; handle = metadata.GetNextHandle(handle))
            if (Regex.IsMatch(metadata.GetUserString(handle), @"^(SELECT|INSERT|UPDATE|DELETE|EXPLAIN|PRAGMA) \S")) statements.Add(metadata.GetUserString(handle));
        // Guards against a scan that matches little or nothing and would pass trivially.
        Assert.True(statements.Count > 100);
        // 0 is SQLITE_OK; the connection is read-only, so preparing statements cannot change the
        // file.
        Assert.Equal(0, raw.sqlite3_open_v2(Database, out var connection, raw.SQLITE_OPEN_READONLY, null));
        using (connection)
            foreach (var sql in statements)
            {
                // Preparing compiles a statement without running it, and compiling fails on
                // unknown tables or columns, which the message reports next to the statement.
                var rc = raw.sqlite3_prepare_v2(connection, sql, out var statement);
                using (statement) Assert.True(rc == 0, $"{raw.sqlite3_errmsg(connection).utf8_to_string()}: {sql}");
            }
    }

    [Fact]
    public void MaintainExternalDeletesOnlyExpiredRowsNothingRefersTo()
    {
        Migrate(1011);
        // old is two hours before Now; fresh is Now.
        var old = Now.AddHours(-2).ToUnixTimeMilliseconds(); var fresh = Now.ToUnixTimeMilliseconds();
        using (var db = new NativeDatabase(Database, false))
        {
            // Only "attempted" gets a matching attempts row; all four keys use the same source and
            // fields apart from key and time.
            foreach (var (key, received) in new[] { ("attempted", old), ("pending", old), ("acknowledged", old), ("fresh", fresh) })
                db.Execute("INSERT INTO dedup VALUES($key,'local/security','g',1,'h',$received)", ("$key", key), ("$received", received));
            db.Execute("INSERT INTO attempts VALUES('attempted','e','192.0.2.7',1,$old,'p','c')", ("$old", old));
            db.Execute("INSERT INTO monitoring_outbox VALUES('m1','pending','auth_failure',$old,'{}',$old,NULL)", ("$old", old));
            db.Execute("INSERT INTO monitoring_outbox VALUES('m2','acknowledged','auth_failure',$old,'{}',$old,$old)", ("$old", old));
        }

        StateStore.MaintainExternal(Database, Binding, Now);

        using var check = new NativeDatabase(Database, false, true);
        Assert.Equal("0", check.Scalar("SELECT count(*) FROM attempts"));
        // Of the two expired outbox rows, only m1, which is pending and has no acknowledgement
        // time, is expected to stay.
        Assert.Equal("m1", check.Scalar("SELECT group_concat(id) FROM monitoring_outbox"));
        // The attempt's dedup row goes in the same pass once its attempt is gone.
        Assert.Equal("fresh,pending", check.Scalar("SELECT group_concat(event_key) FROM (SELECT event_key FROM dedup ORDER BY event_key)"));
    }

    [Theory]
    [InlineData(1005, "HOST-1")]
    [InlineData(1011, "OTHER")]
    public void MaintainExternalRefusesAShortHistoryOrAnotherBinding(int through, string computer)
    {
        // Through 1005 stops one step short of 1006.
        Migrate(through);
        // Only Computer changes; the 1005 case keeps "HOST-1", so the history length is its only
        // fault.
        var error = Record.Exception(() => StateStore.MaintainExternal(Database, Binding with { Computer = computer }, Now));
        // A history that ends before 1006 must fail as InvalidDataException, and a complete
        // history with another computer as UnauthorizedAccessException.
        Assert.IsType(through < 1006 ? typeof(InvalidDataException) : typeof(UnauthorizedAccessException), error);
    }
}
