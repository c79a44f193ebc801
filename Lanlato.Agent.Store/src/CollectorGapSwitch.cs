/*
 * Defines two immutable data records, keyed by a recovery Guid, that describe a database and
 * checkpoint switch; they hold values only and compare by value.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Store;

/// <summary>
/// Phase is a plain string, so no set of allowed phases is enforced here.
/// </summary>
internal sealed record CollectorGapSwitchJournal(
    Guid RecoveryId,
    string AuthorizationSha256,
    string Phase,
    string ActiveDatabasePath,
    string ActiveCheckpointPath,
    string OldDatabasePath,
    string OldCheckpointPath,
    string NextDatabasePath,
    string NextCheckpointPath,
    string PreviousDatabaseSha256,
    string PreviousCheckpointSha256,
    string NewDatabaseSha256,
    string NewCheckpointSha256);

/// <summary>
/// Shares RecoveryId and AuthorizationSha256 with the journal, so both can be matched to one
/// recovery.
/// </summary>
internal sealed record CollectorGapRollbackReceipt(
    Guid RecoveryId,
    string AuthorizationSha256,
    string DatabaseSha256,
    string CheckpointSha256);
