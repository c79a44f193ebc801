/*
 * Defines the records for a two-step native sign-in. A start response hands out a transaction id,
 * state and browser URI. An exchange request sends values of the same names and types back with an
 * authorization code and a PKCE verifier, and the response returns a session token.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

/// <summary>
/// ExpiresAt is a DateTimeOffset, so the offset given in the JSON is kept.
/// </summary>
public sealed record NativeAuthStartResponse(
    [property: JsonPropertyName("transaction_id")] Guid TransactionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("browser_uri")] string BrowserUri,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Pairs the authorization code with its PKCE verifier.
/// </summary>
public sealed record NativeAuthExchangeRequest(
    [property: JsonPropertyName("transaction_id")] Guid TransactionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("authorization_code")] string AuthorizationCode,
    [property: JsonPropertyName("pkce_verifier")] string PkceVerifier);

/// <summary>
/// Organization and user ids are longs, unlike the Guid transaction id.
/// </summary>
public sealed record NativeAuthExchangeResponse(
    [property: JsonPropertyName("organization_id")] long OrganizationId,
    [property: JsonPropertyName("user_id")] long UserId,
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
