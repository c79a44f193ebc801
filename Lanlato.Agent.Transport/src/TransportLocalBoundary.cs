/*
 * Defines the worker's machine-local operations and their Windows binding. Every member of the
 * binding is a thin call into a library helper, fed from TransportConfiguration: the protected
 * state file, the plain bootstrap file, the boot counter, the Supervisor and MFA pipe clients, the
 * WireGuard provisioner, and access boundaries built on demand.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

/// <summary>
/// Everything the worker does on this machine rather than with the server: the DPAPI state file,
/// the bootstrap credential, the boot counter, the Supervisor and MFA pipes and the Store-bound
/// access steps. TransportLocalRuntimeBoundary binds them to Windows.
/// </summary>
internal interface ITransportLocalBoundary
{
    /// <summary>Null when no credentials were stored yet.</summary>
    AgentV3Credentials? ReadCredentials();

    /// <summary>
    /// TransportWorker calls this after every call that returns credentials, so the file holds the
    /// latest committed sequences.
    /// </summary>
    void WriteCredentials(AgentV3Credentials state);

    /// <summary>
    /// Read only on a first start, when neither memory nor the file has credentials, and passed to
    /// enrolment.
    /// </summary>
    string ReadBootstrapKey();

    /// <summary>
    /// Read once per process, while the boot id is still empty, and derived with the installation
    /// id into that id.
    /// </summary>
    long ReadBootCounter();

    Task<JsonElement> SubmitToSupervisorAsync(
        string type, Guid requestId, JsonElement payload, CancellationToken cancellation);

    /// <summary>
    /// The worker makes both MFA calls only when an MFA peer is configured and a heartbeat has
    /// recorded the server time.
    /// </summary>
    Task<(string KeyId, string PublicKeySpki)> ReadMfaCapabilityAsync(
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, CancellationToken cancellation);

    Task<(string Result, string? ErrorCode)> ApplyMfaProvisioningAsync(
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, string bundleSha256, byte[] bundle,
        CancellationToken cancellation);

    /// <summary>
    /// The worker calls this once per process and persists the Credentials of the result.
    /// </summary>
    Task<AgentV3AccessResourceBindingResult> ReconcileAccessResourceAsync(
        Func<string, CancellationToken, Task<AgentV3AccessResourceBindingResult>> register,
        CancellationToken cancellation);

    /// <summary>
    /// A fresh boundary is built for each cycle; persist lets it save credentials in the middle of
    /// that cycle.
    /// </summary>
    IAccessTransportBoundary AccessBoundary(
        AgentV3ApiClient api, ServerScope scope, Action<AgentV3Credentials> persist);

    IAccessRelayTransportBoundary RelayBoundary(AgentV3ApiClient api, ServerScope scope);
}

/// <summary>
/// Keeps no state besides config; each call reads a file or opens a new pipe connection, so nothing
/// is cached between calls.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TransportLocalRuntimeBoundary(TransportConfiguration config) : ITransportLocalBoundary
{
    /// <summary>
    /// A missing file gives null, which the worker treats as a first start and enrols.
    /// </summary>
    public AgentV3Credentials? ReadCredentials() => File.Exists(config.StatePath)
        ? MachineProtectedFile.ReadJson<AgentV3Credentials>(config.StatePath)
        : null;

    public void WriteCredentials(AgentV3Credentials state) => MachineProtectedFile.WriteJson(config.StatePath, state);

    /// <summary>The install key as plain text, written by the installer; surrounding whitespace is ignored.</summary>
    public string ReadBootstrapKey() => File.ReadAllText(config.BootstrapCredentialPath).Trim();

    public long ReadBootCounter() => WindowsBootCounter.Read();

    /// <summary>
    /// The worker returns E_PRIVILEGED_EXECUTOR_UNAVAILABLE before reaching this when
    /// SupervisorPeer is null, so the null-forgiving use holds on that path.
    /// </summary>
    public Task<JsonElement> SubmitToSupervisorAsync(
        string type, Guid requestId, JsonElement payload, CancellationToken cancellation) =>
        SupervisorPipeClient.SubmitAsync(
            config.InstallationId, config.SupervisorPeer!, type, requestId, payload, cancellation);

    /// <summary>
    /// Both MFA members rely on the worker having checked that MfaPeer is set.
    /// </summary>
    public Task<(string KeyId, string PublicKeySpki)> ReadMfaCapabilityAsync(
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, CancellationToken cancellation) =>
        MfaProvisioningPipeClient.CapabilityAsync(
            config.InstallationId, config.MfaPeer!, serverTimeUtc, observedAtUtc, cancellation);

    public Task<(string Result, string? ErrorCode)> ApplyMfaProvisioningAsync(
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, string bundleSha256, byte[] bundle,
        CancellationToken cancellation) =>
        MfaProvisioningPipeClient.ApplyAsync(
            config.InstallationId, config.MfaPeer!, serverTimeUtc, observedAtUtc, bundleSha256, bundle, cancellation);

    /// <summary>Load has checked every Access path, the tunnel name and the ports.</summary>
    public Task<AgentV3AccessResourceBindingResult> ReconcileAccessResourceAsync(
        Func<string, CancellationToken, Task<AgentV3AccessResourceBindingResult>> register,
        CancellationToken cancellation) =>
        AccessServerWireGuardProvisioner.ReconcileAsync(
            config.AccessWireGuardIdentityPath!,
            config.AccessConfigurationPath!,
            config.AccessTunnelName!,
            config.AccessWireGuardListenPort,
            new WireGuardTool(config.AccessWgExecutablePath!, config.AccessWgExecutableSha256!),
            register,
            cancellation);

    /// <summary>
    /// Ties this installation and its Store pipe peer to the given API client and scope.
    /// </summary>
    public IAccessTransportBoundary AccessBoundary(
        AgentV3ApiClient api, ServerScope scope, Action<AgentV3Credentials> persist) =>
        new AccessTransportRuntimeBoundary(api, config.InstallationId, config.StorePeer!, scope, persist);

    public IAccessRelayTransportBoundary RelayBoundary(AgentV3ApiClient api, ServerScope scope) =>
        new AccessRelayTransportRuntimeBoundary(api, config.InstallationId, config.StorePeer!, scope);
}
