/*
 * Tests run the transport worker against a portal hosted in the test process on HttpListener over
 * plain http, with an in-memory local boundary standing in for the machine side. StartPortal
 * builds a temporary folder and a configuration that pins two fresh RSA roots. It also writes a
 * spool with one ready event and a command signed by a third key, which the roots' trust bundle
 * lists. ServeAsync answers each route and records the method, route, Authorization header and
 * body in arrival order. The assertions cover the route order of one cycle, the spool files left
 * behind, the credential states persisted, re-submission of a command still running, and which
 * configuration files Load refuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlato.Agent.Core;
using Lanlato.Agent.Transport;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanlato.Tests.Transport;

public sealed class TransportWorkerTests
{
    /// <summary>
    /// Fresh identifiers are shared by the configuration, the enrol and policy answers and the
    /// signed command, so the agent sees one consistent installation, organization and server.
    /// </summary>
    private static readonly Guid Installation = Guid.NewGuid(), Organization = Guid.NewGuid(), Server = Guid.NewGuid();

    /// <summary>
    /// A first start: the portal, with one signed windows.update.check in its first command batch,
    /// and the Store's outbox holding one event, written as LocalProtectionQueue writes it.
    /// </summary>
    private static (string Folder, HttpListener Listener, TransportConfiguration Config, Guid CommandId, Guid OutboxId,
        List<(string Route, string? Authorization, JsonElement Body)> Requests) StartPortal()
    {
        // Each portal gets its own temporary folder; the calling test deletes it in its finally
        // block.
        var folder = Directory.CreateTempSubdirectory("lanlato-transport-").FullName;
        using RSA rootA = RSA.Create(3072), rootB = RSA.Create(3072), commandKey = RSA.Create(3072);
        // The port comes from a probe listener that has already been stopped, so HttpListener can
        // bind it next.
        var port = FreePort();
        var listener = new HttpListener();
        // The listener serves plain http while the configured API URI is https; PlainHttp rewrites
        // the scheme on every request.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var spool = Directory.CreateDirectory(Path.Combine(folder, "spool")).FullName;
        // The two pinned roots are the keys that sign the trust bundle, and the certificate pin
        // list is empty.
        var config = new TransportConfiguration(Path.Combine(folder, "heartbeat.txt"), Path.Combine(folder, "state.dpapi"),
            Path.Combine(folder, "bootstrap.txt"), spool, new Uri($"https://127.0.0.1:{port}/v3/agent"), Installation, [],
            [Root("root-a", rootA), Root("root-b", rootB)],
            SupervisorPeer: new ExpectedPipePeer(@"C:\Lanlato\LanlatoSupervisor.exe", PipePeerIdentity.ServiceSid("LanlatoSupervisor")));
        var outboxId = Guid.NewGuid();
        // The event is stored under "{id}.event.ready" as a serialized TransportSpoolEvent; the
        // first test expects this file gone and a matching ".event.receipt" in its place.
        File.WriteAllBytes(Path.Combine(spool, $"{outboxId:D}.event.ready"), JsonSerializer.SerializeToUtf8Bytes(
            new TransportSpoolEvent(outboxId, new AgentV3Event(outboxId, "local_ban", DateTimeOffset.UtcNow, JsonSerializer.SerializeToElement(new { source_ip = "203.0.113.9" })))));
        var commandId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // The command is valid from one minute ago until ten minutes ahead, so the current time
        // falls inside it; key_id cmd-1 names the command key that the trust bundle publishes.
        var command = PackageAuthenticity.SignForTest(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schema_version"] = 1, ["command_id"] = commandId.ToString(), ["organization_id"] = Organization.ToString(),
            ["server_id"] = Server.ToString(), ["agent_epoch"] = 1, ["type"] = "windows.update.check", ["payload"] = new JsonObject(),
            ["issued_at"] = Utc(now.AddMinutes(-1)), ["not_before"] = Utc(now.AddMinutes(-1)), ["expires_at"] = Utc(now.AddMinutes(10)),
            ["policy_version"] = 1, ["authorization"] = new JsonObject { ["capability"] = "windows.update.check", ["actor_id"] = "operator@example.test" },
            ["key_id"] = "cmd-1", ["signature_alg"] = "PS256",
        }.ToJsonString()), commandKey);
        // The bundle carries commandKey's public key under cmd-1 and is signed by both pinned
        // roots.
        var bundle = TrustBundle(now, commandKey, ("root-a", rootA), ("root-b", rootB));
        var requests = new List<(string Route, string? Authorization, JsonElement Body)>();
        // The serve loop is not awaited; it runs until the listener is disposed and
        // GetContextAsync throws.
        _ = ServeAsync(listener, port, requests, bundle, command);
        return (folder, listener, config, commandId, outboxId, requests);
    }

    [Fact]
    public async Task FirstCycle_EnrolsBeatsDeliversSpoolAndHandsVerifiedCommandToSupervisor()
    {
        // This is taken before the portal starts, so the freshness check below spans the whole
        // run.
        var now = DateTimeOffset.UtcNow;
        var (folder, listener, config, commandId, outboxId, requests) = StartPortal();
        var spool = config.SpoolPath;
        // Disposing the listener at the end stops it, which ends the ServeAsync loop.
        using (listener)
        try
        {
            var local = new RecordingLocal();
            using var worker = new TransportWorker(config, NullLogger<TransportWorker>.Instance, new HttpClient(new PlainHttp()), local);

            // The service loop runs its first pass, then writes the heartbeat file.
            await worker.StartAsync(CancellationToken.None);
            // The heartbeat file is polled for up to 300 × 100 ms, about 30 seconds, before the
            // worker is stopped either way.
            for (var wait = 0; wait < 300 && !File.Exists(config.HeartbeatPath); wait++) await Task.Delay(100);
            await worker.StopAsync(CancellationToken.None);

            Assert.True(WindowsGapRecoveryServiceRuntime.IsFreshHealthyHeartbeat(config.HeartbeatPath, now, DateTimeOffset.UtcNow));
            Assert.Contains("|transport=active", File.ReadAllText(config.HeartbeatPath));
            // One cycle in this order: enrol, heartbeat, policy, delivery of spooled events, trust
            // bundle fetch and acknowledgement, command fetch, and the command result.
            Assert.Equal(["POST enroll", "POST heartbeat", "GET policy?manual_unban=true&manual_block=true", "POST events",
                "GET trust-bundle", "POST trust-ack", "GET commands?wait=0", "POST command-results"], requests.Select(request => request.Route));
            // Every call after enrol carries the access token from the enrol answer, 40 'a'
            // characters; enrol itself is skipped because it has no token yet.
            Assert.All(requests.Skip(1), request => Assert.Equal("Bearer " + new string('a', 40), request.Authorization));
            // The boot id is derived from the installation id and the boot counter 7 that
            // RecordingLocal reports.
            Assert.Equal(AgentBootIdentity.Derive(Installation, 7), requests[1].Body.GetProperty("boot_id").GetGuid());
            // requests[3] is the events POST, and its one event keeps the spool file's outbox id.
            Assert.Equal(outboxId, requests[3].Body.GetProperty("events")[0].GetProperty("event_id").GetGuid());

            // The spool answers the Store: a receipt for the event and the policy for it to apply.
            Assert.False(File.Exists(Path.Combine(spool, $"{outboxId:D}.event.ready")));
            // The receipt file names the outbox id it acknowledges, so the Store can match it with
            // the event it queued.
            Assert.Equal(outboxId, JsonSerializer.Deserialize<TransportEventReceipt>(File.ReadAllBytes(Path.Combine(spool, $"{outboxId:D}.event.receipt")))!.OutboxId);
            // The policy is written to the spool as policy.ready and read back with the bounded
            // deserializer.
            var policy = AgentV3Wire.DeserializeBounded<AgentPolicySnapshot>(File.ReadAllBytes(Path.Combine(spool, "policy.ready")));
            Assert.Equal((Organization, 1L), (policy.OrganizationId, policy.PolicyVersion));

            // The verified command went to the Supervisor with the bundle its key came from, and its answer back to the portal.
            var (type, payload) = Assert.Single(local.Submissions);
            // The request id sent to the Supervisor is the command id, and the attached bundle is
            // version 1, the one whose key signed the command.
            Assert.Equal(("windows_update.submit", "windows.update.check", commandId, 1L), (type, payload.GetProperty("operation").GetString(),
                payload.GetProperty("request_id").GetGuid(), payload.GetProperty("trust_bundle").GetProperty("bundle_version").GetInt64()));
            // requests[^1] is the command-results POST, the last route of the cycle.
            var result = requests[^1].Body.GetProperty("results")[0];
            Assert.Equal((commandId, "succeeded"), (result.GetProperty("command_id").GetGuid(), result.GetProperty("status").GetString()));

            // Credentials were written after every call that returned them; the last state carries every sequence.
            Assert.Equal([0L, 1, 1, 1, 1, 1], local.Written.Select(state => state.HeartbeatSequence));
            var last = local.Written[^1];
            // With one of each call sent, every counter ends at 1 in the final state.
            Assert.Equal((1L, 1L, 1L, 1L, 1L), (last.EventSequence, last.TrustSequence, last.TrustAcknowledgedVersion, last.CommandResultSequence, last.LastServerCommandSequence));
            Assert.Equal([commandId], last.CompletedCommandIds!);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task ACommandTheSupervisorStillRunsIsHandedOnAgainUntilItsAnswerIsFinal()
    {
        // The event id is ignored here; only the command's path through two cycles is checked.
        var (folder, listener, config, commandId, _, requests) = StartPortal();
        using (listener)
        try
        {
            // The Supervisor answers "running" to the first submission and "succeeded" to the
            // second.
            var local = new RecordingLocal("running", "succeeded");
            using var worker = new TransportWorker(config, NullLogger<TransportWorker>.Instance, new HttpClient(new PlainHttp()), local);

            // The portal sends the command in its first batch only.
            await worker.RunCycleAsync(CancellationToken.None);
            // On this second cycle the portal's command batch is empty (fetches is 2), so the
            // second submission can only come from the running command that the worker kept in its
            // state.
            await worker.RunCycleAsync(CancellationToken.None);

            Assert.Equal(2, local.Submissions.Count);
            // Each report of the same command takes the next result_seq: 1 for "running", then 2
            // for "succeeded".
            Assert.Equal([(commandId, 1L, "running"), (commandId, 2L, "succeeded")], requests
                .Where(request => request.Route == "POST command-results").Select(request => request.Body.GetProperty("results")[0])
                .Select(result => (result.GetProperty("command_id").GetGuid(), result.GetProperty("result_seq").GetInt64(), result.GetProperty("status").GetString())));
            // Once the answer is final, the command moves from the running list to the completed
            // ids.
            Assert.Equal([commandId], local.Written[^1].CompletedCommandIds!);
            Assert.Empty(local.Written[^1].RunningCommands!);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The row with all nulls is the accepted case; each other row changes one member and names the
    /// exception type that Load must throw.
    /// </summary>
    [Theory]
    [InlineData(null, null, null)]
    [InlineData("ApiBaseUrl", "\"http://portal.example.test/v3/agent\"", typeof(InvalidDataException))]
    [InlineData("ApiBaseUrl", "\"https://portal.example.test/v2/agent\"", typeof(InvalidDataException))]
    [InlineData("CertificateSha256", "[\"abc\"]", typeof(InvalidDataException))]
    [InlineData("TrustRoots", "[{\"RootId\":\"a\",\"PublicKeySpki\":\"x\"}]", typeof(InvalidDataException))]
    [InlineData("Unknown", "1", typeof(JsonException))]
    [InlineData("SpoolPath", null, typeof(JsonException))]
    [InlineData("HeartbeatPath", "\"heartbeat.txt\"", typeof(InvalidDataException))]
    [InlineData("WindowsUpdateInstallEnabled", "true", typeof(InvalidDataException))]
    [InlineData("StorePeer", "{\"ImagePath\":\"/opt/store\",\"ServiceSid\":\"S-1-5-80-1-2-3-4-5\"}", typeof(InvalidDataException))]
    [InlineData("AccessRelayEnabled", "true", typeof(InvalidDataException))]
    [InlineData("SpoolPath", "\"/nonexistent/lanlato-spool\"", typeof(DirectoryNotFoundException))]
    public void ConfigurationLoad_Refusals(string? member, string? value, Type? expected)
    {
        var folder = Directory.CreateTempSubdirectory("lanlato-transport-").FullName;
        try
        {
            // The base configuration is valid: an https v3 URL, one 64-character pin and two trust
            // roots; the run and state folders do not exist yet.
            var json = new JsonObject
            {
                ["HeartbeatPath"] = Path.Combine(folder, "run", "heartbeat.txt"),
                ["StatePath"] = Path.Combine(folder, "state", "state.dpapi"),
                ["BootstrapCredentialPath"] = Path.Combine(folder, "bootstrap.txt"),
                ["SpoolPath"] = folder,
                ["ApiBaseUrl"] = "https://portal.example.test/v3/agent",
                ["InstallationId"] = Installation.ToString(),
                ["CertificateSha256"] = new JsonArray(new string('A', 64)),
                ["TrustRoots"] = JsonNode.Parse("[{\"RootId\":\"a\",\"PublicKeySpki\":\"x\"},{\"RootId\":\"b\",\"PublicKeySpki\":\"y\"}]"),
            };
            // A null value is first stored as a JSON null and then removed on the next line, so a
            // null value means the member is absent; the SpoolPath row therefore tests a missing
            // required member.
            if (member is not null) json[member] = value is null ? null : JsonNode.Parse(value);
            if (member is not null && value is null) json.Remove(member);
            var path = Path.Combine(folder, "transport.json");
            File.WriteAllText(path, json.ToJsonString());

            // Record.Exception captures the throw, and IsType requires that exact type rather than
            // a subtype.
            if (expected is not null) { Assert.IsType(expected, Record.Exception(() => TransportConfiguration.Load(path))); return; }
            Assert.Equal(Installation, TransportConfiguration.Load(path).InstallationId);
            // Loading the valid file creates the heartbeat and state parent folders.
            Assert.True(Directory.Exists(Path.Combine(folder, "run")) && Directory.Exists(Path.Combine(folder, "state")));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// The portal: every route answers as the agent API expects for a first start with one pending
    /// command, sent in the first command batch. Requests are recorded in order.
    /// </summary>
    private static async Task ServeAsync(HttpListener listener, int port, List<(string, string?, JsonElement)> requests, byte[] bundle, byte[] command)
    {
        // fetches counts command fetches: only the first answer holds the command, and each
        // answer's sequence equals its fetch number.
        var fetches = 0;
        while (true)
        {
            var context = await listener.GetContextAsync();
            // The route is the path and query after "/v3/agent/", so a query such as "?wait=0"
            // stays part of the match key.
            var route = context.Request.Url!.PathAndQuery["/v3/agent/".Length..];
            using var reader = new StreamReader(context.Request.InputStream);
            var text = await reader.ReadToEndAsync();
            // A bodiless request is recorded as "{}"; Clone keeps the element valid after its
            // JsonDocument goes away.
            requests.Add(($"{context.Request.HttpMethod} {route}", context.Request.Headers["Authorization"], JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone()));
            var now = DateTimeOffset.UtcNow;
            // An unexpected route throws, which faults the serve task and leaves that request and
            // all later ones unanswered.
            object answer = route switch
            {
                "enroll" => new AgentV3Credentials(1, 11, 1, Installation, Organization, Server, new string('a', 40), now.AddHours(1),
                    new string('r', 40), now.AddDays(1), new Uri($"https://127.0.0.1:{port}/v3/agent"), 30, 0, 1, 1),
                "heartbeat" => new { schema_version = 1, accepted = true, replayed = false, server_time = now, policy_version = 1, trust_bundle_version = 1, credential_expires_at = now.AddDays(1) },
                "policy?manual_unban=true&manual_block=true" => new
                {
                    schema_version = 1, policy_version = 1, organization_id = Organization, server_id = Server, protection_enabled = true, ban_threshold = 6,
                    ban_window_seconds = 600, ban_ttl_seconds = 259200, allowlist = Array.Empty<string>(), central_firewall_enabled = false, issued_at = now
                },
                "events" or "command-results" => new { schema_version = 1, accepted = 1, duplicates = 0, replayed = false },
                "trust-bundle" => bundle,
                "trust-ack" => new { schema_version = 1, accepted = true, bundle_version = 1 },
                "commands?wait=0" => new { schema_version = 1, sequence = ++fetches, commands = fetches == 1 ? [JsonDocument.Parse(command).RootElement] : Array.Empty<JsonElement>(), server_time = now },
                _ => throw new InvalidOperationException(route),
            };
            // The bundle is sent as raw bytes so it matches the signed form exactly; every other
            // answer is serialized with the agent wire options.
            var bytes = answer as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(answer, AgentV3Wire.Json);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>Two roots sign the bundle without its root_signatures, as AgentV3Trust checks it.</summary>
    private static byte[] TrustBundle(DateTimeOffset now, RSA commandKey, params (string Id, RSA Key)[] roots)
    {
        // The manifest is signed before root_signatures exists, so the signatures cover everything
        // except themselves.
        var manifest = new JsonObject
        {
            ["schema_version"] = 1, ["bundle_version"] = 1, ["issued_at"] = Utc(now.AddMinutes(-1)), ["valid_until"] = Utc(now.AddDays(1)),
            ["command_keys"] = new JsonArray(new JsonObject
            {
                ["key_id"] = "cmd-1", ["purpose"] = "command", ["alg"] = "PS256", ["status"] = "active",
                ["public_key_spki"] = Convert.ToBase64String(commandKey.ExportSubjectPublicKeyInfo()),
            }),
        };
        // The roots sign the canonical form, not the raw JSON text, so formatting differences do
        // not change what is verified.
        var canonical = CommandSignature.Canonicalize(Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        // Each signature is base64url without padding: '+' becomes '-', '/' becomes '_', and
        // trailing '=' are trimmed.
        manifest["root_signatures"] = new JsonArray([.. roots.Select(root => (JsonNode)new JsonObject
        {
            ["root_id"] = root.Id, ["alg"] = "PS256",
            ["signature"] = Convert.ToBase64String(root.Key.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                .Replace('+', '-').Replace('/', '_').TrimEnd('='),
        })]);
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    /// <summary>
    /// The pinned root holds standard base64 of the key's SubjectPublicKeyInfo, the same encoding
    /// as the bundle's public_key_spki.
    /// </summary>
    private static AgentV3PinnedRoot Root(string id, RSA key) => new(id, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Times are cut to whole seconds in UTC with a trailing Z, for example 2030-01-02T03:04:05Z.
    /// </summary>
    private static string Utc(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused loopback port, which is read back from
        // the endpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The agent API insists on https origins; this handler carries the same requests to the local
    /// plain-http portal.
    /// </summary>
    private sealed class PlainHttp() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the scheme changes; host, port, path and query stay the same.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = Uri.UriSchemeHttp }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// The machine side in memory: state writes are kept in order, Supervisor submissions recorded
    /// and answered with the given statuses in turn, then succeeded.
    /// </summary>
    private sealed class RecordingLocal(params string[] statuses) : ITransportLocalBoundary
    {
        /// <summary>
        /// Queued statuses are used once each, in order; when none are left, every answer is
        /// "succeeded".
        /// </summary>
        private readonly Queue<string> answers = new(statuses);

        public List<AgentV3Credentials> Written { get; } = [];
        public List<(string Type, JsonElement Payload)> Submissions { get; } = [];

        /// <summary>
        /// Credentials read back as the latest write, so state carries from cycle to cycle; before
        /// any write this is null, and the worker has to enrol.
        /// </summary>
        public AgentV3Credentials? ReadCredentials() => Written.LastOrDefault();
        public void WriteCredentials(AgentV3Credentials state) => Written.Add(state);
        public string ReadBootstrapKey() => "install-key-0001";
        /// <summary>
        /// A fixed boot counter makes the derived boot id predictable for the assertion.
        /// </summary>
        public long ReadBootCounter() => 7;

        public Task<JsonElement> SubmitToSupervisorAsync(string type, Guid requestId, JsonElement payload, CancellationToken cancellation)
        {
            Submissions.Add((type, payload));
            // The answer echoes the request id and wraps the next status in a result object.
            return Task.FromResult(JsonSerializer.SerializeToElement(new { request_id = requestId, result = new { status = answers.TryDequeue(out var status) ? status : "succeeded", selected_count = 0 } }));
        }

        /// <summary>
        /// Paths these tests do not use throw, so any call into them fails the test.
        /// </summary>
        public Task<(string KeyId, string PublicKeySpki)> ReadMfaCapabilityAsync(DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, CancellationToken cancellation) => throw new NotSupportedException();
        public Task<(string Result, string? ErrorCode)> ApplyMfaProvisioningAsync(DateTimeOffset serverTimeUtc, DateTimeOffset observedAtUtc, string bundleSha256, byte[] bundle, CancellationToken cancellation) => throw new NotSupportedException();
        public Task<AgentV3AccessResourceBindingResult> ReconcileAccessResourceAsync(Func<string, CancellationToken, Task<AgentV3AccessResourceBindingResult>> register, CancellationToken cancellation) => throw new NotSupportedException();
        public IAccessTransportBoundary AccessBoundary(AgentV3ApiClient api, ServerScope scope, Action<AgentV3Credentials> persist) => throw new NotSupportedException();
        public IAccessRelayTransportBoundary RelayBoundary(AgentV3ApiClient api, ServerScope scope) => throw new NotSupportedException();
    }
}
