/*
 * Loads the agent's v3 command capability contract from an embedded JSON resource and accepts it
 * only if it matches an allowlist written into the code. LoadEmbedded reads the resource and
 * parses it with StrictJson. It requires exact property sets and version 1 for both schema and
 * protocol, then checks each command entry against fixed combinations of type, capability, effect,
 * payload kind and TTL. The result is an ordinal dictionary keyed by command type, read by TryGet
 * and Commands, and any deviation throws InvalidDataException instead of loading part of the
 * contract.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Core;

public sealed record AgentV3Capability(
    string Type,
    string Capability,
    string Effect,
    string PayloadKind,
    int MaxTtlSeconds);

/// <summary>
/// Instances are built only by LoadEmbedded, through the private constructor.
/// </summary>
public sealed class AgentV3CapabilityContract
{
    private const string ResourceName = "Lanlato.Agent.Core.Contracts.agent-v3-capabilities-v1.json";
    /// <summary>
    /// Keyed by command type with ordinal comparison, so lookups are case-sensitive, and it is not
    /// modified after construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, AgentV3Capability> commands;

    private AgentV3CapabilityContract(
        int schemaVersion,
        int protocolMajor,
        IReadOnlyDictionary<string, AgentV3Capability> commands)
    {
        SchemaVersion = schemaVersion;
        ProtocolMajor = protocolMajor;
        this.commands = commands;
    }

    public int SchemaVersion { get; }

    public int ProtocolMajor { get; }

    /// <summary>
    /// Returns a new array on each read rather than the dictionary's own collection.
    /// </summary>
    public IReadOnlyCollection<AgentV3Capability> Commands => commands.Values.ToArray();

    /// <summary>
    /// When the type is absent it returns false, and capability is null despite its non-nullable
    /// type.
    /// </summary>
    public bool TryGet(string type, out AgentV3Capability capability) => commands.TryGetValue(type, out capability!);

    public static AgentV3CapabilityContract LoadEmbedded()
    {
        using Stream stream = typeof(AgentV3CapabilityContract).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Embedded v3 capability contract is missing.");
        using var memory = new MemoryStream();
        // The stream is copied to memory because StrictJson.ParseObject is given a byte array.
        stream.CopyTo(memory);
        using JsonDocument document = StrictJson.ParseObject(memory.ToArray(), 65536);
        JsonElement root = document.RootElement;
        // The top level must have exactly these three properties, and versions other than 1 are
        // refused before any command is read.
        RequireProperties(root, "schema_version", "protocol_major", "commands");
        int schemaVersion = RequiredInt(root, "schema_version");
        int protocolMajor = RequiredInt(root, "protocol_major");
        if (schemaVersion != 1 || protocolMajor != 1)
        {
            throw new InvalidDataException("Unsupported v3 capability contract version.");
        }

        JsonElement entries = root.GetProperty("commands");
        if (entries.ValueKind != JsonValueKind.Array || entries.GetArrayLength() is < 1 or > 64)
        {
            throw new InvalidDataException("Invalid v3 capability command list.");
        }

        var result = new Dictionary<string, AgentV3Capability>(StringComparer.Ordinal);
        foreach (JsonElement entry in entries.EnumerateArray())
        {
            RequireProperties(entry, "type", "capability", "effect", "payload_kind", "max_ttl_seconds");
            string type = RequiredAscii(entry, "type", 64);
            string capability = RequiredAscii(entry, "capability", 64);
            string effect = RequiredAscii(entry, "effect", 32);
            string payloadKind = RequiredAscii(entry, "payload_kind", 32);
            int maxTtl = RequiredInt(entry, "max_ttl_seconds");
            // Each entry must equal one of these fixed tuples exactly, so windows.reboot with
            // max_ttl_seconds 600 matches none and is rejected as unsafe. Ten types are allowed,
            // and since duplicates fail below, a valid contract holds at most ten commands.
            bool agentStatus = type == "agent.status" && capability == "agent.status" &&
                               effect == "read_only" && payloadKind == "empty_object" && maxTtl == 3600;
            bool gapRecovery = type == "collector.gap_recover" && capability == "collector.gap_recover" &&
                               effect == "privileged_recovery" && payloadKind == "collector_gap_recovery_v1" &&
                               maxTtl == 600;
            // Covers two types, and each must have a capability equal to its own type.
            bool windowsRefresh = type is "windows.health.refresh" or "windows.local_users.refresh" &&
                                  capability == type && effect == "read_only" &&
                                  payloadKind == "empty_object" && maxTtl == 300;
            bool windowsUpdateCheck = type == "windows.update.check" && capability == type &&
                                      effect == "read_only" && payloadKind == "empty_object" && maxTtl == 900;
            bool windowsUpdateInstall = type == "windows.update.install" && capability == type &&
                                        effect == "windows_maintenance" &&
                                        payloadKind == "windows_update_install_v1" && maxTtl == 4800;
            bool windowsReboot = type == "windows.reboot" && capability == type &&
                                 effect == "windows_maintenance" &&
                                 payloadKind == "windows_reboot_v1" && maxTtl == 4800;
            bool windowsRebootReview = type == "windows.reboot.review" && capability == type &&
                                       effect == "windows_maintenance" &&
                                       payloadKind == "windows_reboot_review_v1" && maxTtl == 4800;
            bool windowsDefenderQuickScan = type == "windows.defender.quick_scan" && capability == type &&
                                            effect == "windows_maintenance" &&
                                            payloadKind == "windows_defender_quick_scan_v1" && maxTtl == 4800;
            bool agentUpdateInstall = type == "agent.update.install" && capability == type &&
                                      effect == "agent_update" && payloadKind == "agent_update_v1" &&
                                      maxTtl == 3600;
            if (!agentStatus && !gapRecovery && !windowsRefresh && !windowsUpdateCheck &&
                !windowsUpdateInstall && !windowsReboot && !windowsRebootReview &&
                !windowsDefenderQuickScan && !agentUpdateInstall)
            {
                throw new InvalidDataException("Unsafe v3 capability entry.");
            }

            // TryAdd fails on a repeated type, so each type appears once even when two entries are
            // identical.
            if (!result.TryAdd(type, new AgentV3Capability(type, capability, effect, payloadKind, maxTtl)))
            {
                throw new InvalidDataException("Duplicate v3 command type.");
            }
        }

        return new AgentV3CapabilityContract(schemaVersion, protocolMajor, result);
    }

    /// <summary>
    /// Accepts only a JSON number that fits Int32, so a string such as "3600" or a value like
    /// 3000000000 throws.
    /// </summary>
    private static int RequiredInt(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement property) &&
        property.ValueKind == JsonValueKind.Number &&
        property.TryGetInt32(out int result)
            ? result
            : throw new InvalidDataException($"Invalid {name} in v3 capability contract.");

    private static string RequiredAscii(JsonElement value, string name, int maximum)
    {
        if (!value.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Invalid {name} in v3 capability contract.");
        }

        string result = property.GetString()!;
        // Allows 1 to maximum characters from '!' to '~', so spaces, control characters and
        // non-ASCII are refused.
        if (result.Length < 1 || result.Length > maximum || result.Any(character => character is < '!' or > '~'))
        {
            throw new InvalidDataException($"Invalid {name} in v3 capability contract.");
        }

        return result;
    }

    private static void RequireProperties(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("V3 capability contract object expected.");
        }

        // Sorting both name lists makes property order irrelevant, while an extra, missing or
        // repeated name changes the list and fails the comparison.
        string[] actual = value.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal).ToArray();
        string[] wanted = expected.Order(StringComparer.Ordinal).ToArray();
        if (!actual.SequenceEqual(wanted, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Unknown or missing v3 capability contract field.");
        }
    }
}
