/*
 * Immutable record pairing a provisioning version with an offline policy and secret envelopes.
 */
namespace Lanlato.Agent.Mfa;

public sealed record VerifiedMfaProvisioning(
    long ProvisioningVersion,
    MfaOfflinePolicy Policy,
    MfaSecretEnvelope[] Subjects);
