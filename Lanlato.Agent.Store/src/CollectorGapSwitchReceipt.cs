/*
 * Records one committed switch as a single immutable value, keeping the previous and active hashes
 * side by side with the active paths.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Store
{
    /// <summary>
    /// Equality compares all ten components by value.
    /// </summary>
    public sealed record CollectorGapSwitchReceipt(
        Guid RecoveryId,
        string AuthorizationSha256,
        string PreviousDatabaseSha256,
        string PreviousCheckpointSha256,
        string ActiveDatabaseSha256,
        string ActiveCheckpointSha256,
        string ActiveDatabasePath,
        string ActiveCheckpointPath,
        string SwitchDirectory,
        DateTimeOffset CommittedAtUtc);
}
