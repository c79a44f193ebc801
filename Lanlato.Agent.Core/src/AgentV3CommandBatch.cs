/*
 * Records for a server command batch, whose commands stay raw JSON elements, and for one verified
 * command, whose optional fields default to null or false.
 */
namespace Lanlato.Agent.Core;

public sealed record AgentV3CommandBatch(
    int SchemaVersion,
    long Sequence,
    System.Text.Json.JsonElement[] Commands,
    DateTimeOffset ServerTime);

public sealed record AgentV3VerifiedCommand(
    Guid CommandId,
    string Type,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    CollectorGapRecoveryAuthorization? GapRecovery = null,
    DateTimeOffset? WindowsUpdateStartDeadline = null,
    bool RequirePendingUpdate = false,
    string? ApprovedSessionDigest = null,
    AgentV3UpdatePackage? AgentUpdate = null);
