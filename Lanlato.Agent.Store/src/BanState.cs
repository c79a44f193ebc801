namespace Lanlato.Agent.Store;

/// <summary>Ban instruction row.</summary>
public sealed record BanState(Guid Id, Guid EndpointId, string Ip, string Status, DateTimeOffset CreatedUtc, DateTimeOffset ExpiresUtc);
