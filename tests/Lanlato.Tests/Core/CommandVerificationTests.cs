/*
 * Signs JSON commands with a 3072-bit RSA key trusted as "cmd-1", binding them to the test
 * credentials' organization, server, epoch and policy version. It checks that
 * AgentV3CommandVerifier accepts them and parses update packages. It also checks that altered,
 * truncated or foreign signatures and bad packages are refused. Finally, CommandSignature must
 * canonicalize JSON so a signature ignores member order and whitespace. Each test instance creates
 * its own key and disposes it in Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlato.Agent.Core;

namespace Lanlato.Tests.Core;

public sealed class CommandVerificationTests : IDisposable
{
    /// <summary>
    /// Command sets issued_at and not_before one minute before this and expires_at nine minutes
    /// after, so every command is inside its window.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private readonly RSA key = RSA.Create(3072);
    private readonly AgentV3Credentials credentials;

    public CommandVerificationTests()
    {
        // Only the public half of key is trusted, as Base64 SubjectPublicKeyInfo under "cmd-1";
        // PolicyVersion 9 is copied into each command.
        credentials = new AgentV3Credentials(1, 7, 3, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            "access", Now.AddHours(1), "renewal", Now.AddDays(1), new Uri("https://api.example.test/"), 30, 25,
            PolicyVersion: 9, TrustBundleVersion: 2, TrustedBundleVersion: 2, TrustAcknowledgedVersion: 2,
            TrustedCommandKeys: [new AgentV3TrustedCommandKey("cmd-1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()))]);
    }

    public void Dispose() => key.Dispose();

    /// <summary>
    /// The fields tying a command to this agent come from credentials, and key_id names the only
    /// trusted key.
    /// </summary>
    private JsonObject Command(string type, JsonObject payload) => new()
    {
        ["schema_version"] = 1,
        ["command_id"] = Guid.NewGuid().ToString(),
        ["organization_id"] = credentials.OrganizationId.ToString(),
        ["server_id"] = credentials.ServerId.ToString(),
        ["agent_epoch"] = credentials.AgentEpoch,
        ["type"] = type,
        ["payload"] = payload,
        ["issued_at"] = "2026-12-15T11:59:00Z",
        ["not_before"] = "2026-12-15T11:59:00Z",
        ["expires_at"] = "2026-12-15T12:09:00Z",
        ["policy_version"] = credentials.PolicyVersion,
        ["authorization"] = new JsonObject { ["capability"] = type, ["actor_id"] = "operator@example.test" },
        ["key_id"] = "cmd-1",
        ["signature_alg"] = "PS256",
    };

    /// <summary>
    /// Returns the command as JSON with a "signature" member added, which tests parse back or hand
    /// straight to Verify.
    /// </summary>
    private byte[] Sign(JsonObject command, RSA? signer = null) =>
        PackageAuthenticity.SignForTest(Encoding.UTF8.GetBytes(command.ToJsonString()), signer ?? key);

    private static JsonObject Package() => new()
    {
        ["version"] = "3.2.1",
        ["url"] = "https://downloads.example.test/agent/3.2.1.zip",
        ["sha256"] = new string('a', 64),
        ["size_bytes"] = 1048576,
        ["publisher_thumbprint"] = new string('B', 64),
    };

    [Fact]
    public void SignedBatchCommandsVerify()
    {
        var status = Command("agent.status", new JsonObject());
        var update = Command("agent.update.install", new JsonObject
        {
            ["installation_id"] = credentials.InstallationId.ToString(),
            ["package"] = Package(),
        });
        // Clone detaches each root element from its parsed document so the batch can keep it.
        var batch = new AgentV3CommandBatch(1, 5, new[] { status, update }.Select(command =>
            JsonDocument.Parse(Sign(command)).RootElement.Clone()).ToArray(), Now);

        var verified = batch.Commands.Select(command =>
            AgentV3CommandVerifier.Verify(Encoding.UTF8.GetBytes(command.GetRawText()), credentials, Now)).ToArray();

        Assert.Equal(["agent.status", "agent.update.install"], verified.Select(command => command.Type));
        Assert.Equal(Guid.Parse(status["command_id"]!.GetValue<string>()), verified[0].CommandId);
        Assert.Null(verified[0].AgentUpdate);
        var package = verified[1].AgentUpdate!;
        Assert.Equal("3.2.1", package.Version);
        Assert.Equal(1048576, package.SizeBytes);
        Assert.Equal(new Uri("https://downloads.example.test/agent/3.2.1.zip"), package.Url);
    }

    [Fact]
    public void TamperedOrForeignSignedCommandsAreRefused()
    {
        var signed = JsonNode.Parse(Sign(Command("agent.status", new JsonObject())))!.AsObject();

        // Changing actor_id after signing fails the signature check, so the authorization object
        // is covered by it.
        var tampered = signed.DeepClone().AsObject();
        tampered["authorization"]!["actor_id"] = "someone-else";
        var error = Assert.Throws<InvalidDataException>(() => AgentV3CommandVerifier.Verify(
            Encoding.UTF8.GetBytes(tampered.ToJsonString()), credentials, Now));
        Assert.Equal("Command signature rejected.", error.Message);

        var truncated = signed.DeepClone().AsObject();
        // A signature cut to its first 511 characters is refused too.
        truncated["signature"] = truncated["signature"]!.GetValue<string>()[..511];
        Assert.Throws<InvalidDataException>(() => AgentV3CommandVerifier.Verify(
            Encoding.UTF8.GetBytes(truncated.ToJsonString()), credentials, Now));

        // A valid signature from a key outside TrustedCommandKeys is refused.
        using var other = RSA.Create(3072);
        Assert.Throws<InvalidDataException>(() => AgentV3CommandVerifier.Verify(
            Sign(Command("agent.status", new JsonObject()), other), credentials, Now));
    }

    [Fact]
    public void TheSignatureCoversContentNotMemberOrderOrWhitespace()
    {
        var signed = JsonNode.Parse(Sign(Command("agent.status", new JsonObject())))!.AsObject();
        // Rebuilds the signed object in reverse member order; DeepClone is needed because a
        // JsonNode can have only one parent. Written indented, it must still verify and
        // canonicalize to the same bytes.
        var reordered = new JsonObject(signed.Reverse().Select(pair => KeyValuePair.Create(pair.Key, pair.Value?.DeepClone())));
        var raw = Encoding.UTF8.GetBytes(reordered.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        Assert.Equal("agent.status", AgentV3CommandVerifier.Verify(raw, credentials, Now).Type);
        Assert.Equal(CommandSignature.Canonicalize(raw), CommandSignature.Canonicalize(Encoding.UTF8.GetBytes(signed.ToJsonString())));
    }

    [Fact]
    public void CanonicalFormIsSortedCompactAndMinimallyEscaped()
    {
        var input = "{ \"b\": 1, \"a\": [true, null, \"x\\n\\u0001\\u00e9/\"], \"c\": {\"z\": -0, \"y\": \"\\\"\"} }"u8;
        Assert.Equal("{\"a\":[true,null,\"x\\n\\u0001é/\"],\"b\":1,\"c\":{\"y\":\"\\\"\",\"z\":0}}",
            Encoding.UTF8.GetString(CommandSignature.Canonicalize(input)));
        // CanonicalizeWithout drops the named member, here the signature, before canonicalizing.
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString(
            CommandSignature.CanonicalizeWithout("{\"signature\":\"s\",\"a\":1}"u8, "signature", 1024)));
        // A signed object without a signature member does not verify.
        Assert.False(CommandSignature.Verify("{\"a\":1}"u8, key));
    }

    [Fact]
    public void AnInvalidUpdatePackageIsRefusedAfterTheSignature()
    {
        var package = Package();
        package["url"] = "http://downloads.example.test/agent.zip";
        var update = Command("agent.update.install", new JsonObject
        {
            ["installation_id"] = credentials.InstallationId.ToString(),
            ["package"] = package,
        });
        // The http URL is inside the signed content, so the signature passes and the package check
        // refuses it, with a message distinct from the signature error.
        var error = Assert.Throws<InvalidDataException>(() => AgentV3CommandVerifier.Verify(Sign(update), credentials, Now));
        Assert.Equal("Agent update package rejected.", error.Message);
    }
}
