namespace Lanlato.Agent.Windows;

/// <summary>
/// One session that a maintenance restart would end, as the restart review lists it. The list's
/// order and serialised form are what its SessionDigest covers.
/// </summary>
public sealed record WindowsRestartSession(
    int SessionId,
    string Username,
    string? Domain,
    string State,
    string? StationName,
    string? ClientIp,
    string? ClientName,
    string Protocol,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? DisconnectedAt);
