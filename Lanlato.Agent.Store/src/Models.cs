/*
 * Immutable value-compared records that carry a store's binding, its endpoint, its initial state
 * and each batch of audit failures to ingest.
 */
using System;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Store;

public sealed record StoreBinding(ServerScope Scope, Guid InstallationId, string Computer);
public sealed record EndpointDefinition(Guid Id, string Address, int Port, long MappingVersion, bool Verified);
/// <summary>
/// Omitted trailing arguments leave no collector anchor and no collection start time, and set the
/// policy version to 1.
/// </summary>
public sealed record StoreInitialization(
    StoreBinding Binding,
    EndpointDefinition Endpoint,
    string[] Allowlist,
    Guid LogGeneration,
    long TailRecordId,
    CollectorCheckpoint? CollectorAnchor = null,
    long PolicyVersion = 1,
    DateTimeOffset? CollectionNotBeforeUtc = null);
/// <summary>
/// The Before and After checkpoints are null when omitted.
/// </summary>
public sealed record IngestBatch(
    Guid TransactionId,
    ServerScope Scope,
    Guid LogGeneration,
    long ExpectedCursor,
    long NextCursor,
    AuditFailure[] Events,
    DateTimeOffset NowUtc,
    bool ClockTrusted,
    bool HistoricalImport,
    bool SourceGap,
    CollectorCheckpoint? Before = null,
    CollectorCheckpoint? After = null);
