using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;

namespace Lanlato.Agent.Supervisor;

/// <summary>
/// Record equality compares TrustRoots by array reference, not by element contents.
/// </summary>
internal sealed record SupervisorWindowsUpdateConfig(
    StoreBinding Binding,
    long AgentEpoch,
    AgentV3PinnedRoot[] TrustRoots);

/// <summary>
/// Carries out a verified agent.update.install command as far as a staged package. The package is
/// a zip holding manifest.json (the signed AgentInstallManifest, snake_case) and publisher.der (the
/// publisher's RSA-3072 SubjectPublicKeyInfo), beside the files the manifest lists. The command
/// key signs the package's size, hash and publisher thumbprint; the thumbprint is the SHA-256 of
/// publisher.der, so the publisher key is trusted through the command and nothing else.
/// Activation is not done here: PackageActivation swaps the whole install root, which holds this
/// running service.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PortalAgentUpdate
{
    private const string ManifestName = "manifest.json", PublisherKeyName = "publisher.der";

    public static async Task<AgentV3UpdateProgress> SubmitAsync(
        AgentV3VerifiedCommand command, AgentV3Credentials credentials, CancellationToken cancellation)
    {
        var package = command.AgentUpdate ?? throw new InvalidDataException("Agent update package is missing.");
        package.EnsureValid();
        // A random name, so no directory another account made in advance can be reused.
        var work = Directory.CreateTempSubdirectory("lanlato3-update-").FullName;
        try
        {
            var archive = Path.Combine(work, "package.zip");
            try { await DownloadAsync(package, credentials, archive, cancellation); }
            catch (HttpRequestException)
            {
                return new AgentV3UpdateProgress("failed", DateTimeOffset.UtcNow, "E_AGENT_UPDATE_DOWNLOAD_FAILED");
            }
            try { Stage(archive, package); }
            // A package without its manifest or key, with an entry that cannot be extracted, or with
            // a manifest that names bad paths, is refused like a badly signed one.
            catch (Exception exception) when (exception is InvalidDataException or UnauthorizedAccessException or
                JsonException or CryptographicException or ArgumentException or IOException)
            {
                return new AgentV3UpdateProgress("rejected", DateTimeOffset.UtcNow, "E_AGENT_UPDATE_PACKAGE_REJECTED");
            }
            return new AgentV3UpdateProgress("staged", DateTimeOffset.UtcNow);
        }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// The access token goes only to the portal that issued it; a package elsewhere is fetched
    /// without it. At most SizeBytes + 1 bytes are read, enough for Stage to see an overrun.
    /// </summary>
    private static async Task DownloadAsync(
        AgentV3UpdatePackage package, AgentV3Credentials credentials, string archive, CancellationToken cancellation)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
        if (Uri.Compare(package.Url, credentials.ApiBaseUrl, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellation);
        await using var target = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        for (long total = 0; total <= package.SizeBytes;)
        {
            var read = await source.ReadAsync(buffer, cancellation);
            if (read == 0) break;
            await target.WriteAsync(buffer.AsMemory(0, read), cancellation);
            total += read;
        }
    }

    /// <summary>
    /// Checks the downloaded archive against the command, the manifest against its publisher, and
    /// stages the manifest's files beside the install root, where PackageActivation puts its next
    /// and backup trees. Extraction goes next to the archive.
    /// </summary>
    internal static PreparedPackage Stage(string archive, AgentV3UpdatePackage package)
    {
        using (var stream = File.OpenRead(archive))
            if (stream.Length != package.SizeBytes ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(stream)), package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Agent update package hash or size mismatch.");
        var source = Path.Combine(Path.GetDirectoryName(archive)!, "source");
        // Entries that would land outside source throw.
        ZipFile.ExtractToDirectory(archive, source);
        var publisherKey = File.ReadAllBytes(Path.Combine(source, PublisherKeyName));
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(publisherKey)), package.PublisherThumbprint,
                StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Agent update publisher key is not the signed one.");
        using var publisher = RSA.Create();
        publisher.ImportSubjectPublicKeyInfo(publisherKey, out _);
        var signed = File.ReadAllBytes(Path.Combine(source, ManifestName));
        PackageAuthenticity.VerifyManifest(signed, publisher, package.PublisherThumbprint);
        var manifest = JsonSerializer.Deserialize<AgentInstallManifest>(
                CommandSignature.CanonicalizeWithout(signed, "signature", 65_536), AgentV3Wire.Json)
            ?? throw new InvalidDataException("Agent update manifest is missing.");
        if (manifest.PackageVersion != package.Version)
            throw new InvalidDataException("Agent update manifest version is not the signed one.");
        var installRoot = Path.GetFullPath(manifest.InstallRoot).TrimEnd(Path.DirectorySeparatorChar);
        var stagingParent = Path.GetDirectoryName(installRoot) ?? throw new InvalidDataException("Install root has no parent.");
        Directory.CreateDirectory(stagingParent);
        return PackageStaging.Prepare(manifest, source, stagingParent);
    }
}
