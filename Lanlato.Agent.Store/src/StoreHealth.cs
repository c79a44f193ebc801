namespace Lanlato.Agent.Store;

/// <summary>Store-health report.</summary>
public sealed record StoreHealth(long Cursor, long Attempts, long LiveBans, long PendingOutbox, NativeEvidence Native, string JournalMode, string Integrity);
