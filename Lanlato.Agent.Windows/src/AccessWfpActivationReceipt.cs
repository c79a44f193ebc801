/*
 * Immutable record pairing lease and grant with activation and expiry times.
 */
namespace Lanlato.Agent.Windows;

public sealed record AccessWfpActivationReceipt(
    Guid LeaseId,
    Guid GrantId,
    DateTimeOffset ActivatedAt,
    DateTimeOffset ExpiresAt);
