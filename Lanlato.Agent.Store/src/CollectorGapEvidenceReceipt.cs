/*
 * Bundles the details of one archived evidence set into a single immutable value.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Store
{
    /// <summary>
    /// Record equality compares all six components, so two receipts match only when every value
    /// matches.
    /// </summary>
    public sealed record CollectorGapEvidenceReceipt(
        Guid RecoveryId,
        string AuthorizationSha256,
        string DatabaseSha256,
        string CheckpointSha256,
        string EvidenceDirectory,
        DateTimeOffset ArchivedAtUtc);
}
