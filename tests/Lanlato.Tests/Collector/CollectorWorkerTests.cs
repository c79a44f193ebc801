/*
 * Checks the collector worker's crash recovery and checkpoint handling, and the Security event
 * collector's batching. The first test drives CollectorWorker through a scripted log reader, a
 * Store cursor and an ingest delegate that can fail before or after committing. It restarts
 * workers between cycles to check three things: a pending batch is resent under its request id, a
 * committed but unacknowledged batch is settled without resending, and a missing anchor holds the
 * worker as degraded. The other tests cover strict checkpoint parsing and how a logon failure
 * picks up an earlier flow record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanlato.Tests.Collector;

public sealed class CollectorWorkerTests
{
    /// <summary>
    /// Gives every record a distinct, reproducible lowercase hex SHA-256 over "record {id}" as its
    /// anchor, so a checkpoint can be matched to a record by both id and hash.
    /// </summary>
    private static string Sha(long id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"record {id}"))).ToLowerInvariant();

    [Fact]
    public async Task Worker_ReconcilesBeforeIngest_AndCrashesAroundTheStoreResumeWithoutLossOrDoubleIngest()
    {
        var folder = Directory.CreateTempSubdirectory("lanlato-collector-").FullName;
        try
        {
            var configuration = new CollectorServiceConfiguration(
                Path.Combine(folder, "heartbeat.txt"), Path.Combine(folder, "checkpoint.json"), Path.Combine(folder, "spool"));
            var generation = Guid.NewGuid();
            // The Security log as the reader sees it; records are anchored by their own hash.
            var log = new long[] { 2, 4, 5, 7, 8, 9 }.Select(id => new AuditFailure("Microsoft-Windows-Security-Auditing", "Security", "HOST",
                id, DateTimeOffset.UnixEpoch.AddSeconds(id), 4625, 10, "203.0.113.5", 0xC000006D, 0xC000006A, Sha(id))).ToList();
            // Acts as the event reader: from a checkpoint it returns up to three records after its
            // id, or an empty "anchor_missing" batch when that record is gone or its hash differs.
            CollectedBatch Read(CollectorCheckpoint from)
            {
                // A cursor of 0 is the start of the log and needs no anchor.
                if (from.RecordId > 0 && !log.Any(e => e.RecordId == from.RecordId && e.XmlSha256 == from.AnchorSha256))
                    return new(from, from, [], true, "anchor_missing");
                // Ids have gaps, so the cursor moves by id, not count: from 0 the batch is 2, 4,
                // 5, and from 5 it is 7, 8, 9.
                var events = log.Where(e => e.RecordId > from.RecordId).Take(3).ToArray();
                return new(from, events.Length == 0 ? from : new(from.Generation, events[^1].RecordId, events[^1].XmlSha256), events, false, "");
            }

            // The Store boundary: a batch must start at its cursor, as StateStore's ingest demands.
            var store = new CollectorCheckpoint(generation, 0, "");
            var sent = new List<Guid>();
            var committed = new List<long>();
            // "unreachable" makes the next ingest throw before committing, and "reply_lost" makes
            // it throw after committing.
            string? failure = null;
            Task Ingest(PendingCollectorTransaction transaction, CancellationToken _)
            {
                // Pending is durable and the local checkpoint still at Before whenever the Store is called.
                Assert.True(File.Exists(configuration.CheckpointPath + ".pending"));
                // The worker must have made the batch durable and still hold Before locally when
                // it calls the Store; advancing first would skip the batch if the call fails.
                Assert.Equal(transaction.Batch.Before, CollectorWorker.ReadCheckpoint(configuration.CheckpointPath));
                sent.Add(transaction.RequestId);
                if (failure == "unreachable") throw new TimeoutException();
                // Refuses a batch that does not start at the Store's cursor, which is what a
                // resend of an already committed batch would hit.
                if (transaction.Batch.Before != store) throw new InvalidOperationException("Source cursor/generation conflict.");
                committed.AddRange(transaction.Batch.Events.Select(e => e.RecordId));
                store = transaction.Batch.After;
                if (failure == "reply_lost") throw new IOException();
                return Task.CompletedTask;
            }
            // Each call builds a new worker over the same files, modelling a restart; the restore
            // delegate reports the Store cursor.
            CollectorWorker Start() => new(configuration, NullLogger<CollectorWorker>.Instance, Read,
                _ => Task.FromResult<CollectorCheckpoint?>(store), Ingest);

            // First start: no local checkpoint (restored from the Store), then a crash with the
            // batch pending while the Store was unreachable.
            failure = "unreachable";
            // With no local checkpoint the worker starts from the Store's 0 and pends 2, 4, 5; the
            // timeout leaves them uncommitted.
            await Assert.ThrowsAsync<TimeoutException>(() => Start().CycleAsync(CancellationToken.None));
            // The restart resends the pending batch under its own request id.
            failure = null;
            // The new worker resends the pending batch; the Store is still at 0, so 2, 4, 5 commit
            // and the cycle returns true.
            var second = Start();
            Assert.True(await second.CycleAsync(CancellationToken.None));
            Assert.Equal(sent[0], sent[1]);
            // Next batch: the Store commits, the reply is lost, the local checkpoint stays behind.
            failure = "reply_lost";
            // Records 7, 8, 9 commit and the Store moves to 9, but the worker sees IOException
            // with its checkpoint still at 5.
            await Assert.ThrowsAsync<IOException>(() => second.CycleAsync(CancellationToken.None));
            failure = null;
            var third = Start();
            // The Store already stands at the pending batch's After, so the worker settles its
            // checkpoint without sending; with nothing after 9 it returns false.
            Assert.False(await third.CycleAsync(CancellationToken.None));

            // Each record was committed once, in order; the three sends are the first attempt, its
            // resend and the batch whose reply was lost.
            Assert.Equal(new long[] { 2, 4, 5, 7, 8, 9 }, committed);
            Assert.Equal(3, sent.Count);
            Assert.Equal(store, CollectorWorker.ReadCheckpoint(configuration.CheckpointPath));
            Assert.False(File.Exists(configuration.CheckpointPath + ".pending"));
            Assert.Equal("active", third.State);

            // The log loses its anchor: nothing is sent and the worker holds as degraded.
            log.Clear();
            // Record 9 no longer matches, so Read reports anchor_missing and nothing is sent.
            Assert.False(await third.CycleAsync(CancellationToken.None));
            Assert.Equal(("degraded_source_gap", 3), (third.State, sent.Count));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Syntax and shape errors (an extra, missing or repeated member, 5.0 for an integer) raise
    /// JsonException. An empty file, an empty generation, id 0 with an anchor, or a malformed
    /// anchor raise InvalidDataException. Id 0 passes only with an empty anchor.
    /// </summary>
    [Theory]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5,\"AnchorSha256\":\"" + Anchor + "\"}", null)]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":0,\"AnchorSha256\":\"\"}", null)]
    [InlineData("", typeof(InvalidDataException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5,\"AnchorSha256\":\"" + Anchor + "\",\"Extra\":1}", typeof(JsonException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5}", typeof(JsonException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5,\"RecordId\":6,\"AnchorSha256\":\"" + Anchor + "\"}", typeof(JsonException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5.0,\"AnchorSha256\":\"" + Anchor + "\"}", typeof(JsonException))]
    [InlineData("{\"Generation\":\"00000000-0000-0000-0000-000000000000\",\"RecordId\":5,\"AnchorSha256\":\"" + Anchor + "\"}", typeof(InvalidDataException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":0,\"AnchorSha256\":\"" + Anchor + "\"}", typeof(InvalidDataException))]
    [InlineData("{\"Generation\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"RecordId\":5,\"AnchorSha256\":\"abc\"}", typeof(InvalidDataException))]
    public void CheckpointFile_ParsesStrictly_ThenValidatesThroughCollectorRecovery(string json, Type? expected)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("lanlato-collector-").FullName, "checkpoint.json");
        try
        {
            File.WriteAllText(path, json);
            var error = Record.Exception(() => CollectorWorker.ReadCheckpoint(path));
            if (expected is null) Assert.Null(error);
            else Assert.IsType(expected, error);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    private const string Anchor = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    private static (long, string) Event(long id, int second, int eventId, params (string Name, object Value)[] data) => (id,
        $"<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"Microsoft-Windows-Security-Auditing\" />" +
        $"<EventID>{eventId}</EventID><TimeCreated SystemTime=\"2026-01-01T12:00:{second:00}.0000000Z\" /><EventRecordID>{id}</EventRecordID>" +
        $"<Channel>Security</Channel><Computer>HOST</Computer></System><EventData>{string.Concat(data.Select(d => $"<Data Name=\"{d.Name}\">{d.Value}</Data>"))}</EventData></Event>");

    // An inbound flow as Windows writes it: the local endpoint as source, the client as destination.
    private static (long, string) Flow(long id, int second) => Event(id, second, 5156, ("ProcessID", 1234),
        ("Application", @"\device\harddiskvolume2\windows\system32\svchost.exe"), ("Direction", "%%14592"), ("SourceAddress", "192.0.2.10"),
        ("SourcePort", 3389), ("DestAddress", "203.0.113.5"), ("DestPort", 50123), ("Protocol", 6));

    [Theory]
    [InlineData(25, 50123, true)]
    [InlineData(25, 0, true)]
    [InlineData(9, 50123, false)]
    [InlineData(null, 50123, false)]
    public void TypeThreeFailure_CarriesTheLatestEarlierFlowFromItsSource_AndFlowsAreAnchoredNotSent(int? flowSecond, int failurePort, bool attached)
    {
        // Record 11 at second 30; the port-0 row shows a failure with no client port still gets
        // the flow, reported with the flow's own port 50123.
        var failure = Event(11, 30, 4625, ("LogonType", 3), ("IpAddress", "203.0.113.5"), ("IpPort", failurePort),
            ("Status", "0xC000006D"), ("SubStatus", "0xC000006A"));
        // The later flow (record 12) is not the failure's, but it anchors the batch.
        var records = (flowSecond is { } second ? new[] { Flow(10, second) } : []).Append(failure).Append(Flow(12, 30));
        var batch = new SecurityEventCollector().Collect(new(Guid.NewGuid(), 9, Anchor), records);
        Assert.Equal(12, batch.After.RecordId);
        var sent = Assert.Single(batch.Events);
        // A flow 5 seconds before the failure is attached and one 21 seconds before is not. With
        // no earlier flow, record 12 is not attached even in the same second. The evidence reports
        // the Windows destination, the client, as remote and the source as local.
        Assert.Equal(attached ? new NlaFlowEvidence(10, new(2026, 1, 1, 12, 0, flowSecond ?? 0, TimeSpan.Zero), "203.0.113.5", 50123, "192.0.2.10", 3389, 6,
            @"\device\harddiskvolume2\windows\system32\svchost.exe", 1234) : null, sent.NlaFlow);
    }
}
