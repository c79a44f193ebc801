/*
 * Immutable positional record grouping a provisioning document's identifiers, validity window,
 * policy and subject envelopes; record equality compares the Subjects array by reference, not
 * element by element.
 */
using System;

namespace Lanlato.Agent.Mfa;

public sealed record MfaProvisioningDocument(
    int SchemaVersion,
    long ProvisioningVersion,
    Guid OrganizationId,
    Guid ServerId,
    Guid AgentId,
    long AgentEpoch,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    MfaProvisioningPolicy Policy,
    MfaProvisioningEnvelope[] Subjects);
