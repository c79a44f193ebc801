/*
 * Tests how PortalAgentUpdate.Stage handles a downloaded update package. Build writes a zip that
 * holds one image per role, a manifest signed with a 3072-bit RSA publisher key, and that key's
 * SubjectPublicKeyInfo. It also builds the package record with the archive hash, size and
 * publisher thumbprint. Each fault name changes exactly one of these pieces. A clean package is
 * staged beside the install root and validates against the manifest; every fault must throw and
 * leave no staged directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Supervisor;

namespace Lanlato.Tests.Supervisor;

public sealed class AgentUpdateStagingTests : IDisposable
{
    /// <summary>
    /// Each role becomes an entry named bin/{role}.exe.
    /// </summary>
    private static readonly string[] Roles = ["supervisor", "core", "store", "collector", "transport", "mfa", "access-broker"];
    private readonly string root = Directory.CreateTempSubdirectory("lanlato-update-").FullName;
    private readonly RSA publisher = RSA.Create(3072);

    public void Dispose()
    {
        publisher.Dispose();
        Directory.Delete(root, true);
    }

    private string InstallParent => Path.Combine(root, "programs");

    /// <summary>
    /// Builds the zip a portal would serve and the package record the signed command carries, with
    /// one fault put in.
    /// </summary>
    private (string Archive, AgentV3UpdatePackage Package, AgentInstallManifest Manifest) Build(string fault)
    {
        // Each image holds different bytes, so swapping one file changes its hash.
        var files = Roles.ToDictionary(role => $"bin/{role}.exe", role => Encoding.UTF8.GetBytes("image of " + role));
        // file.Key[4..^4] removes "bin/" and ".exe", so "bin/core.exe" is recorded as role "core";
        // the install root is InstallParent/Lanlato with a trailing separator.
        var manifest = new AgentInstallManifest(1, "3.1.0", "", Path.Combine(InstallParent, "Lanlato") + Path.DirectorySeparatorChar,
            files.Select(file => new PackageFile(file.Key, Convert.ToHexString(SHA256.HashData(file.Value)), file.Value.Length,
                file.Key[4..^4])).ToArray(), ServiceIdentityPlan.Baseline.ToArray());
        var key = publisher.ExportSubjectPublicKeyInfo();
        // The thumbprint is lowercase hex SHA-256 of the publisher SPKI; the manifest and the
        // package record both carry this same value.
        var thumbprint = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
        // The thumbprint is set before signing, so the signature covers it.
        manifest = manifest with { PublisherThumbprint = thumbprint };
        using var otherSigner = RSA.Create(3072);
        // The "signature" fault signs with another key, while publisher.der still ships the real
        // key.
        var signed = PackageAuthenticity.SignForTest(JsonSerializer.SerializeToUtf8Bytes(manifest, AgentV3Wire.Json),
            fault == "signature" ? otherSigner : publisher);
        // The core image changes after its hash went into the signed manifest, so the zip no
        // longer matches that manifest.
        if (fault == "file") files["bin/core.exe"] = Encoding.UTF8.GetBytes("another image");

        var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        var archive = Path.Combine(work, "package.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // The manifest and the publisher key are zipped after the role images.
            foreach (var (name, bytes) in files.Append(new("manifest.json", signed)).Append(new("publisher.der", key)))
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }
        // The hash covers the finished zip, so only the "hash" fault makes the record disagree
        // with the archive.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))).ToLowerInvariant();
        // The "version" fault makes the record claim 3.2.0 while the signed manifest says 3.1.0.
        var package = new AgentV3UpdatePackage(fault == "version" ? "3.2.0" : "3.1.0",
            new Uri("https://portal.example.test/agent/3.1.0.zip"),
            fault == "hash" ? new string('0', 64) : hash, new FileInfo(archive).Length, thumbprint);
        package.EnsureValid();
        return (archive, package, manifest);
    }

    [Fact]
    public void ASignedPackageIsStagedBesideTheInstallRoot()
    {
        var (archive, package, manifest) = Build("none");

        var prepared = PortalAgentUpdate.Stage(archive, package);

        // The staged directory shares its parent with the install root.
        Assert.Equal(InstallParent, Path.GetDirectoryName(prepared.Directory));
        PackageStaging.ValidatePrepared(prepared, manifest);
        Assert.Equal("image of core", File.ReadAllText(Path.Combine(prepared.Directory, "bin", "core.exe")));
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("signature")]
    [InlineData("version")]
    [InlineData("file")]
    public void APackageThatIsNotTheSignedOneStagesNothing(string fault)
    {
        var (archive, package, _) = Build(fault);

        var error = Assert.ThrowsAny<Exception>(() => PortalAgentUpdate.Stage(archive, package));

        // A mismatch may be reported as bad data or as a refused publisher; both count.
        Assert.True(error is InvalidDataException or UnauthorizedAccessException, error.GetType().Name);
        // Passes if the parent was never created or holds no directories.
        Assert.True(!Directory.Exists(InstallParent) || !Directory.EnumerateDirectories(InstallParent).Any());
    }
}
