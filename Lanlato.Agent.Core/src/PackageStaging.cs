/*
 * Copies the files a manifest lists from a source directory into a fresh staging directory, and
 * later checks that the staging is unchanged. Prepare hashes each source file, copies it,
 * re-hashes the copy, then writes a ready marker whose hash goes into the returned
 * PreparedPackage. ValidatePrepared, which activation calls first, rebuilds the marker bytes from
 * that record and re-hashes every listed file. Abort deletes a staging directory only if it still
 * holds the marker.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

public sealed record PreparedPackage(
    string Directory,
    string PackageVersion,
    Guid TransactionId,
    string MarkerHash);

/// <summary>
/// Stages a hash-verified package in a new directory under the given staging
/// parent. This component never promotes a staged binary to the active root.
/// </summary>
public static class PackageStaging
{
    private const string MarkerName = ".lanlato3-ready";

    public static PreparedPackage Prepare(AgentInstallManifest manifest, string sourceRoot, string stagingParent)
    {
        InstallerContract.Validate(manifest);
        if (!Path.IsPathFullyQualified(sourceRoot) || !Directory.Exists(sourceRoot) ||
            !Path.IsPathFullyQualified(stagingParent) || !Directory.Exists(stagingParent))
            throw new ArgumentException("Existing absolute package directories required.");
        Guid transaction = Guid.NewGuid();
        // Each run gets its own directory named from a new transaction id, e.g. ".lanlato3-stage-"
        // plus 32 hex digits.
        string staging = Path.Combine(Path.GetFullPath(stagingParent), ".lanlato3-stage-" + transaction.ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (PackageFile file in manifest.Files)
            {
                string source = InstallerContract.ResolveUnderRoot(sourceRoot, file.RelativePath);
                // The source is checked before copying and the copy again after, so a change on
                // either side is caught.
                if (!File.Exists(source) || new FileInfo(source).Length != file.Length || !string.Equals(Hash(source), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Package source hash or length mismatch.");
                string target = InstallerContract.ResolveUnderRoot(staging, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // SequentialScan suits the single forward read; CreateNew on the target fails if
                // the file already exists, e.g. when two entries resolve to the same path.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.WriteThrough))
                {
                    input.CopyTo(output); output.Flush(true);
                }
                if (new FileInfo(target).Length != file.Length || !string.Equals(Hash(target), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Staged package verification failed.");
            }
            // The marker is written last, so its presence means every file was copied and
            // verified; its tag line differs from the activation marker's.
            byte[] marker = Encoding.UTF8.GetBytes($"Lanlato3-stage-v1\n{transaction:D}\n{manifest.PackageVersion}\n");
            string markerHash = Convert.ToHexString(SHA256.HashData(marker));
            using (var output = new FileStream(Path.Combine(staging, MarkerName), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            { output.Write(marker); output.Flush(true); }
            return new PreparedPackage(staging, manifest.PackageVersion, transaction, markerHash);
        }
        catch
        {
            // Any failure removes the partial staging directory before the exception is rethrown.
            TryDeleteOwned(staging);
            throw;
        }
    }

    public static void ValidatePrepared(PreparedPackage prepared, AgentInstallManifest manifest)
    {
        InstallerContract.Validate(manifest);
        // The version must parse as a Version and equal the manifest's version exactly, compared
        // as strings.
        if (!Path.IsPathFullyQualified(prepared.Directory) || prepared.TransactionId == Guid.Empty ||
            !Version.TryParse(prepared.PackageVersion, out _) || prepared.PackageVersion != manifest.PackageVersion)
            throw new InvalidDataException("Prepared package identity mismatch.");
        string marker = Path.Combine(prepared.Directory, MarkerName);
        if (!File.Exists(marker)) throw new InvalidDataException("Prepared package marker missing.");
        byte[] bytes = File.ReadAllBytes(marker);
        byte[] expected = Encoding.UTF8.GetBytes($"Lanlato3-stage-v1\n{prepared.TransactionId:D}\n{prepared.PackageVersion}\n");
        // The marker must match byte for byte and also hash to the value recorded at staging time.
        if (!CryptographicOperations.FixedTimeEquals(bytes, expected) ||
            !string.Equals(prepared.MarkerHash, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Prepared package marker invalid.");
        // Every listed file is re-hashed in full on each validation.
        foreach (PackageFile file in manifest.Files)
        {
            string path = InstallerContract.ResolveUnderRoot(prepared.Directory, file.RelativePath);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Length ||
                !string.Equals(Hash(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Prepared package file changed.");
        }
    }

    public static void Abort(PreparedPackage prepared)
    {
        // A relative or already-missing path is a silent no-op; a directory without the marker
        // throws instead of being deleted.
        if (!Path.IsPathFullyQualified(prepared.Directory) || !Directory.Exists(prepared.Directory)) return;
        if (!File.Exists(Path.Combine(prepared.Directory, MarkerName)))
            throw new InvalidDataException("Refusing to delete unowned staging directory.");
        TryDeleteOwned(prepared.Directory);
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Performs no ownership check itself: Abort checks the marker first, and Prepare only passes
    /// the directory it just created.
    /// </summary>
    private static void TryDeleteOwned(string directory)
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }
}
