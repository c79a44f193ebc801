using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;

/// <summary>
/// Reads the Security log in record order from a checkpoint. A checkpoint names a record and the
/// SHA-256 of its XML, the same hash AuditEventParser gives as XmlSha256, so a cleared, wrapped or
/// rewritten log shows as a source gap instead of a silent jump.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SecurityEventCollector
{
    // The events AuditEventParser reads and the Store ingests; other ids lack the fields Parse
    // requires.
    private const string EventIds = "(EventID=4624 or EventID=4625 or EventID=4634 or EventID=4778 or EventID=4779)";
    // The Store takes at most 64 events and 65,536 serialised bytes per batch; the margin leaves
    // room for the checkpoints and the IPC envelope.
    private const int MaximumEvents = 64, MaximumEventBytes = 60_000;

    /// <summary>
    /// The newest matching record under a new generation. The generation is not taken from the
    /// log: the installer seeds the Store with it, and gap recovery brings another one.
    /// </summary>
    public CollectorCheckpoint CaptureTail()
    {
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, $"*[System[{EventIds}]]")
            { ReverseDirection = true });
        using var record = reader.ReadEvent();
        return record is null ? new(Guid.NewGuid(), 0, "") : new(Guid.NewGuid(), record.RecordId!.Value, Hash(record.ToXml()));
    }

    public CollectedBatch Read(CollectorCheckpoint checkpoint)
    {
        CollectorRecovery.ValidateCheckpoint(checkpoint);
        if (checkpoint.RecordId > 0)
        {
            // The anchor may be any event id, so it is fetched by record id alone.
            using var anchorReader = new EventLogReader(new EventLogQuery("Security", PathType.LogName,
                $"*[System[EventRecordID={checkpoint.RecordId}]]"));
            using var anchor = anchorReader.ReadEvent();
            if (anchor is null) return new(checkpoint, checkpoint, [], true, "anchor_missing");
            if (Hash(anchor.ToXml()) != checkpoint.AnchorSha256) return new(checkpoint, checkpoint, [], true, "anchor_mismatch");
        }
        var events = new List<AuditFailure>();
        var after = checkpoint;
        var bytes = 0;
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName,
            $"*[System[{EventIds} and EventRecordID>{checkpoint.RecordId}]]"));
        while (events.Count < MaximumEvents && reader.ReadEvent() is { } record)
            using (record)
            {
                var xml = record.ToXml();
                AuditFailure parsed;
                try { parsed = AuditEventParser.Parse(xml); }
                catch (InvalidDataException)
                {
                    // A record the parser refuses is passed over, anchored like any other, so one
                    // malformed record cannot hold the log back.
                    after = new(checkpoint.Generation, record.RecordId!.Value, Hash(xml));
                    continue;
                }
                // Measured as the Store serialises its batch; the record that would pass the
                // budget opens the next batch.
                bytes += JsonSerializer.SerializeToUtf8Bytes(parsed).Length;
                if (bytes > MaximumEventBytes) break;
                events.Add(parsed);
                after = new(checkpoint.Generation, parsed.RecordId, parsed.XmlSha256);
            }
        return new(checkpoint, after, [.. events], false, "");
    }

    private static string Hash(string xml) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))).ToLowerInvariant();
}
