namespace Lanlato.Agent.Store;

/// <summary>Ban state transition.</summary>
public sealed record StateTransition(Guid BanId, string Status);
