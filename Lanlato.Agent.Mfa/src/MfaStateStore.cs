/*
 * Keeps one agent's persistent MFA state in a SQLite database: encrypted per-subject secret
 * envelopes, per-subject replay counters, a single signed offline policy and consumed recovery
 * tickets. Create builds the schema and stamps a metadata row with the store binding. Open refuses
 * any file whose stamped binding, schema version or integrity check does not match. Each public
 * write validates its input first. Multi-step changes then run inside a BEGIN IMMEDIATE
 * transaction tracked by the transaction flag, so a failure rolls back to the previous state.
 * Policy and secret versions may only move forward, and an equal version must carry identical
 * serialized JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Mfa;

public sealed class MfaStateStore : IDisposable
{
    /// <summary>
    /// Create writes this into metadata, and Open compares it as an invariant-culture string.
    /// Changing it makes every existing database fail to open.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Unknown JSON properties and missing required constructor parameters make deserialization of
    /// stored envelopes and policies fail. The equivocation checks compare serialized strings
    /// exactly, so writes and comparisons must both use these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    private readonly MfaNativeDatabase database;
    private readonly MfaStoreBinding binding;
    /// <summary>
    /// True between Begin and Commit or Rollback. TryRollback and Dispose check it so that ROLLBACK
    /// is only issued while a transaction is open.
    /// </summary>
    private bool transaction;

    private MfaStateStore(MfaNativeDatabase database, MfaStoreBinding binding)
    {
        this.database = database;
        this.binding = binding;
    }

    /// <summary>
    /// Builds a fresh store and refuses to overwrite an existing file. All tables are STRICT, and
    /// the metadata and policy tables are held to one row by singleton=1. If any step after opening
    /// fails, the connection is disposed, the partial file is deleted best-effort, and the original
    /// exception is rethrown.
    /// </summary>
    public static MfaStateStore Create(string path, MfaStoreBinding binding)
    {
        ValidatePath(path);
        ValidateBinding(binding);
        if (File.Exists(path)) throw new IOException("MFA database already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var db = new MfaNativeDatabase(path, true);
        try
        {
            Configure(db);
            db.Execute("CREATE TABLE metadata(singleton INTEGER PRIMARY KEY CHECK(singleton=1),schema_version INTEGER NOT NULL,tenant_id TEXT NOT NULL,server_id TEXT NOT NULL,installation_id TEXT NOT NULL,agent_id TEXT NOT NULL,agent_epoch INTEGER NOT NULL CHECK(agent_epoch>0),computer TEXT NOT NULL) STRICT");
            db.Execute("CREATE TABLE subjects(subject_sid TEXT PRIMARY KEY,key_id TEXT NOT NULL,envelope_json TEXT NOT NULL,policy_version INTEGER NOT NULL CHECK(policy_version>0),updated_utc TEXT NOT NULL) STRICT");
            // ON DELETE CASCADE drops a subject's counter whenever its subjects row is deleted.
            // This relies on foreign_keys=ON from Configure.
            db.Execute("CREATE TABLE replay(subject_sid TEXT PRIMARY KEY,last_counter INTEGER NOT NULL CHECK(last_counter>=0),updated_utc TEXT NOT NULL,FOREIGN KEY(subject_sid) REFERENCES subjects(subject_sid) ON DELETE CASCADE) STRICT");
            db.Execute("CREATE TABLE policy(singleton INTEGER PRIMARY KEY CHECK(singleton=1),policy_version INTEGER NOT NULL CHECK(policy_version>0),policy_json TEXT NOT NULL,expires_utc TEXT NOT NULL) STRICT");
            // digest_sha256 is UNIQUE alongside the ticket_id key, so a ticket can be recorded
            // only once under either identity.
            db.Execute("CREATE TABLE recovery_tickets(ticket_id TEXT PRIMARY KEY,digest_sha256 TEXT NOT NULL UNIQUE,subject_sid TEXT NOT NULL,scenario TEXT NOT NULL,action TEXT NOT NULL,consumed_utc TEXT NOT NULL,expires_utc TEXT NOT NULL) STRICT");
            // Guids are stored in D format (hyphenated, no braces), which Open parses back.
            db.Execute("INSERT INTO metadata VALUES(1,$schema,$tenant,$server,$installation,$agent,$epoch,$computer)",
                ("$schema", SchemaVersion), ("$tenant", binding.TenantId.ToString("D")), ("$server", binding.ServerId.ToString("D")),
                ("$installation", binding.InstallationId.ToString("D")), ("$agent", binding.AgentId.ToString("D")),
                ("$epoch", binding.AgentEpoch), ("$computer", binding.Computer));
            return new MfaStateStore(db, binding);
        }
        catch
        {
            db.Dispose();
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads back each metadata column with a separate query. A missing row yields an empty string
    /// that Guid.Parse or long.Parse rejects; the catch then disposes the connection and rethrows.
    /// Unlike Create, the file is left in place.
    /// </summary>
    public static MfaStateStore Open(string path, MfaStoreBinding expected)
    {
        ValidatePath(path);
        ValidateBinding(expected);
        if (!File.Exists(path)) throw new FileNotFoundException("MFA database is missing.", path);
        var db = new MfaNativeDatabase(path, false);
        try
        {
            Configure(db);
            var actual = new MfaStoreBinding(
                Guid.Parse(db.Scalar("SELECT tenant_id FROM metadata WHERE singleton=1") ?? ""),
                Guid.Parse(db.Scalar("SELECT server_id FROM metadata WHERE singleton=1") ?? ""),
                Guid.Parse(db.Scalar("SELECT installation_id FROM metadata WHERE singleton=1") ?? ""),
                Guid.Parse(db.Scalar("SELECT agent_id FROM metadata WHERE singleton=1") ?? ""),
                long.Parse(db.Scalar("SELECT agent_epoch FROM metadata WHERE singleton=1") ?? "", CultureInfo.InvariantCulture),
                db.Scalar("SELECT computer FROM metadata WHERE singleton=1") ?? "");
            // The binding is compared with MfaStoreBinding's != operator. The schema version is
            // compared as text, so a stored 1 must read back as "1".
            if (actual != expected || db.Scalar("SELECT schema_version FROM metadata WHERE singleton=1") != SchemaVersion.ToString(CultureInfo.InvariantCulture))
            {
                throw new InvalidDataException("MFA database binding or schema mismatch.");
            }
            // A full integrity check runs on every open, and only after the binding matches.
            if (db.Scalar("PRAGMA integrity_check") != "ok") throw new InvalidDataException("MFA database integrity check failed.");
            return new MfaStateStore(db, expected);
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Upserts one subject's envelope outside any explicit transaction, replacing key_id, envelope,
    /// policy version and timestamp in one statement. The envelope must name this subject and this
    /// store's tenant and server. The subject's replay row is left untouched.
    /// </summary>
    public void PutEncryptedSubject(string subjectSid, MfaSecretEnvelope envelope, long policyVersion, DateTimeOffset now)
    {
        ValidateSubject(subjectSid);
        ValidateUtc(now);
        if (policyVersion < 1
            || envelope.Metadata.SubjectSid != subjectSid
            || envelope.Metadata.TenantId != binding.TenantId
            || envelope.Metadata.ServerId != binding.ServerId) throw new InvalidDataException("MFA envelope binding mismatch.");
        ValidateEnvelope(envelope);
        var json = JsonSerializer.Serialize(envelope, Json);
        // The limit applies to the UTF-16 character count of the JSON: 16 * 1024 = 16384
        // characters. ReadEncryptedSubject enforces the same limit on read.
        if (json.Length > 16 * 1024) throw new InvalidDataException("MFA envelope exceeds storage limit.");
        database.Execute("""
            INSERT INTO subjects(subject_sid,key_id,envelope_json,policy_version,updated_utc)
            VALUES($sid,$key,$envelope,$policy,$utc)
            ON CONFLICT(subject_sid) DO UPDATE SET key_id=excluded.key_id,envelope_json=excluded.envelope_json,
            policy_version=excluded.policy_version,updated_utc=excluded.updated_utc
            """, ("$sid", subjectSid), ("$key", envelope.Metadata.KeyId), ("$envelope", json),
            ("$policy", policyVersion), ("$utc", now.ToString("O")));
    }

    /// <summary>
    /// Returns null when no row exists. A stored envelope's shape and binding are re-checked on
    /// every read, so a row that no longer matches raises InvalidDataException instead of being
    /// returned.
    /// </summary>
    public MfaSecretEnvelope? ReadEncryptedSubject(string subjectSid)
    {
        ValidateSubject(subjectSid);
        var json = database.Scalar("SELECT envelope_json FROM subjects WHERE subject_sid=$sid", ("$sid", subjectSid));
        if (json is null) return null;
        if (json.Length > 16 * 1024) throw new InvalidDataException("Stored MFA envelope exceeds limit.");
        var value = JsonSerializer.Deserialize<MfaSecretEnvelope>(json, Json) ?? throw new InvalidDataException("Stored MFA envelope is missing.");
        ValidateEnvelope(value);
        if (value.Metadata.SubjectSid != subjectSid
            || value.Metadata.TenantId != binding.TenantId
            || value.Metadata.ServerId != binding.ServerId) throw new InvalidDataException("Stored MFA envelope binding mismatch.");
        return value;
    }

    /// <summary>
    /// Replaces the whole provisioned state with a verified bundle. Checks that need no database
    /// access run first; then one transaction compares versions, writes subjects, prunes stale ones
    /// and writes the policy. Returns false, changing nothing, when the same version with identical
    /// content is already stored. Throws on a version rollback or conflicting content.
    /// </summary>
    public bool ApplyProvisioning(VerifiedMfaProvisioning bundle, DateTimeOffset now, bool clockTrusted, RSA policyVerificationKey, RSA wrappingKey)
    {
        ValidateUtc(now);
        // ProvisioningVersion must equal the policy version it carries.
        // MfaOfflinePolicyCodec.Verify checks the policy against the binding before anything else.
        if (bundle.ProvisioningVersion != bundle.Policy.PolicyVersion
            || !MfaOfflinePolicyCodec.Verify(bundle.Policy, binding, now, clockTrusted, policyVerificationKey)) throw new CryptographicException("MFA provisioning policy verification failed.");
        if (bundle.Subjects.Length is < 1 or > 1024) throw new InvalidDataException("MFA provisioning subject count rejected.");
        // Sorting ordinally and then requiring SequenceEqual means Policy.SubjectSids must list
        // exactly the same SIDs, in ordinal order. For example, S-1-5-21-2 and S-1-5-21-10 sort as
        // ...-10 then ...-2, so the policy must list them that way.
        var subjects = bundle.Subjects.OrderBy(item => item.Metadata.SubjectSid, StringComparer.Ordinal).ToArray();
        if (!subjects.Select(item => item.Metadata.SubjectSid).SequenceEqual(bundle.Policy.SubjectSids, StringComparer.Ordinal)
            || subjects.Select(item => item.Metadata.SubjectSid).Distinct(StringComparer.Ordinal).Count() != subjects.Length)
            throw new InvalidDataException("MFA provisioning subject set rejected.");
        // Each SID's JSON is computed once and reused for both the equality checks and the insert,
        // so the stored text is exactly the text that was compared.
        var encodedSubjects = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var subject in subjects)
        {
            ValidateSubject(subject.Metadata.SubjectSid);
            ValidateEnvelope(subject);
            if (subject.Metadata.TenantId != binding.TenantId || subject.Metadata.ServerId != binding.ServerId
                || subject.Metadata.AgentId != binding.AgentId || subject.Metadata.AgentEpoch != binding.AgentEpoch
                || subject.Metadata.ExpiresAt != bundle.Policy.ExpiresAt || subject.Metadata.SecretVersion < 1)
                throw new InvalidDataException("MFA provisioning envelope binding rejected.");
            // Decrypting shows the wrapping key opens the envelope and lets the secret length be
            // checked. The plaintext is zeroed in finally whether or not the length test throws.
            var secret = MfaSecretCryptography.Decrypt(subject, wrappingKey);
            try { if (secret.Length != TotpVerifier.SecretBytes) throw new CryptographicException("MFA TOTP secret length rejected."); }
            finally { CryptographicOperations.ZeroMemory(secret); }
            var json = JsonSerializer.Serialize(subject, Json);
            if (json.Length > 16 * 1024) throw new InvalidDataException("MFA envelope exceeds storage limit.");
            encodedSubjects.Add(subject.Metadata.SubjectSid, json);
        }
        var policyJson = JsonSerializer.Serialize(bundle.Policy, Json);
        if (policyJson.Length > 64 * 1024) throw new InvalidDataException("MFA policy exceeds storage limit.");
        Begin();
        try
        {
            // Versions are checked inside the transaction so that the reads and the writes that
            // follow see one consistent state.
            var existingVersion = database.Scalar("SELECT policy_version FROM policy WHERE singleton=1");
            if (existingVersion is not null)
            {
                var version = long.Parse(existingVersion, CultureInfo.InvariantCulture);
                if (bundle.ProvisioningVersion < version) throw new InvalidOperationException("MFA provisioning rollback denied.");
                if (bundle.ProvisioningVersion == version)
                {
                    // A repeat of the same version is accepted only if the policy JSON, the full
                    // ordered subject list and every envelope text match what is stored. Any
                    // difference counts as equivocation.
                    bool same = database.Scalar("SELECT policy_json FROM policy WHERE singleton=1") == policyJson
                        && database.Column("SELECT subject_sid FROM subjects ORDER BY subject_sid")
                            .SequenceEqual(bundle.Policy.SubjectSids, StringComparer.Ordinal)
                        && encodedSubjects.All(item => database.Scalar("SELECT envelope_json FROM subjects WHERE subject_sid=$sid", ("$sid", item.Key)) == item.Value);
                    if (!same) throw new InvalidOperationException("MFA provisioning version equivocation denied.");
                    // Nothing was written, so the transaction closes with Rollback, and false
                    // tells the caller the bundle was already applied.
                    Rollback();
                    return false;
                }
            }
            foreach (var subject in subjects)
            {
                string sid = subject.Metadata.SubjectSid;
                string? existing = database.Scalar("SELECT envelope_json FROM subjects WHERE subject_sid=$sid", ("$sid", sid));
                if (existing is not null)
                {
                    var previous = JsonSerializer.Deserialize<MfaSecretEnvelope>(existing, Json)
                        ?? throw new InvalidDataException("Stored MFA envelope is missing.");
                    // Per subject, SecretVersion may not go down, and an equal version must carry
                    // identical JSON. For example, with 3 stored: incoming 2 throws, incoming 3
                    // with different text throws, incoming 4 continues.
                    if (subject.Metadata.SecretVersion < previous.Metadata.SecretVersion) throw new InvalidOperationException("MFA secret rollback denied.");
                    if (subject.Metadata.SecretVersion == previous.Metadata.SecretVersion)
                    {
                        if (existing != encodedSubjects[sid]) throw new InvalidOperationException("MFA secret version equivocation denied.");
                    }
                    else
                    {
                        // A new secret version clears the subject's replay counter, so counters
                        // recorded under the old secret don't block codes from the new one.
                        database.Execute("DELETE FROM replay WHERE subject_sid=$sid", ("$sid", sid));
                    }
                }
                database.Execute("""
                    INSERT INTO subjects(subject_sid,key_id,envelope_json,policy_version,updated_utc)
                    VALUES($sid,$key,$envelope,$policy,$utc)
                    ON CONFLICT(subject_sid) DO UPDATE SET key_id=excluded.key_id,
                    envelope_json=excluded.envelope_json,policy_version=excluded.policy_version,updated_utc=excluded.updated_utc
                    """, ("$sid", sid), ("$key", subject.Metadata.KeyId), ("$envelope", encodedSubjects[sid]),
                    ("$policy", bundle.ProvisioningVersion), ("$utc", now.ToString("O")));
            }
            // Subjects no longer in the policy are deleted, and their replay rows go with them
            // through the cascade.
            var expectedSubjects = bundle.Policy.SubjectSids.ToHashSet(StringComparer.Ordinal);
            foreach (var sid in database.Column("SELECT subject_sid FROM subjects"))
            {
                if (!expectedSubjects.Contains(sid)) database.Execute("DELETE FROM subjects WHERE subject_sid=$sid", ("$sid", sid));
            }
            // The policy row is written last in the same transaction, so subject rows and the
            // policy version commit together.
            database.Execute("""
                INSERT INTO policy(singleton,policy_version,policy_json,expires_utc)
                VALUES(1,$version,$json,$expires)
                ON CONFLICT(singleton) DO UPDATE SET policy_version=excluded.policy_version,policy_json=excluded.policy_json,expires_utc=excluded.expires_utc
                """, ("$version", bundle.ProvisioningVersion), ("$json", policyJson), ("$expires", bundle.Policy.ExpiresAt.ToString("O")));
            Commit();
            return true;
        }
        catch
        {
            // Any exception, including the rollback and equivocation denials thrown above, undoes
            // every write made since Begin.
            TryRollback();
            throw;
        }
    }

    /// <summary>
    /// Records a used counter for a subject and succeeds only if it is strictly greater than the
    /// last one stored. For example, with last_counter 100, a counter of 100 or 99 returns false,
    /// while 101 stores 101 and returns true. A subject's first counter is accepted as given,
    /// including 0.
    /// </summary>
    public bool TryAdvanceCounter(string subjectSid, long counter, DateTimeOffset now)
    {
        ValidateSubject(subjectSid);
        ValidateUtc(now);
        if (counter < 0) throw new ArgumentOutOfRangeException(nameof(counter));
        Begin();
        try
        {
            var previous = database.Scalar("SELECT last_counter FROM replay WHERE subject_sid=$sid", ("$sid", subjectSid));
            if (previous is not null)
            {
                // A stored value that fails to parse with NumberStyles.None is treated like a
                // replay and refused.
                if (!long.TryParse(previous, NumberStyles.None, CultureInfo.InvariantCulture, out long value) || counter <= value) { Rollback(); return false; }
            }
            if (previous is null)
            {
                // The replay table's foreign key needs a subjects row for this SID, so SQLite
                // rejects this insert for an unprovisioned subject.
                database.Execute("INSERT INTO replay(subject_sid,last_counter,updated_utc) VALUES($sid,$counter,$utc)",
                    ("$sid", subjectSid), ("$counter", counter), ("$utc", now.ToString("O")));
            }
            else
            {
                database.Execute("UPDATE replay SET last_counter=$counter,updated_utc=$utc WHERE subject_sid=$sid",
                    ("$counter", counter), ("$utc", now.ToString("O")), ("$sid", subjectSid));
            }
            Commit();
            return true;
        }
        catch
        {
            TryRollback();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no counter has been stored. A non-numeric stored value makes long.Parse
    /// throw.
    /// </summary>
    public long? ReadCounter(string subjectSid)
    {
        ValidateSubject(subjectSid);
        var value = database.Scalar("SELECT last_counter FROM replay WHERE subject_sid=$sid", ("$sid", subjectSid));
        return value is null ? null : long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Marks a verified recovery ticket as used, once. A ticket that fails verification, or whose
    /// id or digest is already recorded, returns false without throwing.
    /// </summary>
    public bool TryConsumeRecoveryTicket(MfaRecoveryTicket ticket, Guid bootId, DateTimeOffset now, bool clockTrusted, RSA verificationKey)
    {
        ValidateUtc(now);
        if (!MfaRecoveryTicketCodec.Verify(ticket, binding, bootId, now, clockTrusted, verificationKey)) return false;
        var digest = MfaRecoveryTicketCodec.Digest(ticket);
        Begin();
        try
        {
            // Matching on either id or digest catches a reused id with different content, as well
            // as the same content under a new id.
            if (database.Scalar("SELECT ticket_id FROM recovery_tickets WHERE ticket_id=$id OR digest_sha256=$digest",
                ("$id", ticket.TicketId.ToString("D")), ("$digest", digest)) is not null)
            {
                Rollback();
                return false;
            }
            // Any scenario other than RdpLogon is stored as rdp_unlock.
            database.Execute("INSERT INTO recovery_tickets(ticket_id,digest_sha256,subject_sid,scenario,action,consumed_utc,expires_utc) VALUES($id,$digest,$sid,$scenario,$action,$consumed,$expires)",
                ("$id", ticket.TicketId.ToString("D")), ("$digest", digest), ("$sid", ticket.SubjectSid),
                ("$scenario", ticket.Scenario == MfaScenario.RdpLogon ? "rdp_logon" : "rdp_unlock"), ("$action", ticket.Action),
                ("$consumed", now.ToString("O")), ("$expires", ticket.ExpiresAt.ToString("O")));
            Commit();
            return true;
        }
        catch
        {
            TryRollback();
            throw;
        }
    }

    /// <summary>
    /// Stores a verified offline policy on its own, leaving subjects untouched. It follows the
    /// policy rules of ApplyProvisioning: a lower version throws, an equal version must match the
    /// stored JSON exactly and then changes nothing, and a higher version replaces the row.
    /// </summary>
    public void PutVerifiedPolicy(MfaOfflinePolicy policy, DateTimeOffset now, bool clockTrusted, RSA verificationKey)
    {
        ValidateUtc(now);
        if (!MfaOfflinePolicyCodec.Verify(policy, binding, now, clockTrusted, verificationKey))
            throw new CryptographicException("MFA offline policy verification failed.");
        var json = JsonSerializer.Serialize(policy, Json);
        if (json.Length > 64 * 1024) throw new InvalidDataException("MFA policy exceeds storage limit.");
        Begin();
        try
        {
            var existing = database.Scalar("SELECT policy_version FROM policy WHERE singleton=1");
            if (existing is not null)
            {
                long current = long.Parse(existing, CultureInfo.InvariantCulture);
                if (policy.PolicyVersion < current) throw new InvalidOperationException("MFA policy rollback denied.");
                if (policy.PolicyVersion == current)
                {
                    if (database.Scalar("SELECT policy_json FROM policy WHERE singleton=1") != json) throw new InvalidOperationException("MFA policy version equivocation denied.");
                    Rollback();
                    return;
                }
            }
            database.Execute("INSERT INTO policy(singleton,policy_version,policy_json,expires_utc) VALUES(1,$version,$json,$expires) ON CONFLICT(singleton) DO UPDATE SET policy_version=excluded.policy_version,policy_json=excluded.policy_json,expires_utc=excluded.expires_utc",
                ("$version", policy.PolicyVersion), ("$json", json), ("$expires", policy.ExpiresAt.ToString("O")));
            Commit();
        }
        catch
        {
            TryRollback();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no policy has been stored. Verification runs again with the caller's now
    /// and clock flag, so a policy accepted when written can still throw CryptographicException
    /// here.
    /// </summary>
    public MfaOfflinePolicy? ReadVerifiedPolicy(DateTimeOffset now, bool clockTrusted, RSA verificationKey)
    {
        ValidateUtc(now);
        var json = database.Scalar("SELECT policy_json FROM policy WHERE singleton=1");
        if (json is null) return null;
        if (json.Length > 64 * 1024) throw new InvalidDataException("Stored MFA policy exceeds limit.");
        var policy = JsonSerializer.Deserialize<MfaOfflinePolicy>(json, Json) ?? throw new InvalidDataException("Stored MFA policy is missing.");
        if (!MfaOfflinePolicyCodec.Verify(policy, binding, now, clockTrusted, verificationKey)) throw new CryptographicException("Stored MFA policy verification failed.");
        return policy;
    }

    public string Integrity() => database.Scalar("PRAGMA integrity_check") ?? "missing";
    /// <summary>
    /// IMMEDIATE takes the write lock at the start, so another writer can't change the rows read
    /// inside a transaction before its writes run.
    /// </summary>
    private void Begin() { database.Execute("BEGIN IMMEDIATE"); transaction = true; }
    private void Commit() { database.Execute("COMMIT"); transaction = false; }
    private void Rollback() { database.Execute("ROLLBACK"); transaction = false; }
    /// <summary>
    /// Swallows rollback errors so that the exception which triggered the cleanup is the one that
    /// propagates.
    /// </summary>
    private void TryRollback() { if (transaction) try { Rollback(); } catch { } }
    private static void Configure(MfaNativeDatabase database)
    {
        if (database.Scalar("PRAGMA journal_mode=WAL")?.ToLowerInvariant() != "wal") throw new IOException("MFA WAL mode is unavailable.");
        database.Execute("PRAGMA synchronous=FULL");
        database.Execute("PRAGMA foreign_keys=ON");
        database.Execute("PRAGMA trusted_schema=OFF");
        database.Execute("PRAGMA wal_autocheckpoint=100");
        if (database.Scalar("PRAGMA synchronous") != "2" || database.Scalar("PRAGMA foreign_keys") != "1") throw new IOException("MFA durability configuration rejected.");
    }
    /// <summary>
    /// Accepts only fully qualified paths ending in .db, compared case-insensitively. For example,
    /// a relative data\mfa.db or C:\x\mfa.sqlite throws.
    /// </summary>
    private static void ValidatePath(string path) { if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".db", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Absolute MFA .db path required."); }
    /// <summary>
    /// Each Guid must be non-empty and the epoch at least 1. The computer name must be 1 to 255
    /// characters, not all whitespace, with no control characters.
    /// </summary>
    private static void ValidateBinding(MfaStoreBinding value) { if (value.TenantId == Guid.Empty || value.ServerId == Guid.Empty || value.InstallationId == Guid.Empty || value.AgentId == Guid.Empty || value.AgentEpoch < 1 || string.IsNullOrWhiteSpace(value.Computer) || value.Computer.Length > 255 || value.Computer.Any(char.IsControl)) throw new InvalidDataException("Invalid MFA store binding."); }
    /// <summary>
    /// Accepts S-1- followed by at least two dash-separated digit-only parts that each fit a ulong,
    /// with a total length of 7 to 184. For example, S-1-5-18 passes, while s-1-5-18, S-1-5 and
    /// S-1-5--18 throw.
    /// </summary>
    private static void ValidateSubject(string value) { var parts = value.Split('-'); if (value.Length is < 7 or > 184 || parts.Length < 4 || parts[0] != "S" || parts[1] != "1" || parts.Skip(2).Any(part => part.Length == 0 || !ulong.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _))) throw new InvalidDataException("Canonical Windows subject SID required."); }
    /// <summary>
    /// Checks the key id bounds and the decoded byte length of each base64 field. Invalid base64
    /// makes Convert throw FormatException rather than InvalidDataException.
    /// </summary>
    private static void ValidateEnvelope(MfaSecretEnvelope value) { if (value.Metadata.KeyId.Length is < 1 or > 128 || value.Metadata.KeyId.Any(char.IsControl) || Convert.FromBase64String(value.Nonce).Length != 12 || Convert.FromBase64String(value.Tag).Length != 16 || Convert.FromBase64String(value.WrappedDek).Length != 384 || Convert.FromBase64String(value.Ciphertext).Length is < 1 or > 4096) throw new InvalidDataException("Invalid MFA secret envelope."); }
    /// <summary>
    /// Only a zero offset is accepted, so the ToString("O") timestamps this class stores all end in
    /// +00:00.
    /// </summary>
    private static void ValidateUtc(DateTimeOffset value) { if (value.Offset != TimeSpan.Zero) throw new InvalidDataException("UTC timestamp required."); }
    /// <summary>
    /// Rolls back any open transaction before closing the connection.
    /// </summary>
    public void Dispose() { TryRollback(); database.Dispose(); }
}
