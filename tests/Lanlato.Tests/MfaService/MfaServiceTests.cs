/*
 * Exercises the MFA worker's provisioning handling and the loading of its configuration, each
 * inside a temporary folder. The first test shares one store, request processor and clock-trust
 * object between two local helpers. Handle sends provisioning requests through
 * MfaWorker.HandleProvisioning, and Begin sends logon-begin requests through the processor. The
 * test shows that a capability request answers with the machine key, but a logon is refused until
 * an apply request delivers a bundle whose SHA-256 matches. The second test writes one complete
 * configuration, changes a single member per case, and checks which exception
 * MfaServiceConfiguration.Load raises, or that it loads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlato.Agent.Mfa;
using Lanlato.Agent.MfaService;
using Lanlato.Agent.Windows;
using Lanlato.Tests.Mfa;

namespace Lanlato.Tests.MfaService;

public sealed class MfaServiceTests
{
    [Fact]
    public void ProvisioningPipeHandling_AppliesBundle_SoLogonBeginIsChallengedInsteadOfPolicyExpired()
    {
        // The test bed supplies the binding, the machine and policy keys, the boot id, the peer
        // and the fixed Now that the store, the processor and every request share.
        using var bed = new MfaTestBed();
        var folder = Directory.CreateTempSubdirectory("lanlato-mfasvc-").FullName;
        try
        {
            // A fresh store, as after --initialize: nothing provisioned yet.
            var config = new MfaServiceConfiguration(Path.Combine(folder, "mfa.db"), Path.Combine(folder, "heartbeat.txt"), "mfa-machine-key",
                bed.Binding.InstallationId, PipePeerIdentity.ServiceSid("LanlatoMfa"), bed.Binding, 1, true);
            using var store = MfaStateStore.Create(config.DatabasePath, bed.Binding);
            var processor = new MfaRequestProcessor(store, MfaTestBed.MachineKey, MfaTestBed.PolicyKey, bed.Binding, bed.BootId);
            // Handle and Begin share this one instance, so the trust a provisioning request grants
            // is exactly what Begin reads through IsTrusted.
            var clock = new ServerClockTrust();
            // The anonymous object is serialized as written, so its snake_case member names reach
            // the worker unchanged.
            MfaProvisioningLocalResponse Handle(object request) => MfaWorker.HandleProvisioning(config, JsonSerializer.SerializeToElement(request),
                store, MfaTestBed.MachineKey, MfaTestBed.PolicyKey, clock, MfaTestBed.Now);
            // Each call builds a new Guid and nonce, so the two logons are distinct requests; the
            // processor's reply is a JSON string, parsed here so a property can be read.
            JsonElement Begin() => JsonDocument.Parse(processor.Process(MfaWireProtocol.ParseRequest(JsonSerializer.SerializeToElement(bed.Begin(Guid.NewGuid(), MfaTestBed.Nonce()))),
                bed.Peer, MfaTestBed.Now, clock.IsTrusted(MfaTestBed.Now))).RootElement;

            // The capability request alone makes the clock trusted; the logon still has no policy.
            var capability = Handle(new { type = "capability", server_time_utc = MfaTestBed.Now, observed_at_utc = MfaTestBed.Now });
            // The key id comes back from the configuration, and the public key comes back as
            // base64 SubjectPublicKeyInfo of the machine key.
            Assert.Equal(("mfa-machine-key", Convert.ToBase64String(MfaTestBed.MachineKey.ExportSubjectPublicKeyInfo())), (capability.KeyId, capability.PublicKeySpki));
            Assert.Equal("policy_expired", Begin().GetProperty("decision").GetString());

            var bundle = bed.Bundle(1);
            // The digest is lowercase hex, and the test expects the response to echo it back as
            // sent.
            var sha = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
            var applied = Handle(new { type = "apply", server_time_utc = MfaTestBed.Now, observed_at_utc = MfaTestBed.Now, bundle_sha256 = sha, bundle_b64 = Convert.ToBase64String(bundle) });
            // Expected: type "applied", version 1 matching Bundle(1), the same digest, Changed
            // true because the store held nothing before, and no error code.
            Assert.Equal(("applied", 1L, sha, true, null), (applied.Type, applied.ProvisioningVersion, applied.BundleSha256, applied.Changed, applied.ErrorCode));
            // With a policy now applied, the same kind of request yields a reply whose type is
            // "challenge" rather than a decision.
            Assert.Equal("challenge", Begin().GetProperty("type").GetString());
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Each case names one alteration; a null expected type means Load must succeed.
    /// </summary>
    [Theory]
    [InlineData("none", null)]
    [InlineData("empty", typeof(InvalidDataException))]
    [InlineData("unknown_member", typeof(JsonException))]
    [InlineData("missing_member", typeof(JsonException))]
    [InlineData("relative_path", typeof(InvalidDataException))]
    [InlineData("foreign_owner", typeof(InvalidDataException))]
    [InlineData("foreign_transport", typeof(InvalidDataException))]
    [InlineData("active_without_policy_key", typeof(InvalidDataException))]
    [InlineData("malformed_policy_key", typeof(CryptographicException))]
    public void ConfigurationLoad_Refusals(string change, Type? expected)
    {
        var folder = Directory.CreateTempSubdirectory("lanlato-mfasvc-").FullName;
        try
        {
            // The same id goes into InstallationId and into the Binding, so the baseline agrees
            // with itself; the "none" case checks that it comes back.
            var installation = Guid.NewGuid();
            var json = new JsonObject
            {
                ["DatabasePath"] = Path.Combine(folder, "mfa.db"),
                ["HeartbeatPath"] = Path.Combine(folder, "state", "heartbeat.txt"),
                ["KeyName"] = "mfa-machine-key",
                ["InstallationId"] = installation,
                ["OwnerSid"] = PipePeerIdentity.ServiceSid("LanlatoMfa"),
                ["Binding"] = JsonSerializer.SerializeToNode(new MfaStoreBinding(Guid.NewGuid(), Guid.NewGuid(), installation, Guid.NewGuid(), 3, "HOST-1")),
                ["PolicyVersion"] = 1,
                ["ActivationAllowed"] = true,
                ["TransportPeer"] = JsonSerializer.SerializeToNode(new ExpectedPipePeer(Path.Combine(folder, "Lanlato.Transport.exe"), PipePeerIdentity.ServiceSid("LanlatoTransport"))),
                ["PolicyPublicKeySpki"] = Convert.ToBase64String(MfaTestBed.PolicyKey.ExportSubjectPublicKeyInfo())
            };
            // "none" and "empty" match no case and leave the object as built.
            switch (change)
            {
                case "unknown_member": json["Extra"] = 1; break;
                case "missing_member": json.Remove("KeyName"); break;
                case "relative_path": json["DatabasePath"] = "mfa.db"; break;
                case "foreign_owner": json["OwnerSid"] = PipePeerIdentity.ServiceSid("LanlatoStore"); break;
                // Only the ServiceSid inside the TransportPeer object is replaced; its ImagePath
                // stays.
                case "foreign_transport": json["TransportPeer"]!["ServiceSid"] = PipePeerIdentity.ServiceSid("LanlatoStore"); break;
                // ActivationAllowed stays true, so this case checks that an active configuration
                // needs the policy key.
                case "active_without_policy_key": json.Remove("PolicyPublicKeySpki"); break;
                // The test expects CryptographicException, so this value passes the earlier checks
                // and is refused only when the key is read.
                case "malformed_policy_key": json["PolicyPublicKeySpki"] = "AAAA"; break;
            }
            var path = Path.Combine(folder, "mfa.json");
            // The "empty" case writes a zero-length file, which is expected to fail as
            // InvalidDataException.
            File.WriteAllText(path, change == "empty" ? "" : json.ToJsonString());
            // Record.Exception returns null when nothing is thrown, so a refusal case that loads
            // fails at IsType.
            if (expected is null) Assert.Equal(installation, MfaServiceConfiguration.Load(path).InstallationId);
            else Assert.IsType(expected, Record.Exception(() => MfaServiceConfiguration.Load(path)));
        }
        finally { Directory.Delete(folder, true); }
    }
}
