namespace Lanlato.Agent.Store;

/// <summary>Ingest result with the cursor, event counts and proposed bans.</summary>
public sealed record IngestResult(long Cursor, int NewEvents, int CountedFailures, Guid[] ProposedBans);
