namespace Lanlato.Agent.Windows;

/// <summary>
/// Stands between the authorized request and the launched client: Project rewrites the endpoint
/// the client is sent to, StartAsync arms the path behind it, Completion ends when that path
/// stops, and StopAsync tears it down.
/// </summary>
public interface IAccessBrokerEndpointProjection
{
    AccessBrokerAuthorizedRequest Project(AccessBrokerAuthorizedRequest authorized);
    Task StartAsync(CancellationToken cancellationToken);
    Task Completion { get; }
    ValueTask StopAsync();
}
