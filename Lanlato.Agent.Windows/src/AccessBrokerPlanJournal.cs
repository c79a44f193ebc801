/*
 * Persists at most one prepared WFP broker plan in a single file, encrypted with machine-scope
 * DPAPI and fixed entropy. SavePrepared refuses to replace a different unresolved plan. It stages
 * the encrypted bytes in a per-process temporary file and moves that into place without overwrite.
 * ReadPrepared decrypts the file, parses it strictly and checks the plan's identity and filter
 * shape. ClearExact deletes the file only when it holds an equal plan, comparing serialized bytes.
 */
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

/// <summary>
/// SchemaVersion is written as 1, and ReadPrepared accepts no other value.
/// </summary>
public sealed record AccessBrokerPlanJournalDocument(int SchemaVersion, AccessWfpBrokerPlan Plan);

/// <summary>
/// Durably records the deterministic WFP plan before any filter is armed.
/// The payload is DPAPI-protected, exactly bounded and written with write-through semantics.
/// Startup must recover or remove an unresolved entry before accepting a new filter pair.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccessBrokerPlanJournal : IAccessBrokerPlanJournal
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes, applied to the plaintext before encryption and to the file on read.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    // Domain separation protects against replaying another Lanlato protected payload through this file.
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("Lanlato3.AccessBroker.PlanJournal.v1"));
    /// <summary>
    /// Normalized absolute path. The temporary stage is created beside it.
    /// </summary>
    private readonly string fullPath;

    public AccessBrokerPlanJournal(string path)
    {
        // Relative paths are refused, so the location does not depend on the working directory.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Access broker journal path must be absolute.", nameof(path));
        }
        fullPath = Path.GetFullPath(path);
    }

    public void SavePrepared(AccessWfpBrokerPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Saving an equal plan again does nothing. A differing plan throws IOException, and a file
        // ReadPrepared rejects throws from ReadPrepared.
        if (File.Exists(fullPath))
        {
            var existing = ReadPrepared();
            if (existing is not null && PlanEquals(existing, plan))
            {
                return;
            }
            throw new IOException("An unresolved Access broker plan already exists.");
        }
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(
            new AccessBrokerPlanJournalDocument(1, plan),
            IpcSession.JsonOptions);
        if (plaintext.Length is < 1 or > MaximumBytes)
        {
            throw new InvalidDataException("Access broker journal size rejected.");
        }
        // Machine scope ties the file to this computer rather than to one user account. The
        // plaintext is zeroed right after encryption.
        byte[] protectedBytes = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
        CryptographicOperations.ZeroMemory(plaintext);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // A unique stage plus an exclusive no-clobber move prevents concurrent starts from
        // promoting a second plan over an existing authority fence or racing on one temp file.
        string temporary = fullPath + "." + Environment.ProcessId + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // Flushing to disk before the move means the renamed file already holds the whole
                // encrypted payload.
                stream.Flush(flushToDisk: true);
            }
            // CreateNew plus Move without overwrite atomically promotes only if another process has
            // not won the race.
            File.Move(temporary, fullPath, overwrite: false);
        }
        finally
        {
            // Zeroes the encrypted buffer and deletes the stage whenever the move did not happen,
            // for example when another process created the journal first.
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public AccessWfpBrokerPlan? ReadPrepared()
    {
        if (!File.Exists(fullPath))
        {
            return null;
        }
        byte[] protectedBytes = File.ReadAllBytes(fullPath);
        // Files shorter than 32 bytes or larger than the cap are rejected before decryption is
        // attempted.
        if (protectedBytes.Length is < 32 or > MaximumBytes)
        {
            throw new InvalidDataException("Access broker journal bounds rejected.");
        }
        byte[] plaintext = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        try
        {
            // StrictJson parses the decrypted bytes under the same size cap before typed
            // deserialization.
            using var strictJson = StrictJson.ParseObject(plaintext, MaximumBytes);
            var document = JsonSerializer.Deserialize<AccessBrokerPlanJournalDocument>(
                strictJson,
                IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Access broker journal missing.");
            // Beyond schema 1 and non-empty IDs, the plan needs the expected ownership-tag prefix,
            // a persistent block filter and a non-persistent permit filter. A null filter fails
            // the property pattern too.
            if (document.SchemaVersion != 1
                || document.Plan.LeaseId == Guid.Empty
                || document.Plan.GrantId == Guid.Empty
                || document.Plan.ResourceId == Guid.Empty
                || document.Plan.WindowsSessionId <= 0
                || !document.Plan.OwnershipTag.StartsWith("Lanlato3/access-wfp/v1/", StringComparison.Ordinal)
                || document.Plan.BlockFilter is not
                {
                    Action: AccessWfpAction.Block,
                    Persistent: true,
                }
                || document.Plan.PermitFilter is not
                {
                    Action: AccessWfpAction.Permit,
                    Persistent: false,
                })
            {
                throw new InvalidDataException("Access broker journal identity rejected.");
            }
            return document.Plan;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Access broker journal shape rejected.", error);
        }
        finally
        {
            // Both buffers are zeroed whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public void ClearExact(AccessWfpBrokerPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var existing = ReadPrepared();
        // No file means nothing to clear, and a different plan is never deleted.
        if (existing is null)
        {
            return;
        }
        if (!PlanEquals(existing, plan))
        {
            throw new InvalidDataException("Access broker journal clear identity mismatch.");
        }
        File.Delete(fullPath);
        // A second existence check turns a deletion that silently did not happen into IOException.
        if (File.Exists(fullPath))
        {
            throw new IOException("Access broker journal clear failed.");
        }
    }

    /// <summary>
    /// Both sides use IpcSession's serializer options, so plans are equal exactly when their
    /// serialized JSON bytes match.
    /// </summary>
    private static bool PlanEquals(AccessWfpBrokerPlan left, AccessWfpBrokerPlan right)
        => JsonSerializer.SerializeToUtf8Bytes(left, IpcSession.JsonOptions)
            .AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(right, IpcSession.JsonOptions));
}
