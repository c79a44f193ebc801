/*
 * Immutable records carrying the settings of one Windows firewall rule and one network route.
 */
namespace Lanlato.Agent.Windows;

public sealed record AccessWindowsFirewallRule(
    string Name, string OwnershipTag, int Protocol, string LocalAddress, int LocalPort, string RemoteAddress, string InterfaceAlias);

public sealed record AccessWindowsRoute(string DestinationPrefix, string InterfaceAlias, uint Metric);
