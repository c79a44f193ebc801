/*
 * Reads a JSON transport configuration from disk, rejects anything outside strict limits, and
 * prepares the directories it names before returning the record. Load opens the file read-only,
 * bounds its size and deserializes it strictly. It then runs its checks in order: API endpoint and
 * pins, named-pipe peers, dependent feature flags, Access provisioning fields, and required
 * absolute paths. Each failed check throws, so a returned configuration has passed all of them.
 * Only after validation does it create the heartbeat and state directories and require the spool
 * directory to exist already.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

/// <summary>
/// Constructor parameters map directly to JSON properties. Parameters without defaults are
/// required, and the optional ones fall back to the listed defaults, such as RDP on TCP 3389 and
/// collection turned on.
/// </summary>
internal sealed record TransportConfiguration(
    string HeartbeatPath,
    string StatePath,
    string BootstrapCredentialPath,
    string SpoolPath,
    Uri ApiBaseUrl,
    Guid InstallationId,
    string[] CertificateSha256,
    AgentV3PinnedRoot[] TrustRoots,
    ExpectedPipePeer? MfaPeer = null,
    ExpectedPipePeer? SupervisorPeer = null,
    ExpectedPipePeer? StorePeer = null,
    bool AccessEnforcementEnabled = false,
    bool AccessRelayEnabled = false,
    string? AccessWireGuardIdentityPath = null,
    string? AccessConfigurationPath = null,
    string? AccessTunnelName = null,
    string? AccessWgExecutablePath = null,
    string? AccessWgExecutableSha256 = null,
    int AccessWireGuardListenPort = 0,
    int AccessRdpTcpPort = 3389,
    bool AccessRdpUdpEnabled = false,
    bool CollectorEnabled = true,
    bool WindowsUpdateInstallEnabled = false,
    DateTimeOffset? CollectionNotBeforeUtc = null)
{
    [SupportedOSPlatform("windows")]
    public static TransportConfiguration Load(string path)
    {
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Size is checked before parsing, so an empty file or one over 16,384 bytes fails without
        // reaching the JSON reader.
        if (stream.Length is < 1 or > 16_384)
        {
            throw new InvalidDataException(
                "Invalid transport configuration.");
        }
        // Unknown JSON properties and missing required constructor parameters both make
        // deserialization throw, so a misspelled key is an error rather than silently ignored. A
        // literal null document is caught by the fallback throw.
        TransportConfiguration configuration = JsonSerializer.Deserialize<TransportConfiguration>(
            stream,
            new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true
            })
            ?? throw new InvalidDataException("Missing transport configuration.");
        // The endpoint must be HTTPS with no query or fragment, and its path must end in
        // /v3/agent, with trailing slashes trimmed first. For example, /api/v3/agent/ becomes
        // /api/v3/agent and passes, while /v3/agent/extra fails. Up to four pins are allowed, each
        // 64 hex characters of either case, and an empty pin list is accepted. Trust roots must
        // number two to four.
        if (configuration.ApiBaseUrl.Scheme != Uri.UriSchemeHttps
            || configuration.ApiBaseUrl.Query.Length != 0
            || configuration.ApiBaseUrl.Fragment.Length != 0
            || !configuration.ApiBaseUrl.AbsolutePath.TrimEnd('/').EndsWith(
                "/v3/agent",
                StringComparison.Ordinal)
            || configuration.InstallationId == Guid.Empty
            || configuration.CertificateSha256.Length > 4
            || configuration.CertificateSha256.Any(static value =>
                value.Length != 64 || value.Any(static c => !Uri.IsHexDigit(c)))
            || configuration.TrustRoots.Length is < 2 or > 4)
        {
            throw new InvalidDataException("Transport endpoint, identity, or optional pin rejected.");
        }
        // The MFA and Supervisor peers only need a fully qualified image path and a SID carrying
        // the S-1-5-80- service SID prefix.
        if (configuration.MfaPeer is not null && (
            !Path.IsPathFullyQualified(configuration.MfaPeer.ImagePath)
            || !configuration.MfaPeer.ServiceSid.StartsWith(
                "S-1-5-80-", StringComparison.Ordinal)))
            throw new InvalidDataException("MFA service peer identity rejected.");
        if (configuration.SupervisorPeer is not null && (
            !Path.IsPathFullyQualified(configuration.SupervisorPeer.ImagePath)
            || !configuration.SupervisorPeer.ServiceSid.StartsWith(
                "S-1-5-80-", StringComparison.Ordinal)))
            throw new InvalidDataException("Supervisor service peer identity rejected.");
        // Update installation depends on a Supervisor peer that has already passed the check
        // above.
        if (configuration.WindowsUpdateInstallEnabled
            && configuration.SupervisorPeer is null)
            throw new InvalidDataException("Windows Update installation requires the Supervisor peer.");
        // The Store peer is stricter: its SID must equal the one derived from the LanlatoStore
        // service name, not just share the prefix.
        if (configuration.StorePeer is not null && (
            !Path.IsPathFullyQualified(configuration.StorePeer.ImagePath)
            || !string.Equals(
                configuration.StorePeer.ServiceSid,
                PipePeerIdentity.ServiceSid("LanlatoStore"),
                StringComparison.Ordinal)))
            throw new InvalidDataException("Store service peer identity rejected.");
        // Access enforcement needs the exact Store peer checked above before its own fields are
        // examined.
        if (configuration.AccessEnforcementEnabled && configuration.StorePeer is null)
            throw new InvalidDataException(
                "Access enforcement requires an exact Store peer.");
        // Checked only when enforcement is on. With AccessTunnelName "alpha", the configuration
        // file name must be exactly alpha.conf.dpapi. The listen port must be 1024–65535 and the
        // RDP port 1–65535, so the default listen port of 0 fails here.
        if (configuration.AccessEnforcementEnabled
            && (!Absolute(configuration.AccessWireGuardIdentityPath)
                || !Absolute(configuration.AccessConfigurationPath)
                || !Absolute(configuration.AccessWgExecutablePath)
                || !Hash(configuration.AccessWgExecutableSha256)
                || !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(
                    configuration.AccessTunnelName)
                || !string.Equals(
                    Path.GetFileName(configuration.AccessConfigurationPath),
                    configuration.AccessTunnelName + ".conf.dpapi",
                    StringComparison.Ordinal)
                || configuration.AccessWireGuardListenPort is < 1_024 or > 65_535
                || configuration.AccessRdpTcpPort is < 1 or > 65_535))
        {
            throw new InvalidDataException(
                "Access server provisioning configuration rejected.");
        }
        // Relay is allowed only on top of enforcement, which by this point has passed all its
        // provisioning checks.
        if (configuration.AccessRelayEnabled
            && !configuration.AccessEnforcementEnabled)
            throw new InvalidDataException(
                "Access relay requires Access enforcement.");
        // These four paths are required whatever the feature flags are, and every one must be
        // fully qualified.
        foreach (string required in new[]
        {
            configuration.HeartbeatPath,
            configuration.StatePath,
            configuration.BootstrapCredentialPath,
            configuration.SpoolPath
        })
        {
            if (!Path.IsPathFullyQualified(required))
            {
                throw new InvalidDataException("Transport path must be absolute.");
            }
        }
        // Heartbeat and state parent directories are created on demand. The spool is not created,
        // so a missing spool stops loading.
        Directory.CreateDirectory(
            Path.GetDirectoryName(configuration.HeartbeatPath)!);
        Directory.CreateDirectory(
            Path.GetDirectoryName(configuration.StatePath)!);
        if (!Directory.Exists(configuration.SpoolPath))
        {
            throw new DirectoryNotFoundException("Transport spool is not provisioned.");
        }
        return configuration;
    }

    /// <summary>
    /// Null and empty count as not absolute.
    /// </summary>
    private static bool Absolute(string? value)
        => !string.IsNullOrEmpty(value) && Path.IsPathFullyQualified(value);

    /// <summary>
    /// Requires exactly 64 hex characters of either case; null fails.
    /// </summary>
    private static bool Hash(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
