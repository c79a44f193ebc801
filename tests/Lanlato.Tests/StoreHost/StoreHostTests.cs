using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Tests.StoreHost;

public sealed class StoreHostTests
{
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
        var payload = JsonSerializer.SerializeToElement(new
        {
            organization_id = Scope.OrganizationId, server_id = Scope.ServerId, request_id = Guid.NewGuid(), operation
        });
        var message = new IpcMessage(Guid.NewGuid(), 2, Guid.NewGuid(), null, type, payload);
        var context = new IpcDispatchContext(role, Scope, Guid.NewGuid(), 1, 1);
        if (allowed) Assert.Equal(type, IpcDispatcher.Authorize(context, message).Type);
        else Assert.Throws<UnauthorizedAccessException>(() => IpcDispatcher.Authorize(context, message));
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
        string database = Path.Combine(Path.GetTempPath(), "store.db").Replace("\\", "\\\\");
        string scope = $"{{\"OrganizationId\":\"{Scope.OrganizationId}\",\"ServerId\":\"{Scope.ServerId}\"}}";
        string initialization = $"{{\"Binding\":{{\"Scope\":{scope},\"InstallationId\":\"{Guid.NewGuid()}\",\"Computer\":\"HOST\"}},"
            + $"\"Endpoint\":{{\"Id\":\"{Guid.NewGuid()}\",\"Address\":\"0.0.0.0\",\"Port\":3389,\"MappingVersion\":1,\"Verified\":true}},"
            + $"\"Allowlist\":[],\"LogGeneration\":\"{Guid.NewGuid()}\",\"TailRecordId\":0}}";
        string installation = withInstallation ? $"\"InstallationId\":\"{Guid.NewGuid()}\"," : "";
        string path = Path.Combine(Directory.CreateTempSubdirectory("lanlato-host-").FullName, "host.json");
        File.WriteAllText(path, $"{{\"DatabasePath\":\"{database}\",\"Initialization\":{initialization},{installation}{ipc}}}");
        if (!valid) { Assert.Throws<InvalidDataException>(() => HostConfiguration.Load(path)); return; }
        var configuration = HostConfiguration.Load(path);
        Assert.Equal(path, configuration.ConfigPath);
        Assert.All(configuration.Clients!, client => Assert.Equal((0, 0L), (client.ProcessId, client.CreationTimeUtcTicks)));
    }
}
