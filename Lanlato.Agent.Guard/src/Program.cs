/*
 * Runs a Windows firewall guard as a one-shot command: the first argument picks a mode and the
 * second names a JSON configuration file. The initialize mode creates the key and an empty
 * journal. The other modes check ACLs, parse the configuration strictly and load a key that is
 * zeroed afterwards. The sharded coordinator is used when a shard journal is configured, otherwise
 * the legacy workflow; either runs a guard pass, and --once then drains queued apply/remove
 * requests into receipts. Migration modes copy active bans between the legacy and shard journals,
 * keeping a backup copy so the change can be rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
using Lanlato.Agent.Guard;
using System.Security.Cryptography;
using System.IO;

// Anything other than exactly two arguments, a non-Windows host or an unknown mode gives exit code
// 2 without reaching Run; the "is ... or ..." chain is a single pattern tested against args[0]
// only.
var status = args.Length == 2 &&
             OperatingSystem.IsWindows() &&
             args[0] is "--once" or "--initialize" or "--remove-all" or "--migrate-shards-prepare" or "--migrate-shards-finalize" or "--migrate-shards-abort"
    ? Run(args)
    : 2;
// Exit codes: 0 success, 1 exception, 2 rejected arguments or configuration size, 3 some rules or
// migrations failed.
return status;

static int Run(string[] args)
{
    try
    {
        var configPath = args[1];
        // Initialize does its own path and ACL checks and creates the key and journal that later
        // modes open without creating.
        if (args[0] == "--initialize")
        {
            Initialize(configPath);
            return 0;
        }
        // Both ACL checks finish before the configuration file is opened, so parsing only happens
        // after they return.
        CleanupKey.VerifyAcl(Path.GetDirectoryName(configPath)!, true);
        CleanupKey.VerifyAcl(configPath, false);
        using var input = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file of 0 bytes or more than 8192 bytes yields exit code 2 without throwing; the bound
        // also keeps the int cast exact and matches the parser limit below.
        if (input.Length is < 1 or > 8192) return 2;
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        using var document = StrictJson.ParseObject(bytes, 8192);
        var config = JsonSerializer.Deserialize<GuardConfiguration>(document, IpcSession.JsonOptions)!;
        // Migration modes return here, before the active-journal and queue checks, because
        // RunShardMigration validates its own paths.
        if (args[0].StartsWith("--migrate-shards-", StringComparison.Ordinal))
        {
            var report = RunShardMigration(config, args[0]);
            Console.WriteLine(JsonSerializer.Serialize(new { report.Operation, report.BanPairs, report.Applied, report.Failed }));
            return report.Failed == 0 ? 0 : 3;
        }
        // The active journal is the shard journal when one is configured, otherwise the legacy
        // journal; only that file gets its ACL checked here.
        var active = config.ShardJournalPath ?? config.JournalPath;
        CleanupKey.VerifyAcl(Path.GetDirectoryName(active)!, true);
        CleanupKey.VerifyAcl(active, false);
        ValidateControlDirectory(config.QueuePath);
        // The key is loaded for this installation and scope; the finally block zeroes the buffer
        // on every exit path, including exceptions.
        var key = CleanupKey.Load(config.KeyPath, config.InstallationId, config.Scope);
        try
        {
            var now = DateTimeOffset.UtcNow;
            using var serializer = new FirewallSerializer(config.InstallationId);
            if (config.ShardJournalPath is not null)
            {
                using var journal = new FirewallShardJournal(config.ShardJournalPath, key, false);
                using var adapter = new WindowsFirewallShardAdapter();
                using var fabric = new FirewallShardCoordinator(adapter, journal, key, config.InstallationId, config.Scope);
                // afterStartup is false for --remove-all and whenever any member was created more
                // than five minutes after now; with now 12:00, members at 11:50 and 12:04 keep it
                // true, one at 12:06 makes it false, and an empty journal gives true.
                var afterStartup = args[0] != "--remove-all" &&
                    journal.Read().Values.All(entry => (entry.Transition.Successor ?? entry.Transition.Predecessor).Members.All(member => member.CreatedUtc <= now.AddMinutes(5)));
                var sharded = fabric.Guard(now, afterStartup);
                // Queued requests are handled only in --once mode and only after the guard pass
                // has completed.
                if (args[0] == "--once") ProcessRequests(config, fabric);
                Console.WriteLine(JsonSerializer.Serialize(sharded));
                // Exit code 3 signals that at least one rule failed during the guard pass.
                return sharded.FailedRuleIds.Length == 0 ? 0 : 3;
            }
            using var legacy = new CleanupJournal(config.JournalPath, key, config.InstallationId, config.Scope, false);
            using var legacyAdapter = new WindowsFirewallAdapter();
            var workflow = new FirewallWorkflow(legacyAdapter, legacy, key);
            // Same afterStartup rule as the sharded path, but taken from each lease creation time.
            var afterStartupLegacy = args[0] != "--remove-all" &&
                legacy.Read().Values.All(entry => entry.Lease.CreatedUtc <= now.AddMinutes(5));
            var result = workflow.Guard(now, afterStartupLegacy);
            if (args[0] == "--once") ProcessRequests(config, workflow);
            Console.WriteLine(JsonSerializer.Serialize(result));
            return result.FailedRuleIds.Length == 0 ? 0 : 3;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
    catch (Exception exception)
    {
        // Only the exception type name is printed, so messages and paths stay out of the error
        // output.
        Console.Error.WriteLine("Guard requires recovery: " + exception.GetType().Name);
        return 1;
    }
}

internal partial class Program
{
    /// <summary>
    /// Moves active bans between journals: prepare and finalize copy legacy bans into the shard
    /// journal, and finalize also removes the legacy rules; abort restores the legacy journal from
    /// the backup and re-applies the current shard bans. Returns the mode, the number of bans
    /// moved, the removed rule count and the failure count.
    /// </summary>
    internal static (string Operation, int BanPairs, int Applied, int Failed) RunShardMigration(GuardConfiguration config, string operation)
    {
        if (config.ShardJournalPath is null || !Path.IsPathFullyQualified(config.ShardJournalPath) ||
            config.LegacyJournalBackupPath is null || !Path.IsPathFullyQualified(config.LegacyJournalBackupPath) ||
            !Path.IsPathFullyQualified(config.JournalPath) || !Path.IsPathFullyQualified(config.KeyPath))
            throw new InvalidDataException("Shard migration paths rejected.");
        // The shard journal, key and backup must sit in one directory, compared
        // case-insensitively; the legacy journal may live elsewhere but still gets its own ACL
        // check.
        var directory = Path.GetDirectoryName(config.ShardJournalPath);
        if (directory is null ||
            !string.Equals(directory, Path.GetDirectoryName(config.KeyPath), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(directory, Path.GetDirectoryName(config.LegacyJournalBackupPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Shard migration paths rejected.");
        CleanupKey.VerifyAcl(directory, true);
        CleanupKey.VerifyAcl(config.JournalPath, false);
        CleanupKey.VerifyAcl(config.KeyPath, false);
        var key = CleanupKey.Load(config.KeyPath, config.InstallationId, config.Scope);
        try
        {
            using var serializer = new FirewallSerializer(config.InstallationId);
            if (operation == "--migrate-shards-abort")
            {
                // Rollback needs both the backup written by prepare and the shard journal,
                // otherwise it throws before anything changes.
                if (!File.Exists(config.LegacyJournalBackupPath) || !File.Exists(config.ShardJournalPath))
                    throw new IOException("Reversible shard migration state is incomplete.");
                FirewallLease[] exported;
                GuardResult guard;
                using (var journal = new FirewallShardJournal(config.ShardJournalPath, key, false))
                using (var adapter = new WindowsFirewallShardAdapter())
                using (var fabric = new FirewallShardCoordinator(adapter, journal, key, config.InstallationId, config.Scope))
                {
                    // Leases are exported before the restore, so bans held by the shard are
                    // re-applied to the restored journal even when they are missing from the
                    // backup.
                    exported = fabric.ExportCurrentLeases();
                    RestoreFile(config.LegacyJournalBackupPath, config.JournalPath);
                    using var legacy = new CleanupJournal(config.JournalPath, key, config.InstallationId, config.Scope, false);
                    using var firewall = new WindowsFirewallAdapter();
                    var workflow = new FirewallWorkflow(firewall, legacy, key);
                    foreach (var group in exported.GroupBy(value => value.BanId))
                    {
                        // Each ban must have exactly one TCP (6) and one UDP (17) lease; after
                        // sorting, [17, 6] becomes [6, 17] and passes, while [6, 6] or a single
                        // lease throws.
                        var pair = group.OrderBy(value => value.Protocol).ToArray();
                        if (pair.Length != 2 || !pair.Select(value => value.Protocol).SequenceEqual([6, 17]))
                            throw new InvalidDataException("Current shard export is not a complete TCP/UDP pair.");
                        foreach (var lease in pair)
                        {
                            // Any lease that does not reach local_rule_verified aborts the
                            // rollback; the restored legacy journal stays in place.
                            if (workflow.Apply(lease, candidate => candidate.InstallationId == config.InstallationId && candidate.Scope == config.Scope, () => DateTimeOffset.UtcNow) != "local_rule_verified")
                                throw new InvalidOperationException("Legacy rollback rule was not restored.");
                        }
                    }
                    // The shard guard pass runs with afterStartup false, and its removed and
                    // failed counts become the report values.
                    guard = fabric.Guard(DateTimeOffset.UtcNow, false);
                }
                // BanPairs counts distinct ban ids, so a complete pair counts once.
                return (operation, exported.Select(value => value.BanId).Distinct().Count(), guard.RemovedRules, guard.FailedRuleIds.Length);
            }
            // The backup is written only when absent, so repeated prepare runs keep the first
            // copy; finalize never creates one.
            if (operation == "--migrate-shards-prepare" && !File.Exists(config.LegacyJournalBackupPath))
            {
                CopyDurably(config.JournalPath, config.LegacyJournalBackupPath);
            }
            CleanupKey.VerifyAcl(config.LegacyJournalBackupPath!, false);
            using (var legacy = new CleanupJournal(config.JournalPath, key, config.InstallationId, config.Scope, false))
            using (var firewall = new WindowsFirewallAdapter())
            {
                var workflow = new FirewallWorkflow(firewall, legacy, key);
                // The shard journal is created on the first prepare and reopened later; its ACL is
                // checked after opening because the file may have just been created.
                var initialize = !File.Exists(config.ShardJournalPath);
                using var journal = new FirewallShardJournal(config.ShardJournalPath, key, initialize);
                CleanupKey.VerifyAcl(config.ShardJournalPath, false);
                using var adapter = new WindowsFirewallShardAdapter();
                using var fabric = new FirewallShardCoordinator(adapter, journal, key, config.InstallationId, config.Scope);
                var now = DateTimeOffset.UtcNow;
                // Only Prepared or Applied entries that have not yet expired are moved; expired
                // entries are left to the legacy guard pass.
                var entries = legacy.Read().Values
                    .Where(entry => entry.State is CleanupState.Prepared or CleanupState.Applied && entry.Lease.ExpiresUtc > now)
                    .ToArray();
                var banPairs = entries.GroupBy(entry => entry.Lease.BanId).Select(group => group.Select(entry => entry.Lease).OrderBy(value => value.Protocol).ToArray()).ToArray();
                // Every group is checked before any shard Apply, so an incomplete pair throws
                // before the shard journal changes.
                if (banPairs.Any(pair => pair.Length != 2 || !pair.Select(value => value.Protocol).SequenceEqual([6, 17])))
                    throw new InvalidDataException("Legacy journal contains an incomplete active TCP/UDP ban pair.");
                foreach (var pair in banPairs)
                {
                    if (fabric.Apply(pair, candidate => candidate.InstallationId == config.InstallationId && candidate.Scope == config.Scope, () => DateTimeOffset.UtcNow) != "local_rule_verified")
                        throw new InvalidOperationException("Legacy ban did not reach an authenticated shard.");
                }
                // Only finalize removes legacy rules; I/O, data, operation and COM failures are
                // counted per entry, and any other exception ends the migration.
                int removed = 0, failed = 0;
                if (operation == "--migrate-shards-finalize")
                {
                    foreach (var entry in entries)
                    {
                        try { workflow.RequestRemoval(entry.Lease); removed++; }
                        catch (Exception exception) when (exception is IOException || exception is InvalidDataException or InvalidOperationException or System.Runtime.InteropServices.COMException) { failed++; }
                    }
                }
                // The legacy guard pass runs in both prepare and finalize; with 4 removals above
                // plus 1 removed by the guard and 0 failures, the report shows 5 and 0.
                var guard = workflow.Guard(now, true);
                removed += guard.RemovedRules;
                failed += guard.FailedRuleIds.Length;
                return (operation, banPairs.Length, removed, failed);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Writes a full copy to a uniquely named temporary file with write-through, flushes it to
    /// disk, then moves it into place, so the destination only appears once the copy is complete.
    /// </summary>
    internal static void CopyDurably(string source, string destination)
    {
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { input.CopyTo(output); output.Flush(true); }
            // File.Move without overwrite throws if the destination already exists; the finally
            // block then deletes the temporary file.
            File.Move(temp, destination);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Same temporary-file copy as CopyDurably, but the final move replaces the existing
    /// destination.
    /// </summary>
    internal static void RestoreFile(string backup, string destination)
    {
        var temp = destination + ".restore." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var input = new FileStream(backup, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { input.CopyTo(output); output.Flush(true); }
            File.Move(temp, destination, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Validates a configuration and creates the key and the active journal exactly once.
    /// </summary>
    internal static void Initialize(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute Guard configuration required.");
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length is < 1 or > 8192) throw new InvalidDataException("Invalid Guard configuration.");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        using var document = StrictJson.ParseObject(bytes, 8192);
        var config = JsonSerializer.Deserialize<GuardConfiguration>(document, IpcSession.JsonOptions)
                     ?? throw new InvalidDataException("Missing Guard configuration.");
        // Empty installation, organization or server ids, or any relative path, are rejected;
        // shard and backup paths are checked only when present.
        if (config.InstallationId == Guid.Empty || config.Scope.OrganizationId == Guid.Empty ||
            config.Scope.ServerId == Guid.Empty || !Path.IsPathFullyQualified(config.JournalPath) ||
            !Path.IsPathFullyQualified(config.KeyPath) || !Path.IsPathFullyQualified(config.QueuePath) ||
            config.ShardJournalPath is not null && !Path.IsPathFullyQualified(config.ShardJournalPath) ||
            config.LegacyJournalBackupPath is not null && !Path.IsPathFullyQualified(config.LegacyJournalBackupPath))
            throw new InvalidDataException("Guard identity/path rejected.");
        var directory = Path.GetDirectoryName(config.KeyPath)!;
        var active = config.ShardJournalPath ?? config.JournalPath;
        // The key and active journal must share one directory so that the single directory ACL
        // check below covers both.
        if (!string.Equals(directory, Path.GetDirectoryName(active), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Guard key and journal must share a protected directory.");
        if (config.LegacyJournalBackupPath is not null &&
            !string.Equals(directory, Path.GetDirectoryName(config.LegacyJournalBackupPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Guard migration backup must share the protected directory.");
        CleanupKey.VerifyAcl(Path.GetDirectoryName(path)!, true);
        CleanupKey.VerifyAcl(directory, require: true);
        ValidateControlDirectory(config.QueuePath);
        // Refuses to run again once either the key or the active journal exists, so existing state
        // is never replaced.
        if (File.Exists(config.KeyPath) || File.Exists(active))
            throw new IOException("Guard state already initialized.");
        // The key is reloaded after creation, and the journal is created with that loaded key.
        CleanupKey.Create(config.KeyPath, config.InstallationId, config.Scope);
        var key = CleanupKey.Load(config.KeyPath, config.InstallationId, config.Scope);
        try
        {
            // Only the active journal is created; with a shard journal configured, no legacy
            // journal is created here.
            if (config.ShardJournalPath is not null)
                using (_ = new FirewallShardJournal(config.ShardJournalPath, key, createIfMissing: true)) { }
            else
                using (_ = new CleanupJournal(config.JournalPath, key, config.InstallationId, config.Scope, createIfMissing: true)) { }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        // The journal ACL is checked after the file exists, once the key buffer has been zeroed.
        CleanupKey.VerifyAcl(active, require: false);
    }

    /// <summary>
    /// Handles at most 32 queued .ready requests per run, in ordinal file-name order, through the
    /// legacy workflow and writes one receipt per ban and operation.
    /// </summary>
    internal static void ProcessRequests(GuardConfiguration config, FirewallWorkflow workflow)
    {
        foreach (var path in Directory.EnumerateFiles(config.QueuePath, "*.ready")
                     .Order(StringComparer.Ordinal)
                     .Take(32))
        {
            FirewallDispatchRequest request;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A request of 0 bytes or more than 32 KiB ends the whole run, leaving later files
                // unprocessed.
                if (input.Length is < 1 or > 32 * 1024) throw new InvalidDataException("Protection request size rejected.");
                // Unknown members are rejected and required constructor parameters must be
                // present.
                request = JsonSerializer.Deserialize<FirewallDispatchRequest>(input, new JsonSerializerOptions
                {
                    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                    RespectRequiredConstructorParameters = true
                }) ?? throw new InvalidDataException("Missing protection request.");
            }
            // A request must name apply or remove, carry non-empty ids and contain two leases with
            // distinct rule names, each bound to the same ban, installation and scope.
            if (request.Operation is not ("apply" or "remove") || request.BanId == Guid.Empty ||
                request.ReceiptTransactionId == Guid.Empty || request.Leases.Length != 2 ||
                request.Leases.Select(x => x.RuleName).Distinct(StringComparer.Ordinal).Count() != 2 ||
                request.Leases.Any(x => x.BanId != request.BanId || x.InstallationId != config.InstallationId || x.Scope != config.Scope))
                throw new InvalidDataException("Protection request binding rejected.");
            foreach (var lease in request.Leases) lease.Validate();
            var receiptPath = Path.Combine(config.QueuePath, $"{request.BanId:D}.{request.Operation}.receipt");
            // An existing receipt for this ban and operation skips the request; the .ready file is
            // not deleted here, so later runs skip it the same way.
            if (File.Exists(receiptPath)) continue;
            string state;
            if (request.Operation == "apply")
            {
                // Both leases are applied before their states are checked, so a failure is
                // detected only after both attempts.
                var states = request.Leases.Select(lease => workflow.Apply(lease, candidate =>
                    candidate.InstallationId == config.InstallationId && candidate.Scope == config.Scope,
                    () => DateTimeOffset.UtcNow)).ToArray();
                // Any state other than local_rule_verified throws, so no receipt is written and
                // the request is retried on a later run.
                if (states.Any(value => value != "local_rule_verified"))
                    throw new InvalidOperationException("Firewall apply did not reach verified state.");
                state = "local_rule_verified";
            }
            else
            {
                foreach (var lease in request.Leases) workflow.RequestRemoval(lease);
                state = "rules_absent_verified";
            }
            var receipt = new FirewallDispatchReceipt(
                request.ReceiptTransactionId,
                request.Operation,
                request.BanId,
                request.Leases.Select(x => x.RuleName).ToArray(),
                state,
                DateTimeOffset.UtcNow);
            // The receipt goes to a temporary file named with the process id, is flushed to disk,
            // then moved without overwrite, so a concurrent writer that got there first makes the
            // move throw.
            var tempPath = receiptPath + "." + Environment.ProcessId + ".tmp";
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(output, receipt);
                output.Flush(true);
            }
            File.Move(tempPath, receiptPath, overwrite: false);
        }
    }

    /// <summary>
    /// Same queue handling as the legacy overload, but each request's leases go to the coordinator
    /// together.
    /// </summary>
    internal static void ProcessRequests(GuardConfiguration config, FirewallShardCoordinator coordinator)
    {
        foreach (var path in Directory.EnumerateFiles(config.QueuePath, "*.ready")
                     .Order(StringComparer.Ordinal)
                     .Take(32))
        {
            FirewallDispatchRequest request;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length is < 1 or > 32 * 1024) throw new InvalidDataException("Protection request size rejected.");
                request = JsonSerializer.Deserialize<FirewallDispatchRequest>(input, new JsonSerializerOptions
                {
                    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                    RespectRequiredConstructorParameters = true
                }) ?? throw new InvalidDataException("Missing protection request.");
            }
            if (request.Operation is not ("apply" or "remove") || request.BanId == Guid.Empty ||
                request.ReceiptTransactionId == Guid.Empty || request.Leases.Length != 2 ||
                request.Leases.Select(x => x.RuleName).Distinct(StringComparer.Ordinal).Count() != 2 ||
                request.Leases.Any(x => x.BanId != request.BanId || x.InstallationId != config.InstallationId || x.Scope != config.Scope))
                throw new InvalidDataException("Protection request binding rejected.");
            foreach (var lease in request.Leases) lease.Validate();
            var receiptPath = Path.Combine(config.QueuePath, $"{request.BanId:D}.{request.Operation}.receipt");
            if (File.Exists(receiptPath)) continue;
            string state;
            if (request.Operation == "apply")
            {
                // Both leases are applied as one pair in a single call, with one state for the
                // pair.
                if (coordinator.Apply(
                        request.Leases,
                        candidate => candidate.InstallationId == config.InstallationId && candidate.Scope == config.Scope,
                        () => DateTimeOffset.UtcNow) != "local_rule_verified")
                {
                    throw new InvalidOperationException("Shard apply did not reach verified state.");
                }
                state = "local_rule_verified";
            }
            else
            {
                // Removal of the pair is requested in one call; an exception skips the receipt for
                // this request.
                coordinator.RequestRemoval(request.Leases);
                state = "rules_absent_verified";
            }
            var receipt = new FirewallDispatchReceipt(
                request.ReceiptTransactionId,
                request.Operation,
                request.BanId,
                request.Leases.Select(x => x.RuleName).ToArray(),
                state,
                DateTimeOffset.UtcNow);
            var tempPath = receiptPath + "." + Environment.ProcessId + ".tmp";
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(output, receipt);
                output.Flush(true);
            }
            File.Move(tempPath, receiptPath, overwrite: false);
        }
    }

    /// <summary>
    /// The queue directory must be an existing, fully qualified directory that is not a reparse
    /// point, with an approved owner and allow entries only for approved identities.
    /// </summary>
    internal static void ValidateControlDirectory(string path)
    {
        if (!System.IO.Path.IsPathFullyQualified(path) || !Directory.Exists(path) ||
            (File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Protection queue path rejected.");
        // S-1-5-18 is LocalSystem and S-1-5-32-544 is the Administrators group. The third entry is
        // the service SID for LanlatoStore.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S-1-5-18",
            "S-1-5-32-544",
            PipePeerIdentity.ServiceSid("LanlatoStore")
        };
        var acl = new System.IO.DirectoryInfo(path).GetAccessControl(
            System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner);
        // The owner may be LocalSystem or Administrators only; the service SID may hold access but
        // not ownership.
        if (acl.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) is not { } owner ||
            owner.Value is not ("S-1-5-18" or "S-1-5-32-544"))
            throw new UnauthorizedAccessException("Protection queue owner rejected.");
        // Explicit and inherited rules are both checked; deny entries are ignored because they
        // grant nothing.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && !allowed.Contains(rule.IdentityReference.Value))
                throw new UnauthorizedAccessException("Protection queue ACL grants an unexpected identity.");
        }
    }
}
