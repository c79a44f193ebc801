using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Lanlato.Agent.Core;

/// <summary>
/// Reads the Security log in record order from a checkpoint. A checkpoint names a record and the
/// SHA-256 of its XML, the same hash AuditEventParser gives as XmlSha256, so a cleared, wrapped or
/// rewritten log shows as a source gap instead of a silent jump.
/// </summary>
internal sealed class SecurityEventCollector
{
    // The events AuditEventParser reads and the Store ingests; other ids lack the fields Parse
    // requires. TCP flow records (5156), the only ones VerifyNlaFlow accepts, are read as well to
    // attach NLA flows and are never sent.
    private const string EventIds = "(System[(EventID=4624 or EventID=4625 or EventID=4634 or EventID=4778 or EventID=4779)] or " +
                                    "(System[EventID=5156] and EventData[Data[@Name='Protocol']=6]))";
    // The Store takes at most 64 events and 65,536 serialised bytes per batch; the margin leaves
    // room for the checkpoints and the IPC envelope.
    private const int MaximumEvents = 64, MaximumEventBytes = 60_000;
    // Flows from earlier reads too, since a flow and its failure often fall in different polls;
    // those older than MaximumNlaFlowAge against the newest are dropped.
    private readonly Queue<NlaFlowEvidence> flows = new();

    /// <summary>
    /// The newest matching record under a new generation. The generation is not taken from the
    /// log: the installer seeds the Store with it, and gap recovery brings another one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public CollectorCheckpoint CaptureTail()
    {
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, $"*[{EventIds}]")
            { ReverseDirection = true });
        using var record = reader.ReadEvent();
        return record is null ? new(Guid.NewGuid(), 0, "") : new(Guid.NewGuid(), record.RecordId!.Value, Hash(record.ToXml()));
    }

    [SupportedOSPlatform("windows")]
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
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName,
            $"*[{EventIds} and System[EventRecordID>{checkpoint.RecordId}]]"));
        return Collect(checkpoint, Records(reader));
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<(long RecordId, string Xml)> Records(EventLogReader reader)
    {
        while (reader.ReadEvent() is { } record)
            using (record) yield return (record.RecordId!.Value, record.ToXml());
    }

    /// <summary>The records after the checkpoint, in record order, as one batch.</summary>
    internal CollectedBatch Collect(CollectorCheckpoint checkpoint, IEnumerable<(long RecordId, string Xml)> records)
    {
        var events = new List<AuditFailure>();
        var after = checkpoint;
        var bytes = 0;
        using var next = records.GetEnumerator();
        while (events.Count < MaximumEvents && next.MoveNext())
        {
            var (recordId, xml) = next.Current;
            AuditFailure parsed;
            try
            {
                // A flow record is kept for the failures after it and anchored, never sent.
                if (Flow(recordId, xml) is { } flow)
                {
                    while (flows.TryPeek(out var old) && flow.SourceUtc - old.SourceUtc > RdpAdmission.MaximumNlaFlowAge) flows.Dequeue();
                    flows.Enqueue(flow);
                    after = new(checkpoint.Generation, recordId, Hash(xml));
                    continue;
                }
                parsed = AuditEventParser.Parse(xml);
            }
            catch (InvalidDataException)
            {
                // A record the parser refuses is passed over, anchored like any other, so one
                // malformed record cannot hold the log back.
                after = new(checkpoint.Generation, recordId, Hash(xml));
                continue;
            }
            // A type-3 failure carries the latest earlier flow from its address and port (any
            // port when the 4625 gives 0) within MaximumNlaFlowAge, for VerifyNlaFlow to judge.
            var failure = parsed;
            if (failure is { EventId: 4625, LogonType: 3 })
                parsed = failure with { NlaFlow = flows.Where(f => f.RecordId < failure.RecordId && f.SourceUtc <= failure.SourceUtc &&
                    failure.SourceUtc - f.SourceUtc <= RdpAdmission.MaximumNlaFlowAge && SameAddress(f.SourceIp, failure.SourceIp) &&
                    (failure.SourcePort == 0 || f.SourcePort == failure.SourcePort)).MaxBy(f => f.RecordId) };
            // Measured as the Store serialises its batch; the record that would pass the
            // budget opens the next batch.
            bytes += JsonSerializer.SerializeToUtf8Bytes(parsed).Length;
            if (bytes > MaximumEventBytes) break;
            events.Add(parsed);
            after = new(checkpoint.Generation, parsed.RecordId, parsed.XmlSha256);
        }
        return new(checkpoint, after, [.. events], false, "");
    }

    /// <summary>
    /// A 5156 record as NlaFlowEvidence, or null for any other event. On an inbound (%%14592)
    /// connection Windows gives the local side as SourceAddress and SourcePort, so the sides swap:
    /// the evidence's source is the remote client and its destination the local endpoint.
    /// </summary>
    private static NlaFlowEvidence? Flow(long recordId, string xml)
    {
        var root = XElement.Parse(xml);
        var ns = root.Name.Namespace;
        var system = root.Element(ns + "System");
        if (system?.Element(ns + "EventID")?.Value != "5156") return null;
        string? Field(string name) => root.Element(ns + "EventData")?.Elements(ns + "Data").FirstOrDefault(e => (string?)e.Attribute("Name") == name)?.Value;
        int Number(string name) => int.TryParse(Field(name), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        if (!DateTimeOffset.TryParse(system.Element(ns + "TimeCreated")?.Attribute("SystemTime")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sourceUtc))
            throw new InvalidDataException("Invalid flow timestamp.");
        var (from, to) = Field("Direction") == "%%14592" ? ("Dest", "Source") : ("Source", "Dest");
        return new(recordId, sourceUtc, Field(from + "Address"), Number(from + "Port"), Field(to + "Address"), Number(to + "Port"),
            Number("Protocol"), Field("Application"), Number("ProcessID"));
    }

    // Compared as VerifyNlaFlow compares them, so "::ffff:203.0.113.5" finds a flow from 203.0.113.5.
    private static bool SameAddress(string? flow, string failure)
    {
        try { return IpPolicy.Parse(flow ?? "").Equals(IpPolicy.Parse(failure)); }
        catch (FormatException) { return false; }
    }

    private static string Hash(string xml) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))).ToLowerInvariant();
}
