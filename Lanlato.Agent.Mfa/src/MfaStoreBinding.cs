/*
 * Immutable identifiers plus agent epoch; processor reports AgentEpoch without policy.
 */
using System.Security.Cryptography;
using SQLitePCL;

namespace Lanlato.Agent.Mfa;

public sealed record MfaStoreBinding(Guid TenantId, Guid ServerId, Guid InstallationId, Guid AgentId, long AgentEpoch, string Computer);
