/*
 * Acts as the HTTP client for one agent installation against a versioned agent API. It covers
 * enrollment, token renewal, heartbeats, event and command-result upload, and policy, access,
 * trust and MFA exchanges. Most operations take an immutable credentials record and build a
 * request whose sequence and message id come from a per-channel counter in that record. They then
 * send it through SendAsync and SendBytesAsync, check the acknowledgement strictly, and return a
 * copy with that counter advanced only on success. SendBytesAsync adds the bearer token and
 * endpoint-specific headers, caps request and response bodies at 65536 bytes, and turns 401 and
 * 403 into an authentication exception. Heartbeats also share mutable state: the response headers
 * of one heartbeat decide whether the next heartbeat carries a background resource sample and
 * Windows observation files.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
using Microsoft.Win32;
using ObneVan;

namespace Lanlato.Agent.Transport;

internal sealed class AgentV3ApiClient
{
    /// <summary>
    /// Resolved once when the type is initialised; if the assembly version is unusable, the
    /// exception surfaces on first use of the type as a type-initialisation failure.
    /// </summary>
    internal static string ProductVersion { get; } = ResolveProductVersion();
    private readonly HttpClient http;
    /// <summary>
    /// The observation directory is handed to the observation file readers on heartbeats. A
    /// non-null transport hash is advertised on heartbeats and adds the agent update capability.
    /// </summary>
    private readonly string? observationDirectory, transportSha256;
    private readonly bool windowsUpdateInstallEnabled;
    /// <summary>
    /// These flags are set only from the headers of a successful heartbeat response and cleared
    /// again as soon as the next heartbeat request is built. Each server request is therefore
    /// honoured for one heartbeat only.
    /// </summary>
    private bool resourcesRequested, windowsObservationsRequested;
    /// <summary>
    /// A resource capture is started during one heartbeat and harvested by a later one, so
    /// heartbeats never wait on the collector.
    /// </summary>
    private Task<AgentV3ResourceSample>? resourceSample;
    private readonly DateTimeOffset? collectionNotBeforeUtc;
    /// <summary>
    /// Read at most once per process, on the first enroll or heartbeat request; a null result
    /// simply omits the fingerprint header.
    /// </summary>
    private static readonly Lazy<string?> DeviceFingerprint = new(WindowsDeviceFingerprint.Read);

    public AgentV3ApiClient(
        HttpClient client,
        Uri configuredBase,
        string? observationDirectory = null,
        bool windowsUpdateInstallEnabled = false,
        DateTimeOffset? collectionNotBeforeUtc = null,
        string? updateTransportSha256 = null)
    {
        http = client;
        this.observationDirectory = observationDirectory;
        this.windowsUpdateInstallEnabled = windowsUpdateInstallEnabled;
        this.collectionNotBeforeUtc = collectionNotBeforeUtc;
        transportSha256 = updateTransportSha256;
        // A trailing slash makes relative endpoints resolve beneath the base path. With a base
        // path of /api/v3, "enroll" would otherwise resolve to /api/enroll instead of
        // /api/v3/enroll.
        Base = configuredBase.AbsoluteUri.EndsWith('/')
            ? configuredBase : new Uri(configuredBase.AbsoluteUri + "/");
    }

    /// <summary>
    /// Converts a collector snapshot into the wire sample and is run on a pool thread by
    /// HeartbeatAsync.
    /// </summary>
    internal static AgentV3ResourceSample CaptureResources()
    {
        var snapshot = SystemResourceCollector.Capture();
        // Math.Round uses round-half-to-even here, so 12.5 becomes 12 and 13.5 becomes 14; a
        // missing CPU reading stays null.
        int? cpu = snapshot.CpuPercent is { } value
            ? (int)Math.Round(value) : null;
        return new AgentV3ResourceSample(
            snapshot.CollectedAt, cpu, snapshot.MemoryTotalBytes, snapshot.MemoryUsedBytes,
            snapshot.Disks.Select(disk => new AgentV3DiskSample(
                disk.Name, disk.TotalBytes, disk.FreeBytes)).ToArray());
    }

    private Uri Base { get; }

    /// <summary>
    /// Enrollment is the only call sent without a bearer token. The install key in the body is what
    /// authenticates it.
    /// </summary>
    public async Task<AgentV3Credentials> EnrollAsync(
        Guid installationId, string installKey, string version, CancellationToken cancellation)
    {
        var request = new AgentV3EnrollmentRequest(
            installKey, installationId, Environment.MachineName, version,
            Environment.OSVersion.VersionString, LocalDeviceClass(), LocalAddresses());
        var credentials = await SendAsync<AgentV3Credentials>(
            HttpMethod.Post, "enroll", request, token: null, cancellation);
        AgentV3Wire.ValidateCredentials(credentials, installationId);
        // Credentials naming a different scheme, host, port or path than the configured base are
        // refused, so enrollment cannot move the API authority.
        if (!SameAuthority(credentials.ApiBaseUrl, Base))
        {
            throw new InvalidDataException("Enrollment attempted to change the API authority.");
        }

        return credentials;
    }

    /// <summary>
    /// Maps the Windows ProductType registry value; anything other than the workstation and
    /// domain-controller values counts as a server.
    /// </summary>
    internal static string DeviceClassForProductType(string? productType) => productType switch
    {
        "WinNT" => "workstation",
        "LanmanNT" => "domain_controller",
        _ => "server", // ServerNT / ServerRdNT / unknown
    };

    private static string LocalDeviceClass()
    {
        // Non-Windows hosts always report as servers.
        if (!OperatingSystem.IsWindows())
            return "server";
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\ProductOptions", writable: false);
        // A missing key or a non-string value yields null, which falls through to "server".
        return DeviceClassForProductType(key?.GetValue("ProductType") as string);
    }

    /// <summary>
    /// Renewal authenticates with the renewal token, not the access token. Only the access token
    /// and its expiry change in the returned record.
    /// </summary>
    public async Task<AgentV3Credentials> RenewAsync(
        AgentV3Credentials state, CancellationToken cancellation)
    {
        var request = new
        {
            installation_id = state.InstallationId,
            agent_epoch = state.AgentEpoch
        };
        var renewal = await SendAsync<RenewalResponse>(
            HttpMethod.Post, "renew", request, state.RenewalToken, cancellation);
        // The new token must be 32 to 512 characters long and must not already be expired against
        // the local clock.
        if (renewal.SchemaVersion != 1
            || renewal.AccessToken.Length is < 32 or > 512
            || renewal.AccessTokenExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException("Renewal response rejected.");
        }

        return state with
        {
            AccessToken = renewal.AccessToken,
            AccessTokenExpiresAt = renewal.AccessTokenExpiresAt
        };
    }

    public async Task<AgentV3Credentials> HeartbeatAsync(
        AgentV3Credentials state, AgentV3Component[] components,
        string status, string? lastError, Guid bootId,
        AgentV3LocalUser[] localUsers, CancellationToken cancellation)
    {
        // An empty boot id is refused before any state is touched or any request is built.
        if (bootId == Guid.Empty)
            throw new ArgumentException("Boot identity is required.", nameof(bootId));
        // checked makes an exhausted counter throw OverflowException instead of wrapping to a
        // negative sequence.
        var sequence = checked(state.HeartbeatSequence + 1);
        AgentV3ResourceSample? samples = null;
        // A finished capture is sent only if the previous heartbeat response still asked for
        // resources. Reading Exception marks a faulted capture as observed, so its error is not
        // raised later as an unobserved task exception.
        if (resourceSample is { IsCompleted: true } task)
        {
            if (resourcesRequested && task.IsCompletedSuccessfully)
                samples = task.Result;
            _ = task.Exception;
            resourceSample = null;
        }
        // A new capture starts only when none is pending. Trace: heartbeat 1's response requests
        // resources; heartbeat 2 starts a capture and sends no sample; heartbeat 3 finds it
        // finished and sends it, provided heartbeat 2's response also asked.
        if (resourcesRequested && resourceSample is null)
            resourceSample = Task.Run(CaptureResources);
        // Observation files are read only when the previous heartbeat response asked for them.
        var windowsSessions = windowsObservationsRequested
            ? WindowsObservationFiles.ReadSessions(observationDirectory, state.InstallationId)
            : null;
        var windowsHealth = windowsObservationsRequested
            ? WindowsObservationFiles.ReadHealth(observationDirectory, state.InstallationId)
            : null;
        // Heartbeats use a fresh random message id, unlike the other channels, whose ids are
        // derived from their sequence.
        var request = new AgentV3HeartbeatRequest(
            Guid.NewGuid(), sequence, state.AgentEpoch, state.InstallationId,
            DateTimeOffset.UtcNow, ProductVersion, Environment.MachineName,
            Environment.OSVersion.VersionString, status, components, lastError, bootId,
            localUsers, samples, windowsHealth, windowsSessions);
        // The flags are cleared before sending. If the request fails, no resources or observations
        // are collected until a later heartbeat succeeds and its headers set them again.
        resourcesRequested = false;
        windowsObservationsRequested = false;
        var response = await SendAsync<HeartbeatResponse>(
            HttpMethod.Post, "heartbeat", request, state.AccessToken, cancellation);
        // The time is taken after the response arrives. It serves both as the reference for the
        // server-clock checks and as the stored observation time.
        var acceptedAt = DateTimeOffset.UtcNow;
        var rejection = HeartbeatRejectionReason(
            response.SchemaVersion, response.Accepted,
            response.PolicyVersion, response.TrustBundleVersion,
            response.ServerTime, acceptedAt);
        if (rejection is not null)
            throw new InvalidDataException($"Heartbeat acknowledgement rejected: {rejection}.");
        // The sequence advances only here, after an accepted acknowledgement; a failed heartbeat
        // leaves the caller's record, and so the next sequence, unchanged.
        return state with
        {
            HeartbeatSequence = sequence,
            PolicyVersion = response.PolicyVersion,
            TrustBundleVersion = response.TrustBundleVersion,
            LastServerTimeUtc = response.ServerTime,
            LastServerTimeObservedAtUtc = acceptedAt
        };
    }

    /// <summary>
    /// Diagnostics carry no sequence and change no state. The decoded response is returned to the
    /// caller without checks here.
    /// </summary>
    internal Task<SelfDiagnosticResponse> SendDiagnosticsAsync(
        AgentV3Credentials state, SelfDiagnosticEvent[] events, CancellationToken cancellation)
        => SendAsync<SelfDiagnosticResponse>(HttpMethod.Post, "diagnostics", new
        {
            installation_id = state.InstallationId,
            agent_epoch = state.AgentEpoch,
            events
        }, state.AccessToken, cancellation);

    public async Task<AgentV3Credentials> EventsAsync(
        AgentV3Credentials state, AgentV3Event[] events, CancellationToken cancellation)
    {
        // A batch must hold 1 to 64 events.
        if (events.Length is < 1 or > 64)
            throw new ArgumentException("Event batch bounds rejected.");
        var sequence = checked(state.EventSequence + 1);
        // The message id is derived from installation, channel name and sequence. Resending with
        // the same record therefore repeats the id, which lets the server report the events as
        // duplicates.
        var request = new AgentV3EventsRequest(
            AgentV3Wire.StableMessageId(state.InstallationId, "events", sequence),
            sequence, state.AgentEpoch, state.InstallationId, events);
        var response = await SendAsync<AgentV3EventsResponse>(
            HttpMethod.Post, "events", request, state.AccessToken, cancellation);
        // Every event must be counted once, as either accepted or duplicate. For example, a batch
        // of 5 passes with 3 accepted and 2 duplicates but fails with 3 and 1.
        if (response.SchemaVersion != 1
            || response.Accepted + response.Duplicates != events.Length)
        {
            throw new InvalidDataException("Event acknowledgement rejected.");
        }

        return state with { EventSequence = sequence };
    }

    public async Task<AgentPolicySnapshot> FetchPolicyAsync(
        AgentV3Credentials state, CancellationToken cancellation)
    {
        // The query asks the server to include manual unban and manual block lists in the policy.
        const string query = "?manual_unban=true&manual_block=true";
        var policy = await SendAsync<PolicyResponse>(
            HttpMethod.Get, "policy" + query, null, state.AccessToken, cancellation);
        // The policy must match this organisation and server and carry exactly the fixed ban
        // parameters: 6 attempts in 600 seconds (10 minutes), banned for 259200 seconds (3 days).
        // Central firewall must be off, with at most 4096 allowlist entries and 64 of each manual
        // list when present.
        if (policy.SchemaVersion != 1
            || policy.OrganizationId != state.OrganizationId
            || policy.ServerId != state.ServerId
            || policy.BanThreshold != 6
            || policy.BanWindowSeconds != 600
            || policy.BanTtlSeconds != 259200
            || policy.CentralFirewallEnabled
            || policy.Allowlist.Length > 4096
            || policy.ManualUnbans is { Length: > 64 }
            || policy.ManualBlocks is { Length: > 64 })
        {
            throw new InvalidDataException("Server policy safety contract rejected.");
        }

        return new AgentPolicySnapshot(
            policy.OrganizationId, policy.ServerId, policy.PolicyVersion,
            policy.ProtectionEnabled, policy.Allowlist, policy.ManualUnbans,
            // Disabled protection carries no manual blocks, so no deny rules
            // are armed behind an off switch.
            policy.ProtectionEnabled ? policy.ManualBlocks : null);
    }

    public async Task<AgentV3AccessPolicies> FetchAccessPoliciesAsync(
        AgentV3Credentials state, long lastServerSequence, CancellationToken cancellation)
    {
        // A negative sequence is refused before any request is made.
        if (lastServerSequence < 0)
            throw new ArgumentOutOfRangeException(nameof(lastServerSequence));
        // The time is taken before the request, so validity windows are judged against the moment
        // the fetch began.
        var observedAt = DateTimeOffset.UtcNow;
        var policies = await SendAsync<AgentV3AccessPolicies>(
            HttpMethod.Get, "access/policies", null, state.AccessToken, cancellation);
        AccessEnforcementPolicy.ValidateBatch(policies, observedAt, lastServerSequence);
        return policies;
    }

    /// <summary>
    /// Reports this host's access endpoint key and remote desktop ports. The server answer is
    /// checked against exactly the values sent.
    /// </summary>
    public async Task<AgentV3AccessResourceBindingResult> RegisterAccessResourceAsync(
        AgentV3Credentials state, string wireGuardPublicKey, int tcpPort,
        bool udpEnabled, CancellationToken cancellation)
    {
        var sequence = checked(state.AccessResourceBindingSequence + 1);
        var request = new
        {
            message_id = AgentV3Wire.StableMessageId(
                state.InstallationId, "access-resource-binding", sequence),
            sequence,
            agent_epoch = state.AgentEpoch,
            installation_id = state.InstallationId,
            expected_binding_epoch = state.AccessResourceBindingEpoch,
            wireguard_public_key = wireGuardPublicKey,
            rdp_tcp_port = tcpPort,
            rdp_udp_enabled = udpEnabled,
            reported_at = DateTimeOffset.UtcNow
        };
        var accepted = AccessResourceBindingProtocol.Validate(
            await SendAsync<AgentV3AccessResourceBinding>(
                HttpMethod.Post, "access/resource-binding", request,
                state.AccessToken, cancellation),
            state, wireGuardPublicKey, tcpPort, udpEnabled);
        // Once a binding exists (epoch above 0), the server must return the same epoch and
        // resource id. A first registration at epoch 0 accepts whatever the server assigns.
        if (state.AccessResourceBindingEpoch > 0 &&
            (accepted.BindingEpoch != state.AccessResourceBindingEpoch
                || accepted.ResourceId != state.AccessResourceId))
        {
            throw new InvalidDataException("Access resource binding continuity rejected.");
        }
        // The caller receives both the advanced record and the accepted binding.
        return new AgentV3AccessResourceBindingResult(state with
        {
            AccessResourceBindingSequence = sequence,
            AccessResourceBindingEpoch = accepted.BindingEpoch,
            AccessResourceId = accepted.ResourceId
        }, accepted);
    }

    public async Task<AgentV3AccessRelaySessions> FetchAccessRelaySessionsAsync(
        AgentV3Credentials state, CancellationToken cancellation)
    {
        // The time is taken before the request, as in FetchAccessPoliciesAsync.
        var observedAt = DateTimeOffset.UtcNow;
        var batch = await SendAsync<AgentV3AccessRelaySessions>(
            HttpMethod.Get, "access/relay-sessions", null, state.AccessToken, cancellation);
        AccessRelaySessionProtocol.ValidateBatch(batch, observedAt);
        return batch;
    }

    public async Task<AgentV3Credentials> AcknowledgeAccessPolicyAsync(
        AgentV3Credentials state, AgentV3AccessPolicy policy,
        string status, string? errorCode, CancellationToken cancellation)
    {
        // The stored policy is revalidated first; its grant and lease ids are what the response
        // must echo.
        var validated = AccessEnforcementPolicy.ValidateStored(policy);
        // "applied" must carry no error code, and "rejected" must carry a code of 1 to 64
        // characters drawn from letters, digits, '-', '.', ':' and '_'.
        if (status is not ("applied" or "rejected")
            || status == "applied" && errorCode is not null
            || status == "rejected" && !ValidAccessErrorCode(errorCode))
        {
            throw new ArgumentException("Access policy acknowledgement rejected.");
        }

        var sequence = checked(state.AccessAcknowledgementSequence + 1);
        var request = new
        {
            message_id = AgentV3Wire.StableMessageId(
                state.InstallationId, "access-policy-ack", sequence),
            sequence,
            agent_epoch = state.AgentEpoch,
            installation_id = state.InstallationId,
            grant_id = validated.GrantId,
            lease_id = validated.LeaseId,
            lease_epoch = policy.LeaseEpoch,
            policy_digest = policy.PolicyDigest,
            status,
            error_code = errorCode
        };
        var response = await SendAsync<AccessPolicyAckResponse>(
            HttpMethod.Post, "access/policy-ack", request, state.AccessToken, cancellation);
        // Example: an "apply" policy acknowledged as "rejected" expects status "denied" and Ready
        // false, while one acknowledged as "applied" expects "active" and Ready true. Other
        // actions expect the policy's own status with Ready false.
        var expectedCurrentStatus = status == "rejected" && policy.Action == "apply"
            ? "denied"
            : policy.Action == "apply" ? "active" : policy.Status;
        var expectedReady = status == "applied" && policy.Action == "apply";
        var expired = response.Status is "expired" or "revoked";
        // An expired or revoked lease is terminal, so it supersedes the
        // expected status.
        var statusConsistent = expired && !response.Ready
            || response.Status == expectedCurrentStatus && response.Ready == expectedReady;
        if (response.SchemaVersion != 1
            || !response.Accepted
            || response.GrantId != validated.GrantId
            || response.LeaseId != validated.LeaseId
            || !statusConsistent)
        {
            throw new InvalidDataException("Access policy acknowledgement response rejected.");
        }

        return state with { AccessAcknowledgementSequence = sequence };
    }

    /// <summary>
    /// The bundle is returned as raw bytes, not decoded, but still under the 65536-byte response
    /// cap.
    /// </summary>
    public Task<byte[]> FetchTrustBundleAsync(
        AgentV3Credentials state, CancellationToken cancellation)
        => SendBytesAsync(HttpMethod.Get, "trust-bundle", null, state.AccessToken, cancellation);

    public async Task<AgentV3Credentials> AcknowledgeTrustAsync(
        AgentV3Credentials state, long bundleVersion, CancellationToken cancellation)
    {
        var sequence = checked(state.TrustSequence + 1);
        var request = new
        {
            message_id = AgentV3Wire.StableMessageId(
                state.InstallationId, "trust-ack", sequence),
            sequence,
            agent_epoch = state.AgentEpoch,
            installation_id = state.InstallationId,
            bundle_version = bundleVersion
        };
        var response = await SendAsync<TrustAckResponse>(
            HttpMethod.Post, "trust-ack", request, state.AccessToken, cancellation);
        // The server must echo the exact bundle version, which is then recorded as acknowledged.
        if (response.SchemaVersion != 1
            || !response.Accepted || response.BundleVersion != bundleVersion)
        {
            throw new InvalidDataException("Trust acknowledgement rejected.");
        }

        return state with
        {
            TrustSequence = sequence,
            TrustAcknowledgedVersion = bundleVersion
        };
    }

    public async Task<AgentV3CommandBatch> FetchCommandsAsync(
        AgentV3Credentials state, CancellationToken cancellation)
    {
        // wait=0 asks for an immediate answer rather than a held request.
        var batch = await SendAsync<AgentV3CommandBatch>(
            HttpMethod.Get, "commands?wait=0", null, state.AccessToken, cancellation);
        var now = DateTimeOffset.UtcNow;
        // The batch sequence must exceed the last one recorded, the batch may hold at most 10
        // commands, and server time must lie within 10 minutes either side of local time. The
        // record is not updated here; the batch is returned as is.
        if (batch.SchemaVersion != 1
            || batch.Sequence <= state.LastServerCommandSequence
            || batch.Commands.Length > 10
            || batch.ServerTime < now.AddMinutes(-10) || batch.ServerTime > now.AddMinutes(10))
        {
            throw new InvalidDataException("Command batch acknowledgement rejected.");
        }

        return batch;
    }

    public async Task<AgentV3Credentials> SendCommandResultsAsync(
        AgentV3Credentials state, AgentV3CommandResult[] results,
        CancellationToken cancellation)
    {
        // A result batch must hold 1 to 10 results, matching the command batch limit.
        if (results.Length is < 1 or > 10)
            throw new ArgumentException("Command result batch bounds rejected.");
        var sequence = checked(state.CommandResultSequence + 1);
        var request = new AgentV3CommandResultsRequest(
            AgentV3Wire.StableMessageId(state.InstallationId, "command-results", sequence),
            sequence, state.AgentEpoch, state.InstallationId, results);
        var response = await SendAsync<CommandResultsResponse>(
            HttpMethod.Post, "command-results", request, state.AccessToken, cancellation);
        if (response.SchemaVersion != 1
            || response.Accepted + response.Duplicates != results.Length)
        {
            throw new InvalidDataException("Command result acknowledgement rejected.");
        }

        return state with { CommandResultSequence = sequence };
    }

    public async Task<AgentV3Credentials> RegisterMfaCapabilityAsync(
        AgentV3Credentials state, string keyId, string publicKeySpki, CancellationToken cancellation)
    {
        // The key id must be 1 to 128 characters drawn from letters, digits and '.', '_', '-',
        // ':'.
        if (keyId.Length is < 1 or > 128 || keyId.Any(c => !char.IsAsciiLetterOrDigit(c)
            && c is not '.' and not '_' and not '-' and not ':'))
            throw new InvalidDataException("MFA key id rejected.");
        byte[] der;
        try { der = Convert.FromBase64String(publicKeySpki); }
        catch (FormatException exception)
        { throw new InvalidDataException("MFA public key encoding rejected.", exception); }
        using var rsa = RSA.Create();
        try
        {
            // The whole buffer must be consumed and the key must be 3072-bit RSA. The thrown
            // exception lets size and trailing-byte failures share the same rejection as parse
            // errors.
            rsa.ImportSubjectPublicKeyInfo(der, out var read);
            if (read != der.Length || rsa.KeySize != 3072)
                throw new CryptographicException();
        }
        catch (CryptographicException exception)
        { throw new InvalidDataException("MFA public key rejected.", exception); }
        // The fingerprint is the lowercase hex SHA-256 of the DER bytes, 64 characters long.
        var fingerprint = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant();
        // Registering an already-recorded key is a no-op: no request is sent and no sequence is
        // used.
        if (state.MfaRegisteredKeySha256 == fingerprint) return state;
        var sequence = checked(state.MfaCapabilitySequence + 1);
        var request = new
        {
            message_id = AgentV3Wire.StableMessageId(state.InstallationId, "mfa-capability", sequence),
            sequence,
            agent_epoch = state.AgentEpoch,
            installation_id = state.InstallationId,
            key_id = keyId,
            wrapping_public_key_spki = publicKeySpki,
            reported_at = DateTimeOffset.UtcNow
        };
        var response = await SendAsync<MfaCapabilityResponse>(
            HttpMethod.Post, "mfa/capability", request, state.AccessToken, cancellation);
        // The server must hold the key as registered but inactive and echo the same fingerprint.
        if (response.SchemaVersion != 1 || !response.Accepted
            || response.State != "registered_inactive" || response.WrappingKeySha256 != fingerprint
            || response.ProvisioningVersion < 0)
            throw new InvalidDataException("MFA capability acknowledgement rejected.");
        return state with { MfaCapabilitySequence = sequence, MfaRegisteredKeySha256 = fingerprint };
    }

    public async Task<MfaProvisioningDownload> FetchMfaProvisioningAsync(
        AgentV3Credentials state, CancellationToken cancellation)
    {
        var response = await SendAsync<MfaProvisioningResponse>(
            HttpMethod.Get, "mfa/provisioning", null, state.AccessToken, cancellation);
        // The response must name this exact installation and epoch, and activation must never be
        // allowed.
        if (response.SchemaVersion != 1
            || response.OrganizationId != state.OrganizationId || response.ServerId != state.ServerId
            || response.InstallationId != state.InstallationId || response.AgentEpoch != state.AgentEpoch
            || response.ActivationAllowed || response.ProvisioningVersion < 0
            || response.State is not ("unregistered" or "registered_inactive" or "available"
                or "applied" or "rejected"))
            throw new InvalidDataException("MFA provisioning response rejected.");
        // A missing payload is legal only for the "unregistered" and "registered_inactive" states
        // at version 0. The download is then reported as version 0 with no bundle.
        if (response.BundleB64 is null || response.BundleSha256 is null)
        {
            if (response.State is "available" or "applied" or "rejected" || response.ProvisioningVersion != 0)
                throw new InvalidDataException("MFA provisioning payload is missing.");
            return new MfaProvisioningDownload(response.State, 0, null, null);
        }
        byte[] bundle;
        try { bundle = Convert.FromBase64String(response.BundleB64); }
        catch (FormatException exception)
        { throw new InvalidDataException("MFA provisioning encoding rejected.", exception); }
        var digest = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
        // The bundle must be 2 to 45056 bytes. Its digest is compared in constant time as ASCII,
        // so a server digest in uppercase hex fails against the lowercase local one, and a bundle
        // requires version 1 or higher.
        if (bundle.Length is < 2 or > 45056
            || response.BundleSha256.Length != 64
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(response.BundleSha256))
            || response.ProvisioningVersion < 1)
            throw new InvalidDataException("MFA provisioning digest or bounds rejected.");
        return new MfaProvisioningDownload(
            response.State, response.ProvisioningVersion, response.BundleSha256, bundle);
    }

    public async Task<AgentV3Credentials> AcknowledgeMfaProvisioningAsync(
        AgentV3Credentials state, long version, string bundleSha256, string result,
        string? errorCode, CancellationToken cancellation)
    {
        // Same result and error-code pairing as access acknowledgements, except a rejection needs
        // only a non-blank code.
        if (version < 1 || bundleSha256.Length != 64
            || result is not ("applied" or "rejected")
            || (result == "applied" && errorCode is not null)
            || (result == "rejected" && string.IsNullOrWhiteSpace(errorCode)))
            throw new InvalidDataException("MFA acknowledgement input rejected.");
        var sequence = checked(state.MfaAcknowledgementSequence + 1);
        var request = new
        {
            message_id = AgentV3Wire.StableMessageId(state.InstallationId, "mfa-ack", sequence),
            sequence,
            agent_epoch = state.AgentEpoch,
            installation_id = state.InstallationId,
            provisioning_version = version,
            bundle_sha256 = bundleSha256,
            status = result,
            error_code = errorCode
        };
        var response = await SendAsync<MfaAckResponse>(
            HttpMethod.Post, "mfa/provisioning-ack", request, state.AccessToken, cancellation);
        // The server must echo the version and the result as its state, with activation still
        // disallowed.
        if (response.SchemaVersion != 1 || !response.Accepted
            || response.ProvisioningVersion != version || response.State != result
            || response.ActivationAllowed)
            throw new InvalidDataException("MFA provisioning acknowledgement rejected.");
        // The applied version and hash move only on "applied"; the last-acknowledged fields always
        // take the values just sent.
        return state with
        {
            MfaAcknowledgementSequence = sequence,
            MfaAppliedProvisioningVersion = result == "applied" ? version : state.MfaAppliedProvisioningVersion,
            MfaAppliedBundleSha256 = result == "applied" ? bundleSha256 : state.MfaAppliedBundleSha256,
            MfaLastAcknowledgedVersion = version,
            MfaLastAcknowledgedBundleSha256 = bundleSha256,
            MfaLastAcknowledgedStatus = result
        };
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method, string relative, object? body, string? token,
        CancellationToken cancellation)
    {
        var bytes = await SendBytesAsync(method, relative, body, token, cancellation);
        // Decoding is bounded to the same 65536 bytes as the read.
        return AgentV3Wire.DeserializeBounded<T>(bytes,
            65536);
    }

    private async Task<byte[]> SendBytesAsync(
        HttpMethod method, string relative, object? body, string? token,
        CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(method, new Uri(Base, relative));
        // The device fingerprint is attached only to enroll and heartbeat requests.
        if (relative is "enroll" or "heartbeat" && DeviceFingerprint.Value is { } fingerprint)
            request.Headers.Add("X-Lanlato-Device-Fingerprint", fingerprint);
        // The collection start time is sent once, at enrollment, as a UTC round-trip timestamp.
        if (relative == "enroll" && collectionNotBeforeUtc is { } collectionStart)
        {
            request.Headers.Add(
                "X-Lanlato-Collection-Start",
                collectionStart.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        // These headers advertise that heartbeats can carry resources and Windows observations
        // and, when configured, the update transport hash.
        if (relative == "heartbeat")
        {
            request.Headers.Add("X-Lanlato-Resources", "1");
            request.Headers.Add("X-Lanlato-Windows-Observations", "1");
            if (transportSha256 is not null)
                request.Headers.Add("X-Lanlato-Update-Transport", transportSha256);
        }
        // The capability list is the same on heartbeats and command polls. Install, reboot and
        // scan commands appear only when install is enabled, and agent update only with a
        // transport hash.
        if (relative is "heartbeat" or "commands?wait=0")
        {
            request.Headers.Add(
                "X-Lanlato-Command-Capabilities",
                "windows.health.refresh,windows.local_users.refresh,windows.update.check" +
                (windowsUpdateInstallEnabled ? ",windows.update.install,windows.reboot,windows.reboot.review,windows.defender.quick_scan" : "") +
                (transportSha256 is null ? "" : ",agent.update.install"));
        }
        if (method == HttpMethod.Get && relative == "access/relay-sessions")
        {
            request.Headers.Add("X-Lanlato-Relay-Profile", "broker-loopback-udp-v1");
            request.Headers.Add("X-Lanlato-Relay-Direct", "udp-rendezvous-v1");
        }
        if (body is not null)
        {
            // Request bodies are serialised under the same 65536-byte bound as responses.
            request.Content = new ByteArrayContent(
                AgentV3Wire.SerializeBounded(body,
                    65536));
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
        }
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Headers-only completion lets ReadBoundedAsync enforce the size cap while reading instead
        // of buffering the whole body first.
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // The body is read and size-checked before the status is examined, so oversized error
        // responses also fail as too large.
        var bytes = await ReadBoundedAsync(response.Content, cancellation);
        // 401 and 403 map to an authentication exception carrying the numeric status; other
        // failures become an HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
        {
            throw new AgentV3AuthenticationException(
                (int)response.StatusCode);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Agent v3 endpoint rejected request: " + ((int)response.StatusCode).ToString(),
                null, response.StatusCode);
        }

        if (relative == "heartbeat")
        {
            // Exactly one header value of "1" is required; an absent header or extra values leave
            // the flag false.
            resourcesRequested = response.Headers.TryGetValues("X-Lanlato-Resources", out var values)
                && values.SequenceEqual(["1"]);
            windowsObservationsRequested = response.Headers.TryGetValues(
                "X-Lanlato-Windows-Observations", out var observationValues) && observationValues.SequenceEqual(["1"]);
        }
        return bytes;
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content, CancellationToken cancellation)
    {
        // A declared length over 65536 is refused before any body bytes are read.
        if (content.Headers.ContentLength is > 65536)
            throw new InvalidDataException("Agent v3 response is too large.");
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellation);
            if (read == 0) break;
            // The limit is checked before writing, so exactly 65536 bytes pass and 65537 fail,
            // whatever the chunk boundaries.
            if (buffer.Length + read > 65536)
                throw new InvalidDataException("Agent v3 response is too large.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Hosts are compared by their IDN form without regard to case, and a trailing slash is
    /// ignored, so "/api/v3/" and "/api/v3" match.
    /// </summary>
    private static bool SameAuthority(Uri left, Uri right) =>
        left.Scheme == right.Scheme
        && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port
        && left.AbsolutePath.TrimEnd('/') == right.AbsolutePath.TrimEnd('/');

    /// <summary>
    /// A code is valid only at 1 to 64 characters drawn from letters, digits and '-', '.', ':',
    /// '_'.
    /// </summary>
    private static bool ValidAccessErrorCode(string? value)
        => value is { Length: >= 1 and <= 64 }
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or ':' or '_');

    /// <summary>Shared acknowledgement check; null when the envelope is accepted.</summary>
    internal static string? HeartbeatRejectionReason(
        int schemaVersion, bool accepted,
        long policyVersion, long trustBundleVersion,
        DateTimeOffset serverTime, DateTimeOffset observedAt)
    {
        if (schemaVersion != 1) return "schema_version";
        if (!accepted) return "not_accepted";
        if (policyVersion is < 1) return "policy_version";
        if (trustBundleVersion is < 1) return "trust_bundle_version";
        // Server time must be sent with a zero UTC offset.
        if (serverTime.Offset != TimeSpan.Zero) return "server_time_offset";
        // The allowed skew is 2 minutes either side. With acceptance at 12:00, a server time of
        // 12:02:30 is rejected as future, 11:57 as stale, and exactly 12:02 or 11:58 passes.
        if (serverTime > observedAt.AddMinutes(2)) return "server_time_future";
        if (observedAt - serverTime > TimeSpan.FromMinutes(2)) return "server_time_stale";
        return null;
    }

    private static string ResolveProductVersion()
    {
        // Build metadata after the first '+' is dropped, so a value of the form X+Y yields X.
        var version = typeof(AgentV3ApiClient).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?.Split('+', 2)[0];
        if (string.IsNullOrWhiteSpace(version) || version.Length > 64)
            throw new InvalidOperationException("Transport assembly product version is invalid.");
        return version;
    }

    /// <summary>
    /// Collects up to 32 distinct non-loopback IPv4 and IPv6 unicast addresses from interfaces that
    /// are up, in enumeration order.
    /// </summary>
    private static string[] LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up)
            .SelectMany(item => item.GetIPProperties().UnicastAddresses)
            .Select(item => item.Address)
            .Where(item => !IPAddress.IsLoopback(item)
                && item.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .Select(item => item.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(32)
            .ToArray();

    private sealed record RenewalResponse(
        int SchemaVersion, string AccessToken,
        DateTimeOffset AccessTokenExpiresAt, DateTimeOffset OverlapExpiresAt);

    private sealed record HeartbeatResponse(
        int SchemaVersion, bool Accepted, bool Replayed, DateTimeOffset ServerTime,
        long PolicyVersion, long TrustBundleVersion,
        DateTimeOffset CredentialExpiresAt);

    /// <summary>
    /// ManualUnbans and ManualBlocks may be null. The size limits in FetchPolicyAsync apply only
    /// when a list is present.
    /// </summary>
    private sealed record PolicyResponse(
        int SchemaVersion, long PolicyVersion, Guid OrganizationId, Guid ServerId,
        bool ProtectionEnabled,
        int BanThreshold, int BanWindowSeconds, int BanTtlSeconds, string[] Allowlist,
        bool CentralFirewallEnabled, DateTimeOffset IssuedAt,
        AgentManualUnban[]? ManualUnbans = null, AgentManualBlock[]? ManualBlocks = null);

    private sealed record TrustAckResponse(
        int SchemaVersion, bool Accepted, long BundleVersion);

    private sealed record CommandResultsResponse(
        int SchemaVersion, int Accepted, int Duplicates, bool Replayed);

    private sealed record MfaCapabilityResponse(
        int SchemaVersion, bool Accepted, bool Replayed, string State,
        string WrappingKeySha256, long ProvisioningVersion);

    private sealed record MfaProvisioningResponse(
        int SchemaVersion, string State, Guid OrganizationId, Guid ServerId,
        Guid InstallationId, long AgentEpoch, long ProvisioningVersion,
        bool ActivationAllowed, string? BundleSha256, string? BundleB64);

    private sealed record MfaAckResponse(
        int SchemaVersion, bool Accepted, bool Replayed, long ProvisioningVersion,
        string State, bool ActivationAllowed);

    private sealed record AccessPolicyAckResponse(
        int SchemaVersion, bool Accepted, bool Replayed, Guid GrantId, Guid LeaseId,
        string Status, bool Ready);
}
