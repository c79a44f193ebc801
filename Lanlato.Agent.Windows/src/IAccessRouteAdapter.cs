namespace Lanlato.Agent.Windows;

/// <summary>
/// Read returns null when no route matches.
/// </summary>
public interface IAccessRouteAdapter
{
    AccessRouteObservation? Read(AccessWindowsRoute route);
    void Add(AccessWindowsRoute route);
    void Delete(AccessWindowsRoute route);
}
