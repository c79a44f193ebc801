using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.Transport;

/// <summary>
/// The MFA service's provisioning pipe (role "mfa-provisioning"): one frame each way, snake_case,
/// no hello. Every request carries the server time the Transport last observed, which is the MFA
/// service's only source of clock trust.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class MfaProvisioningPipeClient
{
    /// <summary>The key id and machine public key (base64 SPKI) to register with the server.</summary>
    public static async Task<(string KeyId, string PublicKeySpki)> CapabilityAsync(
        Guid installationId, ExpectedPipePeer expectedMfa,
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, CancellationToken cancellation)
    {
        JsonElement response = await ExchangeAsync(installationId, expectedMfa, new
        {
            type = "capability",
            server_time_utc = serverTimeUtc,
            observed_at_utc = observedAtUtc
        }, cancellation).ConfigureAwait(false);
        if (response.GetProperty("type").GetString() != "capability" ||
            response.GetProperty("key_id").GetString() is not { } keyId ||
            response.GetProperty("public_key_spki").GetString() is not { } publicKey)
            throw new InvalidDataException("MFA capability response rejected.");
        return (keyId, publicKey);
    }

    /// <summary>"applied" with no code, or "rejected" with the service's error code.</summary>
    public static async Task<(string Result, string? ErrorCode)> ApplyAsync(
        Guid installationId, ExpectedPipePeer expectedMfa,
        DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc,
        string bundleSha256, byte[] bundle, CancellationToken cancellation)
    {
        JsonElement response = await ExchangeAsync(installationId, expectedMfa, new
        {
            type = "apply",
            server_time_utc = serverTimeUtc,
            observed_at_utc = observedAtUtc,
            bundle_sha256 = bundleSha256,
            bundle_b64 = Convert.ToBase64String(bundle)
        }, cancellation).ConfigureAwait(false);
        string? result = response.GetProperty("type").GetString();
        // The answer must name the bundle that was sent.
        if (result is not ("applied" or "rejected") || response.GetProperty("bundle_sha256").GetString() != bundleSha256)
            throw new InvalidDataException("MFA provisioning response rejected.");
        return (result, result == "rejected" ? response.GetProperty("error_code").GetString() : null);
    }

    /// <summary>
    /// A base64 bundle takes about 60 KB, so the request uses the full frame limit. Applying may
    /// write the MFA store, so the reply gets 30 seconds to start.
    /// </summary>
    private static async Task<JsonElement> ExchangeAsync(
        Guid installationId, ExpectedPipePeer expectedMfa, object request, CancellationToken cancellation)
    {
        using NamedPipeClientStream pipe = await LocalPipeClient.ConnectAsync(
            installationId, "mfa-provisioning", expectedMfa, cancellation, false).ConfigureAwait(false);
        await IpcFrame.WriteAsync(
            pipe, AgentV3Wire.SerializeBounded(request, IpcFrame.MaximumBytes), TimeSpan.FromSeconds(2),
            IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        using JsonDocument response = await IpcFrame.ReadWithInitialWaitAsync(
            pipe, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(2), IpcFrame.MaximumBytes, cancellation).ConfigureAwait(false);
        return response.RootElement.Clone();
    }
}
