/*
 * Immutable per-provider and per-source tally of sightings, with first and last times and default
 * assessment labels.
 */
namespace Lanlato.Agent.Core;

public sealed record AiDiscoveryObservation(
    ServerScope Scope,
    AiProvider Provider,
    AiMetadataSource Source,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    long Count,
    string Confidence = "low",
    string Risk = "unassessed",
    string PolicyClass = "report_only");
