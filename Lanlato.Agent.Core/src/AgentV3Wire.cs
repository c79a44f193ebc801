/*
 * Defines the agent v3 wire records and the helpers that turn them into bounded JSON and back.
 * Both directions use the shared Json options and pass the bytes through StrictJson.ParseObject
 * with the same size limit. Credentials are checked against an expected installation, and message
 * ids are derived deterministically.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

public sealed record AgentV3RdpSessionInventory(DateTimeOffset CollectedAt, AgentV3RdpSession[] Items);

public sealed record AgentV3FirewallProfiles(bool Domain, bool Private, bool Public);

public sealed record AgentV3WindowsHealth(
    DateTimeOffset CollectedAt,
    int? RdpPort = null,
    AgentV3FirewallProfiles? FirewallProfiles = null,
    string? DefenderStatus = null,
    bool? DefenderRealtimeEnabled = null,
    int? WindowsUpdatePendingCount = null);

public sealed record AgentV3DiskSample(string Name, long TotalBytes, long FreeBytes);

public sealed record AgentV3ResourceSample(DateTime CollectedAt, int? CpuPercent, long? MemoryTotalBytes, long? MemoryUsedBytes, AgentV3DiskSample[] Disks);

public static class AgentV3Wire
{
    /// <summary>
    /// Property names are snake_case, unknown properties and missing required constructor
    /// parameters fail deserialization, and null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static byte[] SerializeBounded<T>(T value, int maximum = 64 * 1024)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Two bytes is the shortest possible JSON object, "{}".
        if (bytes.Length is < 2 || bytes.Length > maximum) throw new InvalidDataException("Agent v3 payload bounds rejected.");
        // The output is parsed again with the same limit before it is returned; the parsed
        // document is only a check and is disposed at once.
        using var ignored = StrictJson.ParseObject(bytes, maximum);
        return bytes;
    }

    public static T DeserializeBounded<T>(ReadOnlySpan<byte> bytes, int maximum = 64 * 1024)
    {
        // Size is checked before any parsing, so an oversized response is never parsed.
        if (bytes.Length is < 2 || bytes.Length > maximum) throw new InvalidDataException("Agent v3 response bounds rejected.");
        using var document = StrictJson.ParseObject(bytes, maximum);
        // A null result, such as a literal JSON null, is rejected instead of returned.
        return JsonSerializer.Deserialize<T>(document.RootElement.GetRawText(), Json) ?? throw new InvalidDataException("Agent v3 response is missing.");
    }

    public static void ValidateCredentials(AgentV3Credentials value, Guid expectedInstallation)
    {
        // Any single failed rule throws the same exception. AccessResourceBindingEpoch is 0
        // exactly when AccessResourceId is null. The renewal token must outlive the access token.
        // Both last-server-time values must be present or both absent, and each must have a zero
        // UTC offset.
        if (value.SchemaVersion != 1 || value.AgentId < 1 || value.AgentEpoch < 1 || value.InstallationId != expectedInstallation ||
            value.OrganizationId == Guid.Empty || value.ServerId == Guid.Empty || value.AccessToken.Length is < 32 or > 512 ||
            value.RenewalToken.Length is < 32 or > 512 || value.ApiBaseUrl.Scheme != Uri.UriSchemeHttps || value.ApiBaseUrl.Query.Length != 0 ||
            value.ApiBaseUrl.Fragment.Length != 0 || value.HeartbeatSeconds is < 10 or > 300 || value.CommandWaitSeconds is < 0 or > 25 ||
            value.RenewalTokenExpiresAt <= DateTimeOffset.UtcNow || (value.TrustedCommandKeys?.Length ?? 0) > 4 || (value.CompletedCommandIds?.Length ?? 0) > 128 || value.AccessAcknowledgementSequence < 0 || value.AccessResourceBindingSequence < 0 || value.AccessResourceBindingEpoch < 0 || ((value.AccessResourceBindingEpoch == 0) != (value.AccessResourceId == null)) || value.AccessResourceId == Guid.Empty || value.RenewalTokenExpiresAt <= value.AccessTokenExpiresAt || (value.LastServerTimeUtc == null) != (value.LastServerTimeObservedAtUtc == null) || (value.LastServerTimeUtc?.Offset ?? TimeSpan.Zero) != TimeSpan.Zero || (value.LastServerTimeObservedAtUtc?.Offset ?? TimeSpan.Zero) != TimeSpan.Zero)
            throw new InvalidDataException("Agent v3 credential binding rejected.");
    }

    /// <summary>
    /// The first 16 bytes of SHA-256 over "installation|stream|sequence" form the Guid, so the same
    /// three inputs always give the same id.
    /// </summary>
    public static Guid StableMessageId(Guid installationId, string stream, long sequence) => new(SHA256.HashData(Encoding.UTF8.GetBytes($"{installationId:D}|{stream}|{sequence}")).AsSpan(0, 16));
}
