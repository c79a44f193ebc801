namespace Lanlato.Agent.Store;

/// <summary>Native package version, source and SHA-256 hash.</summary>
public sealed record NativeEvidence(string Version, string SourceId, string Sha256);
