namespace Lanlato.Agent.Windows;

/// <summary>
/// Original is the endpoint read before the switch and the rollback target; Active is the
/// verified endpoint the peer uses now.
/// </summary>
public sealed record WireGuardRelayEndpointActivation(
    WireGuardEndpointObservation Original,
    WireGuardEndpointObservation Active);
