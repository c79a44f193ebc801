/*
 * Holds the host's consent for RDP and for WinRM over HTTPS, reads and writes it as a small
 * versioned JSON record, and checks whether an Access policy's protocol and ports fit that
 * consent. A separate evaluator turns WinRM consent and two optional observations into a status.
 */
using System.Text.Json;

namespace Lanlato.Agent.Core;

public sealed record AccessHostServicePermissions(bool RdpAllowed, bool WinRmHttpsAllowed)
{
    /// <summary>
    /// Default allows RDP but not WinRM over HTTPS; Denied allows neither.
    /// </summary>
    public static AccessHostServicePermissions Default { get; } = new(true, false);
    public static AccessHostServicePermissions Denied { get; } = new(false, false);
    /// <summary>
    /// RDP accepts any valid TCP port and ignores UDP, WinRM over HTTPS only port 5986 with UDP
    /// off, and any other protocol is refused.
    /// </summary>
    public bool Allows(string protocol, int tcpPort, bool udpEnabled) => protocol switch
    {
        "rdp" => RdpAllowed && tcpPort is >= 1 and <= 65535,
        "winrm_https" => WinRmHttpsAllowed && tcpPort == 5986 && !udpEnabled,
        _ => false,
    };

    public bool Allows(AgentV3AccessPolicy policy) =>
        Allows(policy.Protocol, policy.TcpPort, policy.UdpEnabled);

    public static AccessHostServicePermissions Parse(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length is < 2 or > 1024) throw new InvalidDataException("Host service permission record bounds rejected.");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Host service permission record rejected.");
        // JsonDocument keeps repeated names, so duplicates are caught here instead of one value
        // silently winning.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
            if (!properties.TryAdd(property.Name, property.Value))
                throw new InvalidDataException("Duplicate host service permission.");
        // Exactly three properties: schema_version must be the integer 1 and both flags real JSON
        // booleans, so extra or missing fields fail.
        if (properties.Count != 3 || !properties.TryGetValue("schema_version", out var schema)
            || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var version) || version != 1
            || !properties.TryGetValue("rdp_allowed", out var rdp)
            || !properties.TryGetValue("winrm_https_allowed", out var winRm)
            || rdp.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || winRm.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Host service permission schema rejected.");
        return new(rdp.GetBoolean(), winRm.GetBoolean());
    }

    /// <summary>
    /// Writes the same three names Parse expects, so the output reads back as an equal record.
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema_version = 1,
        rdp_allowed = RdpAllowed,
        winrm_https_allowed = WinRmHttpsAllowed,
    });
}

public static class AccessHostWinRmDiagnostics
{
    public static AccessHostWinRmStatus Evaluate(
        bool consent,
        bool? running,
        bool? listening)
    {
        // Checks stop at the first gap: without consent nothing observed is consulted, listening
        // matters only once the service is known to run, and even a listening port is reported as
        // unverified.
        if (!consent) return AccessHostWinRmStatus.NotPermitted;
        if (running is null) return AccessHostWinRmStatus.ObservationUnavailable;
        if (!running.Value) return AccessHostWinRmStatus.ServiceNotRunning;
        if (listening is null) return AccessHostWinRmStatus.ObservationUnavailable;
        if (!listening.Value) return AccessHostWinRmStatus.HttpsPortNotListening;
        return AccessHostWinRmStatus.HttpsPortObservedUnverified;
    }
}
