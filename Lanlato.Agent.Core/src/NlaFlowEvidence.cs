/*
 * Immutable record of one network flow's endpoints, protocol, application and process.
 */
namespace Lanlato.Agent.Core;

public sealed record NlaFlowEvidence(
    long RecordId,
    DateTimeOffset SourceUtc,
    string? SourceIp,
    int SourcePort,
    string? DestinationIp,
    int DestinationPort,
    int Protocol,
    string? Application,
    int ProcessId);
