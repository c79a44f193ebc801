namespace Lanlato.Agent.Windows;

/// <summary>
/// One tunnel service as the registry and the service manager report it. Paths are full paths;
/// StartType is the registry Start value (-1 when unreadable) and Status a ServiceControllerStatus
/// name.
/// </summary>
public sealed record WireGuardTunnelServiceObservation(
    string ServiceName,
    string ExecutablePath,
    string ConfigurationPath,
    string AccountName,
    int StartType,
    string Status);
