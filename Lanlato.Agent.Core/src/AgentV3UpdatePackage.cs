namespace Lanlato.Agent.Core;

/// <summary>
/// The package named by a signed agent.update.install command (payload member "package"). The
/// command signature covers these fields, so the download is bound by its size and SHA-256, and
/// the manifest inside it must name PublisherThumbprint (PackageAuthenticity.VerifyManifest).
/// Wire names are snake_case: version, url, sha256, size_bytes, publisher_thumbprint.
/// </summary>
public sealed record AgentV3UpdatePackage(
    string Version,
    Uri Url,
    string Sha256,
    long SizeBytes,
    string PublisherThumbprint)
{
    /// <summary>Largest package accepted: 512 MiB, the largest single file InstallerContract admits.</summary>
    public const long MaximumSizeBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Version must parse and be at least 3.0 (as InstallerContract requires); the URL must be
    /// absolute https without user information or fragment; the hash and thumbprint must be 64 hex
    /// digits; the size 1 byte to 512 MiB.
    /// </summary>
    public void EnsureValid()
    {
        if (Version is null || Version.Length > 64 || !System.Version.TryParse(Version, out var version) ||
            version < new System.Version(3, 0) ||
            Url is null || !Url.IsAbsoluteUri || Url.Scheme != Uri.UriSchemeHttps ||
            Url.UserInfo.Length != 0 || Url.Fragment.Length != 0 || Url.OriginalString.Length > 2048 ||
            !InstallerContract.IsHex(Sha256, 64) || !InstallerContract.IsHex(PublisherThumbprint, 64) ||
            SizeBytes is < 1 or > MaximumSizeBytes)
            throw new InvalidDataException("Agent update package rejected.");
    }
}

/// <summary>
/// State of an agent update request as answered to the caller: Status (for example "rejected"),
/// when it was observed, and an error code when one applies.
/// </summary>
public sealed record AgentV3UpdateProgress(
    string Status,
    DateTimeOffset ObservedAt,
    string? ErrorCode = null);
