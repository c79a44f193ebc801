/*
 * Describes a relay lease renewal request in JSON, with a nested AccessLeaseRenewalRequest from
 * Lanlato.Access.Core written under authorization_request.
 */
using System.Text.Json.Serialization;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// ProposedEpoch is written as proposed_epoch; this record sets no range on it and does not check
/// it against any lease.
/// </summary>
public sealed record AccessClientRelayRenewRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("correlation_id")] Guid CorrelationId,
    [property: JsonPropertyName("resource_id")] Guid ResourceId,
    [property: JsonPropertyName("grant_id")] Guid GrantId,
    [property: JsonPropertyName("lease_id")] Guid LeaseId,
    [property: JsonPropertyName("proposed_epoch")] int ProposedEpoch,
    [property: JsonPropertyName("authorization_request")] AccessLeaseRenewalRequest AuthorizationRequest);
