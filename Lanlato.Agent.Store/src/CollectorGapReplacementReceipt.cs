/*
 * Holds the details of one prepared replacement as a single immutable value.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Store
{
    /// <summary>
    /// The positional parameters become init-only properties, and the record gets a matching
    /// deconstructor.
    /// </summary>
    public sealed record CollectorGapReplacementReceipt(
        Guid RecoveryId,
        string AuthorizationSha256,
        string DatabaseSha256,
        string CheckpointSha256,
        string ReplacementDirectory,
        DateTimeOffset PreparedAtUtc);
}
