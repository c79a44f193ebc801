/*
 * Checks that the Store's IPC dispatcher authorizes each request by the caller's role. The first
 * theory calls IpcDispatcher.Authorize directly with a role, a message type and the payload's
 * operation. The second replaces AccessStorePipeClient.ConnectStore with a fake server on a
 * private named pipe. The fake completes the hello/accept handshake, reads one message, runs it
 * through Authorize for the role the client claimed, records any refusal, and then closes. Every
 * client call must therefore put out exactly one accepted request. The third writes a host JSON
 * file by hand and shows which IPC members HostConfiguration.Load accepts.
 */
using System.IO.Pipes;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.StoreHost;

public sealed class StoreHostTests
{
    /// <summary>
    /// One scope serves both the payload ids and the dispatch context, so they always match and
    /// only the role decides.
    /// </summary>
    private static readonly ServerScope Scope = new(Guid.NewGuid(), Guid.NewGuid());

    // Each Store request is served only to the roles StoreWorker maps from the peer's service SID.
    [Theory]
    [InlineData("collector", "collector.checkpoint", "collector.checkpoint", true)]
    [InlineData("transport", "health.request", "health.read", true)]
    [InlineData("core", "access.relay_claim", "access.relay_claim", true)]
    [InlineData("collector", "health.request", "health.read", false)]
    [InlineData("transport", "access.relay_claim", "access.relay_claim", false)]
    [InlineData("core", "collector.ingest", "collector.ingest", false)]
    public void Store_requests_are_authorized_by_role(string role, string type, string operation, bool allowed)
    {
        // The payload carries the same organization and server ids as the context, plus the
        // operation under test.
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = Scope.OrganizationId, server_id = Scope.ServerId, request_id = Guid.NewGuid(), operation
        });
        var message = new IpcMessage(Guid.NewGuid(), 2, Guid.NewGuid(), null, type, payload);
        // Only the role varies; the remaining context values are fixed.
        var context = new IpcDispatchContext(role, Scope, Guid.NewGuid(), 1, 1);
        // On success Authorize returns a message whose Type equals the requested one.
        if (allowed) Assert.Equal(type, IpcDispatcher.Authorize(context, message).Type);
        else Assert.Throws<UnauthorizedAccessException>(() => IpcDispatcher.Authorize(context, message));
    }

    // Every request the Store pipe clients build passes the Store's dispatcher for the role the client claims.
    [Fact]
    public async Task Store_pipe_clients_send_only_fields_the_store_accepts()
    {
        var refused = new List<string>();
        var served = new List<string>();
        // ConnectStore is reached through the type name and assigned here, so the fake replaces
        // the Store connection for every client call that follows.
        AccessStorePipeClient.ConnectStore = async (_, _, cancellation) =>
        {
            // A new pipe name for each connection keeps the calls from reaching each other's
            // servers.
            string name = "lanlato-test-" + Guid.NewGuid().ToString("N");
            // One instance only, so exactly one client can attach to each fake.
            var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The server task is discarded, not awaited; it finishes by itself once it has read
            // and checked one message.
            _ = Task.Run(async () =>
            {
                // Disposing the server when the task ends closes the pipe, which is how the client
                // is left without an answer.
                await using var _ = server;
                await server.WaitForConnectionAsync(cancellation);
                // The hello frame is read with a two-second timeout and a limit of 131,072 bytes.
                using var helloFrame = await IpcFrame.ReadAsync(server, TimeSpan.FromSeconds(2), 131_072, cancellation);
                var hello = helloFrame.RootElement.Deserialize<IpcHello>(IpcSession.JsonOptions)!;
                // The accept echoes the role the client claimed, so the check below uses the
                // client's own role.
                await IpcFrame.WriteAsync(server, JsonSerializer.SerializeToUtf8Bytes(IpcSession.Accept(hello, hello.Role)), TimeSpan.FromSeconds(2), 131_072, cancellation);
                using var frame = await IpcFrame.ReadAsync(server, TimeSpan.FromSeconds(2), 131_072, cancellation);
                var message = frame.RootElement.Deserialize<IpcMessage>(IpcSession.JsonOptions)!;
                // A refusal is recorded with its role, type and message instead of failing on the
                // server task; the lock guards the list, which several server tasks may touch.
                try { IpcDispatcher.Authorize(new IpcDispatchContext(hello.Role, Scope, Guid.NewGuid(), 1, 1), message); }
                catch (Exception exception) { lock (refused) refused.Add($"{hello.Role} {message.Type}: {exception.Message}"); }
                // Every message that arrives is counted, refused or not.
                lock (served) served.Add(message.Type);
            }, cancellation);
            var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(5000, cancellation);
            return client;
        };
        var store = new ExpectedPipePeer(@"C:\Lanlato\Lanlato.Agent.Host.exe", "S-1-5-80-1");
        var installation = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var checkpoint = new CollectorCheckpoint(Guid.NewGuid(), 1, new string('a', 64));
        var pending = new PendingCollectorTransaction(Guid.NewGuid(), new CollectedBatch(checkpoint, checkpoint, [], false, "tail"));
        Func<Task>[] requests =
        [
            () => AccessStorePipeClient.StageFromTransportAsync(installation, store, Scope, null!, now, default),
            () => AccessStorePipeClient.ReadForTransportAsync(installation, store, Scope, default),
            () => AccessStorePipeClient.StageRelayFromTransportAsync(installation, store, Scope, null!, now, default),
            () => AccessStorePipeClient.ReadAcknowledgementsForTransportAsync(installation, store, Scope, 8, default),
            () => AccessStorePipeClient.CompleteAcknowledgementFromTransportAsync(installation, store, Scope, Guid.NewGuid(), "digest", default),
            () => AccessStorePipeClient.ClaimRelayFromCoreAsync(installation, store, Scope, now, 4, default),
            () => AccessStorePipeClient.ReadForCoreAsync(installation, store, Scope, default),
            () => AccessStorePipeClient.PrepareFromCoreAsync(installation, store, Scope, null!, now, default),
            () => AccessStorePipeClient.CompleteEffectFromCoreAsync(installation, store, Scope, Guid.NewGuid(), "digest", "applied", now, default),
            () => AccessStorePipeClient.CompleteBatchFromCoreAsync(installation, store, Scope, 1, default),
            () => AccessStorePipeClient.EnqueueAcknowledgementFromCoreAsync(installation, store, Scope, 1, null!, "applied", null, now, default),
            () => CollectorStorePipeClient.ReadCheckpointAsync(installation, store, Scope, default),
            () => CollectorStorePipeClient.IngestAsync(installation, store, Scope, pending, now, default),
        ];
        // The fake Store answers nothing, so each client fails once its request is out.
        foreach (var request in requests) await Assert.ThrowsAnyAsync<Exception>(request);
        // One served entry for each call means each client sent exactly one request.
        Assert.Equal(requests.Length, served.Count);
        Assert.Empty(refused);
    }

    // IPC settings bind only with an installation id: then the owner SID and at most 8 clients are
    // required; the client peers bind from PascalCase members with their pins left at zero.
    [Theory]
    [InlineData(true, "\"OwnerSid\":\"S-1-5-80-1\",\"Clients\":[{\"ImagePath\":\"C:\\\\x.exe\",\"ServiceSid\":\"S-1-5-80-2\"}]", true)]
    [InlineData(true, "\"OwnerSid\":\"S-1-5-80-1\"", false)]
    [InlineData(true, "\"Clients\":[]", false)]
    [InlineData(false, "\"Clients\":[]", true)]
    public void Host_configuration_binds_the_pipe_clients(bool withInstallation, string ipc, bool valid)
    {
        // Backslashes are doubled so the path stays valid inside a JSON string literal.
        string database = Path.Combine(Path.GetTempPath(), "store.db").Replace("\\", "\\\\");
        string scope = $"{{\"OrganizationId\":\"{Scope.OrganizationId}\",\"ServerId\":\"{Scope.ServerId}\"}}";
        // The initialization section is written by hand with PascalCase members, as the
        // configuration file holds them.
        string initialization = $"{{\"Binding\":{{\"Scope\":{scope},\"InstallationId\":\"{Guid.NewGuid()}\",\"Computer\":\"HOST\"}},"
            + $"\"Endpoint\":{{\"Id\":\"{Guid.NewGuid()}\",\"Address\":\"0.0.0.0\",\"Port\":3389,\"MappingVersion\":1,\"Verified\":true}},"
            + $"\"Allowlist\":[],\"LogGeneration\":\"{Guid.NewGuid()}\",\"TailRecordId\":0}}";
        // The member ends with a comma so that the IPC fragment follows it directly.
        string installation = withInstallation ? $"\"InstallationId\":\"{Guid.NewGuid()}\"," : "";
        string path = Path.Combine(Directory.CreateTempSubdirectory("lanlato-host-").FullName, "host.json");
        File.WriteAllText(path, $"{{\"DatabasePath\":\"{database}\",\"Initialization\":{initialization},{installation}{ipc}}}");
        // The two invalid cases are an owner without clients and clients without an owner, both
        // with an installation id.
        if (!valid) { Assert.Throws<InvalidDataException>(() => HostConfiguration.Load(path)); return; }
        var configuration = HostConfiguration.Load(path);
        // ConfigPath holds the path given to Load.
        Assert.Equal(path, configuration.ConfigPath);
        Assert.All(configuration.Clients!, client => Assert.Equal((0, 0L), (client.ProcessId, client.CreationTimeUtcTicks)));
    }
}
