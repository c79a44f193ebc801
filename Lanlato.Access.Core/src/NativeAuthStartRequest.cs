/*
 * Carries a PKCE challenge, its method and a redirect URI under snake_case JSON property names.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;
public sealed record NativeAuthStartRequest(
    [property: JsonPropertyName("pkce_challenge")] string PkceChallenge,
    [property: JsonPropertyName("pkce_method")] string PkceMethod,
    [property: JsonPropertyName("redirect_uri")] string RedirectUri);
