/*
 * Builds an MFA fixture over a real SQLite store in a temp folder, with everything pinned to one
 * fixed instant. The secret envelope, policy and provisioning bundle are signed or encrypted with
 * the shared RSA keys and checked with those same keys, so their bindings and expiry must agree.
 * Tests build requests with Begin or Challenge and pass them through Send, which goes through the
 * wire parser and the processor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlato.Agent.Mfa;

namespace Lanlato.Tests.Mfa;

/// <summary>
/// A real SQLite store in a temp folder, provisioned with version 1 through MfaProvisioningCodec and
/// ApplyProvisioning as the service does, and a processor over it for boot counter 7.
/// </summary>
internal sealed class MfaTestBed : IDisposable
{
    // RSA-3072 generation is slow, so one machine key and one policy key serve every test.
    internal static readonly RSA MachineKey = RSA.Create(3072), PolicyKey = RSA.Create(3072);
    /// <summary>
    /// A fixed clock keeps TOTP codes, policy windows and expiry checks the same on every run.
    /// </summary>
    internal static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    internal static readonly byte[] Secret = Encoding.ASCII.GetBytes("12345678901234567890");
    internal const string Sid = "S-1-5-21-1000-2000-3000-1001";
    // The bundle's wire form: snake_case names, enums as their snake_case names.
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) } };
    private static readonly DateTimeOffset Expires = Now.AddDays(7);
    internal readonly MfaStoreBinding Binding = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 3, "HOST-1");
    internal readonly MfaPeer Peer = new(4242, 133_000_000_000_000_000, 2);
    internal readonly Guid BootId;
    internal readonly MfaStateStore Store;
    internal readonly MfaRequestProcessor Processor;
    /// <summary>
    /// Each instance has its own temp folder, so tests do not share a database.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lanlato-mfa-").FullName;
    private readonly MfaSecretEnvelope envelope;

    internal MfaTestBed()
    {
        // The boot id depends on the installation id and counter 7. Begin sends it, and the
        // processor is built with it.
        BootId = MfaBootIdentity.Derive(Binding.InstallationId, 7);
        // The envelope is tied to the same SID, tenant, server, agent, epoch and provisioning
        // version 1 as the bundle that carries it.
        envelope = MfaSecretCryptography.Encrypt(new("mfa-machine-key", Sid, Binding.TenantId, Binding.ServerId, Binding.AgentId, Binding.AgentEpoch, 1, "totp", Expires), Secret, MachineKey);
        Store = MfaStateStore.Create(Path.Combine(folder, "mfa.db"), Binding);
        // Provisioning must succeed here, or no test can reach the processor.
        Assert.True(Store.ApplyProvisioning(Verify(Bundle(1)), Now, true, PolicyKey, MachineKey));
        Processor = new MfaRequestProcessor(Store, MachineKey, PolicyKey, Binding, BootId);
    }

    /// <summary>
    /// The policy became valid an hour before Now, expires with the envelope, fails closed and
    /// covers only RDP logon.
    /// </summary>
    internal MfaOfflinePolicy Policy(long version, params string[] sids) => MfaOfflinePolicyCodec.Issue(Binding.TenantId, Binding.ServerId, Binding.AgentId, Binding.AgentEpoch,
        version, Now.AddHours(-1), Expires, MfaOutageMode.FailClosed, sids, [MfaScenario.RdpLogon], "policy-key-1", PolicyKey);

    internal byte[] Bundle(long version)
    {
        var policy = Policy(version, Sid);
        // Wire turns the anonymous object's names into snake_case, such as provisioning_version.
        return JsonSerializer.SerializeToUtf8Bytes(new { SchemaVersion = 1, ProvisioningVersion = version, OrganizationId = Binding.TenantId, Binding.ServerId, Binding.AgentId,
            Binding.AgentEpoch, policy.IssuedAt, policy.ExpiresAt, Policy = policy, Subjects = new[] { envelope } }, Wire);
    }

    /// <summary>
    /// Tests can pass another binding to check that a bundle issued for this one is rejected.
    /// </summary>
    internal VerifiedMfaProvisioning Verify(byte[] bundle, MfaStoreBinding? binding = null) => MfaProvisioningCodec.Verify(bundle, binding ?? Binding, Now, true, PolicyKey, MachineKey);

    /// <summary>
    /// The code is for the 30-second step that contains Now, matching the clock given to Process.
    /// </summary>
    internal static string Code() => TotpVerifier.GenerateForTest(Secret, Now.ToUnixTimeSeconds() / 30);

    /// <summary>
    /// Sends one request as the worker does: JSON parsed by MfaWireProtocol, the reply parsed back.
    /// </summary>
    internal JsonElement Send(Dictionary<string, object> request, MfaPeer? peer = null, bool clockTrusted = true)
        => JsonDocument.Parse(Processor.Process(MfaWireProtocol.ParseRequest(JsonSerializer.SerializeToElement(request)), peer ?? Peer, Now, clockTrusted)).RootElement;

    /// <summary>
    /// The scenario must be rdp_logon to match the policy's single scenario, and the session id
    /// must match the peer's.
    /// </summary>
    internal Dictionary<string, object> Begin(Guid attempt, string nonce) => new() { ["type"] = "begin", ["attempt_id"] = attempt, ["connection_nonce"] = nonce,
        ["subject_sid"] = Sid, ["boot_id"] = BootId, ["windows_session_id"] = Peer.WindowsSessionId, ["scenario"] = "rdp_logon" };

    /// <summary>
    /// Begins a fresh attempt and returns the verify request for its challenge.
    /// </summary>
    internal Dictionary<string, object> Challenge(string code)
    {
        var (attempt, nonce) = (Guid.NewGuid(), Nonce());
        var challenge = Send(Begin(attempt, nonce));
        Assert.Equal("challenge", challenge.GetProperty("type").GetString());
        // The verify request repeats the attempt and connection nonce from Begin and echoes the
        // challenge nonce from the reply.
        return new() { ["type"] = "verify", ["attempt_id"] = attempt, ["connection_nonce"] = nonce,
            ["challenge_nonce"] = challenge.GetProperty("challenge_nonce").GetString()!, ["method"] = "totp", ["code"] = code };
    }

    /// <summary>
    /// 32 random bytes in unpadded base64url come to 43 characters.
    /// </summary>
    internal static string Nonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The store is disposed first so the database file is released before the folder is deleted.
    /// </summary>
    public void Dispose() { Store.Dispose(); Directory.Delete(folder, true); }
}
