namespace Lanlato.Agent.Store;

/// <summary>Fence transition result and whether dispatch is allowed.</summary>
public sealed record FenceGrant(StateTransition State, bool DispatchAllowed);
