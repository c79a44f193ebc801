/*
 * Define the JSON result of a lease renewal as one positional record whose snake_case key names
 * come from System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// The record keeps three epoch numbers (expected, proposed and current lease) beside the grant,
/// enforcement and proposed expiry times and the server's clock. No member is optional or ignored,
/// so every key is written.
/// </summary>
public sealed record AccessLeaseRenewalResponse(
    [property: JsonPropertyName("request_id")]
    Guid RequestId,
    [property: JsonPropertyName("grant_id")]
    Guid GrantId,
    [property: JsonPropertyName("lease_id")]
    Guid LeaseId,
    [property: JsonPropertyName("resource_id")]
    Guid ResourceId,
    [property: JsonPropertyName("expected_epoch")]
    int ExpectedEpoch,
    [property: JsonPropertyName("proposed_epoch")]
    int ProposedEpoch,
    [property: JsonPropertyName("lease_epoch")]
    int LeaseEpoch,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("ready")]
    bool Ready,
    [property: JsonPropertyName("grant_expires_at")]
    DateTimeOffset GrantExpiresAt,
    [property: JsonPropertyName("enforcement_expires_at")]
    DateTimeOffset EnforcementExpiresAt,
    [property: JsonPropertyName("proposed_expires_at")]
    DateTimeOffset ProposedExpiresAt,
    [property: JsonPropertyName("server_time")]
    DateTimeOffset ServerTime);
