/*
 * Holds the gap-recovery settings and a result record; SupervisorConfig.Load accepts the settings
 * only when an installation id is set and the eight other paths lie under DataRoot.
 */
using Lanlato.Agent.Store;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Lanlato.Agent.Supervisor;
internal sealed record SupervisorGapRecoveryConfig(
    string DataRoot, string DatabasePath, string CheckpointPath,
    string TransportSpoolDirectory, string EvidenceRoot,
    string ReplacementRoot, string SwitchRoot, string ManagementProofDirectory,
    string ReplayDirectory, StoreBinding Binding);

internal sealed record SupervisorGapRecoveryResult(
    string Status, string ErrorCode, bool Executed);
