namespace Lanlato.Agent.Transport;

/// <summary>
/// A downloaded MFA provisioning state. Bundle and BundleSha256 are null, and the version 0, until
/// the server has a bundle for this installation.
/// </summary>
internal sealed record MfaProvisioningDownload(
    string State,
    long ProvisioningVersion,
    string? BundleSha256,
    byte[]? Bundle);

/// <summary>
/// A 401 or 403 from the agent API. It is not an HttpRequestException, so credential failures stay
/// separable from other HTTP errors.
/// </summary>
internal sealed class AgentV3AuthenticationException(int statusCode)
    : Exception("Agent v3 endpoint refused the credentials: " + statusCode);

/// <summary>
/// One self-diagnostic report, sent snake_case inside {installation_id, agent_epoch, events}.
/// </summary>
internal sealed record SelfDiagnosticEvent(
    Guid EventId,
    string Code,
    DateTimeOffset OccurredAt);

/// <summary>The diagnostics acknowledgement, in the form of the events acknowledgement.</summary>
internal sealed record SelfDiagnosticResponse(
    int SchemaVersion,
    int Accepted,
    int Duplicates,
    bool Replayed);
