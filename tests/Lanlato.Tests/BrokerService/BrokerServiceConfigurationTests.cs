/*
 * Checks that the broker configuration loader accepts a valid base file and rejects each bad
 * binding or role combination with a specific error. Each case writes a base JSON object, overlays
 * the case's properties after placeholder substitution, saves the result to a temporary folder and
 * loads it. A null refusal means the load must succeed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlato.Access.BrokerService;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.BrokerService;

public sealed class BrokerServiceConfigurationTests
{
    // External WireGuard for one tunnel, valid for the client, server and isolation rules.
    private const string WireGuard = """
        "AccessTunnelName":"LanlatoHost1","AccessWireGuardListenPort":51820,"AccessWireGuardConfigurationPath":"$root/LanlatoHost1.conf.dpapi",
        "AccessWgExecutablePath":"$root/wg.exe","AccessWgExecutableSha256":"$hash",
        "AccessWireGuardExecutablePath":"$root/wireguard.exe","AccessWireGuardExecutableSha256":"$hash"
        """;

    /// <summary>
    /// A null change writes an empty file, which the size check refuses. "{}" changes nothing, so
    /// the base file must load.
    /// </summary>
    [Theory]
    [InlineData("{}", null)]
    [InlineData(null, "Invalid Access broker configuration size.")]
    [InlineData("""{"Unknown":1}""", "JsonException")]
    [InlineData("""{"OwnerSid":"$core"}""", "Access broker configuration binding rejected.")]
    // The journal file name is matched case-sensitively.
    [InlineData("""{"JournalPath":"$root/Active-Plan.dpapi"}""", "Access broker configuration binding rejected.")]
    [InlineData("""{"CorePeer":{"ImagePath":"$root/LanlatoCore.exe","ServiceSid":"$broker"}}""", "Access broker Core authority binding rejected.")]
    // Everything else valid: only the portal origin's path refuses it.
    [InlineData("""{"ClientTunnelEnabled":true,"PortalOrigin":"https://portal.example/app",$wg}""", "Access client tunnel configuration rejected.")]
    [InlineData("""{"ServerEnforcementEnabled":true,"LegacyCoreAuthorityEnabled":false,$wg}""", "Access server enforcement configuration rejected.")]
    [InlineData("""{"UserIsolationEnabled":true,"ClientRoleInstalled":false,$wg}""", "Per-user isolation requires an installed client and valid WireGuard configuration.")]
    [InlineData("""{"ServerEnforcementEnabled":true,"ClientTunnelEnabled":true,"PortalOrigin":"https://portal.example",$wg}""", "Combined access requires isolated client tunnels and a separate host tunnel name.")]
    public void Load_RefusesBadBindingsAndRoleCombinations(string? change, string? refusal)
    {
        var folder = Directory.CreateTempSubdirectory("lanlato-broker-").FullName;
        try
        {
            var root = folder.Replace('\\', '/');
            // "$hash" becomes 64 "a" characters, the length of a hex SHA-256 digest. "$core" and
            // "$broker" become the two services' SIDs.
            string Fill(string text) => text.Replace("$wg", WireGuard).Replace("$root", root).Replace("$hash", new string('a', 64))
                .Replace("$core", PipePeerIdentity.ServiceSid("LanlatoCore")).Replace("$broker", PipePeerIdentity.ServiceSid("LanlatoAccessBroker"));
            // This base object is valid as written and binds OwnerSid to the broker's own service
            // SID.
            var config = JsonNode.Parse(Fill("""
                {"InstallationId":"9f1c2b3a-4d5e-4f60-8a7b-1c2d3e4f5a6b","OwnerSid":"$broker","HeartbeatPath":"$root/heartbeat.txt",
                 "JournalPath":"$root/active-plan.dpapi","CorePeer":{"ImagePath":"$root/LanlatoCore.exe","ServiceSid":"$core"},
                 "ClientImagePath":"$root/Lanlato.Access.Client.exe","WindowsDirectory":"$root/Windows","Enabled":true}
                """))!.AsObject();
            // Each property of the change replaces or adds a top-level entry. The value is cloned
            // because a JsonNode that already has a parent cannot be attached to another.
            foreach (var (name, value) in change is null ? [] : JsonNode.Parse(Fill(change))!.AsObject().ToArray())
                config[name] = value?.DeepClone();
            var path = Path.Combine(folder, "broker.json");
            File.WriteAllText(path, change is null ? "" : config.ToJsonString());

            if (refusal is null)
            {
                // On success only OwnerSid is checked, which confirms that the base values were
                // read.
                Assert.Equal(PipePeerIdentity.ServiceSid("LanlatoAccessBroker"), AccessBrokerServiceConfiguration.Load(path).OwnerSid);
                return;
            }
            var error = Record.Exception(() => AccessBrokerServiceConfiguration.Load(path));
            // A JSON parse failure is matched by its type name, because its message is not fixed.
            // Other errors are matched by their exact message.
            Assert.Equal(refusal, error is JsonException ? nameof(JsonException) : error?.Message);
        }
        finally { Directory.Delete(folder, true); }
    }
}
