/*
 * Installs a staged package as the live directory and can undo that install. Activate first has
 * PackageStaging.ValidatePrepared recheck the staged files. It then copies the manifest's files
 * into a new sibling directory, writes an active marker there, swaps directories by renaming, and
 * returns a receipt. Rollback takes that receipt, confirms the live marker still holds the bytes
 * the receipt describes, and swaps the backup back in. The marker file is what both sides check:
 * Activate only replaces a directory that carries it, and Rollback only removes one whose marker
 * matches.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

public sealed record ActivationReceipt(
    Guid TransactionId,
    string Destination,
    string Backup,
    string PackageVersion,
    string ActiveMarkerHash);

/// <summary>
/// Activates a previously verified package directory. The package is copied
/// into a sibling directory, the old destination is renamed to a backup and the
/// new directory is renamed into place; no file-by-file mutation of the active
/// root occurs.
/// </summary>
public static class PackageActivation
{
    private const string ActiveMarker = ".lanlato3-active";

    public static ActivationReceipt Activate(PreparedPackage prepared, AgentInstallManifest manifest, string destination)
    {
        PackageStaging.ValidatePrepared(prepared, manifest);
        if (!Path.IsPathFullyQualified(destination)) throw new ArgumentException("Absolute destination required.");
        // Trailing separators are trimmed so the suffixes added below form sibling names:
        // "/opt/agent/" becomes "/opt/agent", giving "/opt/agent.next-" plus 32 hex digits beside
        // it rather than inside it.
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        string? parent = Directory.GetParent(destination)?.FullName;
        if (parent is null) throw new ArgumentException("Destination parent required.");
        Directory.CreateDirectory(parent);
        // An existing destination is refused unless it carries the active marker, so only a
        // directory holding that file can be replaced.
        if (Directory.Exists(destination) && !File.Exists(Path.Combine(destination, ActiveMarker)))
            throw new UnauthorizedAccessException("Existing non-Lanlato destination is never overwritten.");
        Guid tx = Guid.NewGuid();
        string next = destination + ".next-" + tx.ToString("N");
        string backup = destination + ".backup-" + tx.ToString("N");
        try
        {
            CopyTree(prepared.Directory, next, manifest);
            // Rollback rebuilds these exact bytes from the receipt, so the format must match
            // there: a tag line, the hyphenated transaction id and the version, each ending in a
            // newline.
            byte[] marker = Encoding.UTF8.GetBytes($"Lanlato3-active-v1\n{tx:D}\n{manifest.PackageVersion}\n");
            WriteMarker(Path.Combine(next, ActiveMarker), marker);
            // On a first install nothing is renamed, yet the receipt still names the backup path,
            // so a later Rollback stops because that directory does not exist.
            if (Directory.Exists(destination)) Directory.Move(destination, backup);
            Directory.Move(next, destination);
            return new ActivationReceipt(tx, destination, backup, manifest.PackageVersion,
                Convert.ToHexString(SHA256.HashData(marker)));
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one that
            // propagates.
            try { if (Directory.Exists(next)) Directory.Delete(next, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Covers a failure after the old tree was renamed away but before the new one took its
            // place.
            if (!Directory.Exists(destination) && Directory.Exists(backup)) Directory.Move(backup, destination);
            throw;
        }
    }

    public static void Rollback(ActivationReceipt receipt)
    {
        if (receipt.TransactionId == Guid.Empty ||
            !Path.IsPathFullyQualified(receipt.Destination) || !Path.IsPathFullyQualified(receipt.Backup))
            throw new InvalidDataException("Activation receipt invalid.");
        string destination = Path.GetFullPath(receipt.Destination).TrimEnd(Path.DirectorySeparatorChar);
        string backup = Path.GetFullPath(receipt.Backup).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(backup) || !Directory.Exists(destination))
            throw new InvalidDataException("Activation backup unavailable.");
        string marker = Path.Combine(destination, ActiveMarker);
        if (!File.Exists(marker)) throw new UnauthorizedAccessException("Current destination is not Lanlato-owned.");
        byte[] bytes = File.ReadAllBytes(marker);
        byte[] expected = Encoding.UTF8.GetBytes($"Lanlato3-active-v1\n{receipt.TransactionId:D}\n{receipt.PackageVersion}\n");
        if (!CryptographicOperations.FixedTimeEquals(bytes, expected) ||
            !string.Equals(receipt.ActiveMarkerHash, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Activation marker does not match receipt.");
        // The live tree is renamed aside rather than deleted, so it can be moved back if restoring
        // the backup fails.
        string failed = destination + ".rollback-" + Guid.NewGuid().ToString("N");
        Directory.Move(destination, failed);
        try
        {
            Directory.Move(backup, destination);
            Directory.Delete(failed, true);
        }
        catch
        {
            // If only the final delete fails, the backup is already live, so nothing is moved and
            // the exception still propagates.
            if (!Directory.Exists(destination) && Directory.Exists(failed)) Directory.Move(failed, destination);
            throw;
        }
    }

    /// <summary>
    /// Copies only the files listed in the manifest, so the staging ready marker and any unlisted
    /// files stay behind. Each copy is length-checked and re-hashed after its data is flushed to
    /// disk.
    /// </summary>
    private static void CopyTree(string source, string destination, AgentInstallManifest manifest)
    {
        Directory.CreateDirectory(destination);
        foreach (PackageFile file in manifest.Files)
        {
            string src = InstallerContract.ResolveUnderRoot(source, file.RelativePath);
            string dst = InstallerContract.ResolveUnderRoot(destination, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using (var input = File.OpenRead(src))
            using (var output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.WriteThrough))
            { input.CopyTo(output); output.Flush(true); }
            if (new FileInfo(dst).Length != file.Length || !string.Equals(Hash(dst), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Activation copy verification failed.");
        }
    }
    private static void WriteMarker(string path, byte[] payload)
    {
        // CreateNew makes the write fail if a marker already exists at the path.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        output.Write(payload); output.Flush(true);
    }
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
