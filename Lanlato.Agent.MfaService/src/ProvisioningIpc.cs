using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Core;
using Lanlato.Agent.Mfa;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.MfaService;

/// <summary>
/// Local provisioning request. The bundle hash and bundle payload are optional and default to null.
/// </summary>
internal sealed record MfaProvisioningLocalRequest(
    string Type,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset ObservedAtUtc,
    string? BundleSha256 = null,
    string? BundleB64 = null
);

internal sealed record MfaProvisioningLocalResponse(
    string Type,
    string? KeyId,
    string? PublicKeySpki,
    long? ProvisioningVersion,
    string? BundleSha256,
    bool? Changed,
    string? ErrorCode
);

/// <summary>
/// The provisioning pipe (role "mfa-provisioning"), served to the Transport only. One frame each
/// way, snake_case: "capability" answers the key id and machine key for registration; "apply"
/// carries a downloaded bundle and is answered "applied" or "rejected", which the Transport
/// acknowledges to the server.
/// </summary>
internal sealed partial class MfaWorker
{
    // Every response field is written, nulls included, since the record has no optional fields.
    private static readonly JsonSerializerOptions ProvisioningWire = new(AgentV3Wire.Json)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private async Task ListenProvisioningAsync(
        MfaStateStore store,
        RSA machineKey,
        RSA policyKey,
        ServerClockTrust clockTrust,
        CancellationToken cancellation
    )
    {
        // Load refuses a policy key without the Transport peer, so this only guards the contract.
        ExpectedPipePeer transport = config.TransportPeer ??
            throw new InvalidDataException("MFA provisioning requires the Transport peer.");
        // As the logon listener: a fresh pipe instance per request, disposed after the reply.
        while (!cancellation.IsCancellationRequested)
        {
            string stage = "provisioning_listener_created";
            try
            {
                using NamedPipeServerStream pipe =
                    LocalPipeListener.Create(
                        config.InstallationId,
                        "mfa-provisioning",
                        config.OwnerSid,
                        transport.ServiceSid
                    );
                await pipe.WaitForConnectionAsync(cancellation);
                stage = "provisioning_client_connected";
                PipePeerIdentity.VerifyClient(pipe, transport);
                stage = "provisioning_peer_verified";
                // A base64 bundle of 45056 bytes is about 60 KB, so the frame takes the full
                // limit and the longest timeout IpcFrame allows.
                using JsonDocument frame = await IpcFrame.ReadAsync(
                    pipe,
                    TimeSpan.FromSeconds(2),
                    IpcFrame.MaximumBytes,
                    cancellation
                );
                MfaProvisioningLocalResponse response = HandleProvisioning(
                    config,
                    frame.RootElement,
                    store,
                    machineKey,
                    policyKey,
                    clockTrust,
                    DateTimeOffset.UtcNow
                );
                stage = "provisioning_reply_ready";
                await IpcFrame.WriteAsync(
                    pipe,
                    JsonSerializer.SerializeToUtf8Bytes(response, ProvisioningWire),
                    TimeSpan.FromSeconds(2),
                    IpcFrame.MaximumBytes,
                    cancellation
                );
                WriteIpcAudit(
                    config,
                    "provisioning_reply_written",
                    outcome: response.ErrorCode ?? response.Type
                );
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // A failed request gets no reply; the Transport retries on its next cycle.
                WriteIpcAudit(config, stage, error: exception);
                logger.LogWarning(
                    "MFA provisioning connection quarantined: {Type}",
                    exception.GetType().Name
                );
            }
        }
    }

    /// <summary>
    /// Handles one request frame. Every request first feeds clock trust with the server time the
    /// Transport last observed, the only source of that trust. A bundle the codec or the store
    /// refuses is answered "rejected" with a code; a malformed request or a store fault throws.
    /// </summary>
    internal static MfaProvisioningLocalResponse HandleProvisioning(
        MfaServiceConfiguration config,
        JsonElement frame,
        MfaStateStore store,
        RSA machineKey,
        RSA policyKey,
        ServerClockTrust clockTrust,
        DateTimeOffset now
    )
    {
        MfaProvisioningLocalRequest request =
            frame.Deserialize<MfaProvisioningLocalRequest>(ProvisioningWire) ??
            throw new InvalidDataException("MFA provisioning request is missing.");
        clockTrust.Update(request.ServerTimeUtc, request.ObservedAtUtc, now);
        // The key name is the key id the Transport registers with the public key.
        if (request.Type == "capability")
        {
            return new MfaProvisioningLocalResponse(
                "capability",
                config.KeyName,
                Convert.ToBase64String(machineKey.ExportSubjectPublicKeyInfo()),
                null,
                null,
                null,
                null
            );
        }
        if (request.Type != "apply" || request.BundleSha256 is null || request.BundleB64 is null)
        {
            throw new InvalidDataException("MFA provisioning request rejected.");
        }
        bool trusted = clockTrust.IsTrusted(now);
        try
        {
            byte[] bundle = Convert.FromBase64String(request.BundleB64);
            // The bounds and lowercase digest the Transport checked on download.
            if (bundle.Length is < 2 or > 45056 ||
                Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant() != request.BundleSha256)
            {
                throw new InvalidDataException("MFA provisioning digest or bounds rejected.");
            }
            VerifiedMfaProvisioning verified = MfaProvisioningCodec.Verify(
                bundle,
                config.Binding,
                now,
                trusted,
                policyKey,
                machineKey
            );
            bool changed = store.ApplyProvisioning(
                verified,
                now,
                trusted,
                policyKey,
                machineKey
            );
            return new MfaProvisioningLocalResponse(
                "applied",
                null,
                null,
                verified.ProvisioningVersion,
                request.BundleSha256,
                changed,
                null
            );
        }
        // Store faults are IOExceptions and propagate; rollback and equivocation refusals are
        // InvalidOperationExceptions and count as a rejected bundle.
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or
            FormatException or JsonException or ArgumentException or InvalidOperationException)
        {
            return new MfaProvisioningLocalResponse(
                "rejected",
                null,
                null,
                null,
                request.BundleSha256,
                null,
                trusted ? "bundle_rejected" : "clock_untrusted"
            );
        }
    }
}
