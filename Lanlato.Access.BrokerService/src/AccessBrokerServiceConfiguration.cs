/*
 * Loads the Windows-only Access broker configuration from a JSON file, validates it, and builds
 * the WireGuard tunnel lifecycles and tools that it selects. Load reads a file of at most 65536
 * bytes, parses it strictly and deserializes it with unknown members rejected. It then applies
 * rules that span several fields: identity bindings, fixed file names, and the requirements of the
 * client-tunnel, server-enforcement and user-isolation roles. The factory methods choose either
 * the embedded WireGuard runtime or external wg.exe and wireguard.exe pinned by SHA-256. Both stop
 * methods require the LanlatoAccessBroker service to be stopped before they uninstall tunnels.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.BrokerService;

/// <summary>
/// Positional parameters map to JSON properties. The eight without defaults must be present because
/// RespectRequiredConstructorParameters is set, and the rest take their defaults when absent.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record AccessBrokerServiceConfiguration(
    Guid InstallationId,
    string OwnerSid,
    string HeartbeatPath,
    string JournalPath,
    ExpectedPipePeer CorePeer,
    string ClientImagePath,
    string WindowsDirectory,
    bool Enabled,
    bool ClientTunnelEnabled = false,
    string? PortalOrigin = null,
    string? AccessTunnelName = null,
    int AccessWireGuardListenPort = 0,
    string? AccessWgExecutablePath = null,
    string? AccessWgExecutableSha256 = null,
    string? AccessWireGuardExecutablePath = null,
    string? AccessWireGuardExecutableSha256 = null,
    string? AccessWireGuardConfigurationPath = null,
    bool LegacyCoreAuthorityEnabled = true,
    bool ServerEnforcementEnabled = false,
    bool UserIsolationEnabled = false,
    bool LeaseRenewalEnabled = false,
    bool ClientRoleInstalled = true,
    bool ClientEmbeddedWireGuard = false,
    bool ServerEmbeddedWireGuard = false)
{
    /// <summary>
    /// Returns a configuration only after every rule below passes, and throws InvalidDataException
    /// at the first rule that fails. FileShare.Read lets other readers open the file while it is
    /// read.
    /// </summary>
    public static AccessBrokerServiceConfiguration Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects empty files and files over 65536 bytes, which also keeps the cast to int below
        // in range.
        if (stream.Length is < 1 or > 65536) throw new InvalidDataException("Invalid Access broker configuration size.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        using var document = StrictJson.ParseObject(bytes, 65536);
        // An unknown property or a missing required parameter makes deserialization throw, and a
        // literal JSON null becomes the "Missing" exception.
        var configuration = System.Text.Json.JsonSerializer.Deserialize<AccessBrokerServiceConfiguration>(document, new System.Text.Json.JsonSerializerOptions
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        }) ?? throw new InvalidDataException("Missing Access broker configuration.");
        // OwnerSid must equal the SID computed for the LanlatoAccessBroker service. The client
        // image name is compared ignoring case, but the journal file name must match
        // "active-plan.dpapi" exactly.
        if (configuration.InstallationId == Guid.Empty
            || !string.Equals(configuration.OwnerSid, PipePeerIdentity.ServiceSid("LanlatoAccessBroker"), StringComparison.Ordinal)
            || !Absolute(configuration.HeartbeatPath)
            || !Absolute(configuration.JournalPath)
            || !Absolute(configuration.ClientImagePath)
            || !Absolute(configuration.WindowsDirectory)
            || !string.Equals(Path.GetFileName(configuration.ClientImagePath), "Lanlato.Access.Client.exe", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(configuration.JournalPath), "active-plan.dpapi", StringComparison.Ordinal))
            throw new InvalidDataException("Access broker configuration binding rejected.");
        // CorePeer is inspected only when legacy Core authority is on; otherwise its contents are
        // not checked.
        if (configuration.LegacyCoreAuthorityEnabled && (!Absolute(configuration.CorePeer.ImagePath)
            || !string.Equals(configuration.CorePeer.ServiceSid, PipePeerIdentity.ServiceSid("LanlatoCore"), StringComparison.Ordinal)))
            throw new InvalidDataException("Access broker Core authority binding rejected.");
        if (configuration.ClientTunnelEnabled)
        {
            Uri? portalUri;
            // The portal origin must be an absolute https URI with path "/" and no user info,
            // query or fragment, so a root address passes while one with a path segment or a "?"
            // part fails. A null origin fails TryCreate.
            if (!configuration.ClientRoleInstalled || !configuration.Enabled || !Uri.TryCreate(configuration.PortalOrigin, UriKind.Absolute, out portalUri)
                || portalUri.Scheme != Uri.UriSchemeHttps || portalUri.AbsolutePath != "/" || !string.IsNullOrEmpty(portalUri.UserInfo)
                || !string.IsNullOrEmpty(portalUri.Query) || !string.IsNullOrEmpty(portalUri.Fragment)
                || !ValidClientWireGuard(configuration))
                throw new InvalidDataException("Access client tunnel configuration rejected.");
        }
        // Server enforcement needs Enabled and legacy Core authority. With an embedded server the
        // tunnel name and configuration path must match the fixed host values computed from
        // InstallationId.
        if (configuration.ServerEnforcementEnabled &&
            (!configuration.Enabled || !configuration.LegacyCoreAuthorityEnabled ||
             !(configuration.ServerEmbeddedWireGuard ? ValidEmbeddedServer(configuration) : ValidWireGuard(configuration))))
            throw new InvalidDataException("Access server enforcement configuration rejected.");
        if (configuration.UserIsolationEnabled && (!configuration.ClientRoleInstalled || !ValidClientWireGuard(configuration)))
            throw new InvalidDataException("Per-user isolation requires an installed client and valid WireGuard configuration.");
        // The embedded runtime is loaded here only for its checks, and the result is discarded, so
        // any exception it raises propagates out of Load.
        if ((configuration.ClientEmbeddedWireGuard && configuration.ClientRoleInstalled) ||
            (configuration.ServerEmbeddedWireGuard && configuration.ServerEnforcementEnabled)) _ = EmbeddedWireGuardRuntime.Load();
        // Combined client and server roles need per-user client tunnels, and the host tunnel must
        // not use the "LanlatoAccess-" prefix. AccessTunnelName was already checked by the server
        // rule above.
        if (configuration.ServerEnforcementEnabled && configuration.ClientTunnelEnabled && (!configuration.UserIsolationEnabled ||
            configuration.AccessTunnelName!.StartsWith("LanlatoAccess-", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Combined access requires isolated client tunnels and a separate host tunnel name.");
        return configuration;
    }

    /// <summary>
    /// With server enforcement, profiles live beside the journal and never take the server listen
    /// port; otherwise they live beside the client configuration and no port is reserved.
    /// </summary>
    public AccessClientUserProfiles CreateClientProfiles() => new(
        InstallationId,
        Path.Combine(Path.GetDirectoryName(ServerEnforcementEnabled ? JournalPath : AccessWireGuardConfigurationPath)!, "Profiles"),
        reservedHostPort: ServerEnforcementEnabled ? AccessWireGuardListenPort : 0);

    /// <summary>
    /// Without user isolation there is one tunnel described by the top-level fields. With
    /// isolation, each existing profile is uninstalled in turn, and a failure stops the loop and
    /// leaves later profiles in place. CancellationToken.None means these waits cannot be
    /// cancelled.
    /// </summary>
    public async Task StopClientTunnelsAsync()
    {
        if (!ClientTunnelEnabled || !ClientRoleInstalled) throw new InvalidOperationException("Active Access client configuration required.");
        // Compares the service status once, with no wait, so a service that is still stopping is
        // refused.
        using var brokerService = new System.ServiceProcess.ServiceController("LanlatoAccessBroker");
        if (brokerService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            throw new InvalidOperationException("Stop the Access broker before tunnel maintenance.");
        if (!UserIsolationEnabled)
        {
            await CreateClientLifecycle(AccessWireGuardConfigurationPath!, AccessTunnelName!).UninstallAndVerifyAsync(CancellationToken.None).ConfigureAwait(false);
            return;
        }
        var profiles = CreateClientProfiles();
        foreach (var profile in profiles.ReadExisting())
            await CreateClientLifecycle(profiles.ConfigurationPath(profile), profile.TunnelName).UninstallAndVerifyAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Only tunnels on the embedded runtime are uninstalled here, and tunnels using external
    /// WireGuard executables are left untouched.
    /// </summary>
    public async Task StopManagedTunnelsAsync()
    {
        using var brokerService = new System.ServiceProcess.ServiceController("LanlatoAccessBroker");
        if (brokerService.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            throw new InvalidOperationException("Stop the Access broker before tunnel maintenance.");
        // StopClientTunnelsAsync checks the broker status again and also throws when the client
        // role is not installed.
        if (ClientEmbeddedWireGuard && ClientTunnelEnabled) await StopClientTunnelsAsync().ConfigureAwait(false);
        if (ServerEmbeddedWireGuard && ServerEnforcementEnabled)
            await CreateServerLifecycle().UninstallAndVerifyAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// The embedded server host receives the Core and Transport service SIDs and two extra true
    /// arguments. The external variant passes the pinned wireguard.exe path and hash.
    /// </summary>
    public WireGuardTunnelLifecycle CreateServerLifecycle()
    {
        if (ServerEmbeddedWireGuard)
        {
            var embedded = EmbeddedWireGuardRuntime.Load();
            return new(new WindowsWireGuardTunnelServiceHost(embedded, ServerConfigurationSids), embedded.HostPath, AccessWireGuardConfigurationPath!, AccessTunnelName!, true, true);
        }
        return new(new WindowsWireGuardTunnelServiceHost(AccessWireGuardExecutablePath!, AccessWireGuardExecutableSha256!, ServerConfigurationSids), AccessWireGuardExecutablePath!, AccessWireGuardConfigurationPath!, AccessTunnelName!);
    }

    /// <summary>
    /// Unlike the server lifecycle, the client hosts get no service SID list. The embedded variant
    /// passes one extra true argument.
    /// </summary>
    public WireGuardTunnelLifecycle CreateClientLifecycle(string configurationPath, string tunnelName)
    {
        if (ClientEmbeddedWireGuard)
        {
            var embedded = EmbeddedWireGuardRuntime.Load();
            return new(new WindowsWireGuardTunnelServiceHost(embedded), embedded.HostPath, configurationPath, tunnelName, true);
        }
        return new(new WindowsWireGuardTunnelServiceHost(AccessWireGuardExecutablePath!, AccessWireGuardExecutableSha256!), AccessWireGuardExecutablePath!, configurationPath, tunnelName);
    }

    /// <summary>
    /// Chooses the embedded runtime tool or external wg.exe with its pinned hash, mirroring the
    /// client lifecycle choice.
    /// </summary>
    public WireGuardTool CreateClientWireGuardTool() => ClientEmbeddedWireGuard
        ? EmbeddedWireGuardRuntime.Load().CreateTool()
        : new(AccessWgExecutablePath!, AccessWgExecutableSha256!);

    /// <summary>
    /// Service SIDs of LanlatoCore and LanlatoTransport, handed to every server tunnel host.
    /// </summary>
    private static readonly string[] ServerConfigurationSids = [PipePeerIdentity.ServiceSid("LanlatoCore"), PipePeerIdentity.ServiceSid("LanlatoTransport")];
    /// <summary>
    /// Requires a fully qualified path, so "C:\dir" passes while drive-relative "C:dir" or rooted
    /// "\dir" fails.
    /// </summary>
    private static bool Absolute(string? value) => !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value);
    private static bool ExactExecutable(string? value, string name) => value is not null && Absolute(value) && string.Equals(Path.GetFileName(value), name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a hex SHA-256 digest.
    /// </summary>
    private static bool ExactHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    /// <summary>
    /// An embedded client needs only tunnel settings, while an external client also needs both
    /// pinned executables.
    /// </summary>
    private static bool ValidClientWireGuard(AccessBrokerServiceConfiguration value) => value.ClientEmbeddedWireGuard ? ValidTunnelConfiguration(value) : ValidWireGuard(value);
    private static bool ValidEmbeddedServer(AccessBrokerServiceConfiguration value)
    {
        // "N" format is 32 hex digits with no hyphens; the first 20 give a 33-character name such
        // as "LanlatoHost-" plus twenty hex digits.
        var expected = "LanlatoHost-" + value.InstallationId.ToString("N").Substring(0, 20);
        // The embedded server configuration must sit under the common application data folder, in
        // Lanlato3\LanlatoTransport, named after the expected tunnel. The comparison below ignores
        // case.
        var expectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanlato3", "LanlatoTransport", $"{expected}.conf.dpapi");
        return ValidTunnelConfiguration(value) && value.AccessTunnelName == expected &&
            string.Equals(value.AccessWireGuardConfigurationPath, expectedPath, StringComparison.OrdinalIgnoreCase) &&
            ExactExecutable(value.AccessWgExecutablePath, "wg.exe") && ExactHash(value.AccessWgExecutableSha256);
    }
    /// <summary>
    /// Tunnel name validity is delegated to AccessWindowsDataplanePlan, and the listen port must
    /// lie in 1024–65535. The file name must match exactly, so tunnel "T1" needs a path ending in
    /// "T1.conf.dpapi".
    /// </summary>
    private static bool ValidTunnelConfiguration(AccessBrokerServiceConfiguration value) =>
        AccessWindowsDataplanePlan.CreateTunnelNameIsValid(value.AccessTunnelName ?? "") &&
            value.AccessWireGuardListenPort is >= 1024 and <= 65535 &&
            Absolute(value.AccessWireGuardConfigurationPath ?? "") && Path.GetFileName(value.AccessWireGuardConfigurationPath)! == value.AccessTunnelName! + ".conf.dpapi";
    /// <summary>
    /// Every check here must pass, so a missing path or a malformed hash for either executable
    /// rejects the whole configuration.
    /// </summary>
    private static bool ValidWireGuard(AccessBrokerServiceConfiguration value) =>
        ValidTunnelConfiguration(value) &&
        ExactExecutable(value.AccessWgExecutablePath, "wg.exe") && ExactHash(value.AccessWgExecutableSha256) &&
        ExactExecutable(value.AccessWireGuardExecutablePath, "wireguard.exe") && ExactHash(value.AccessWireGuardExecutableSha256);
}
