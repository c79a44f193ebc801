namespace Lanlato.Agent.Windows;

/// <summary>
/// Starts the RDP client of the plan as the authorized request's verified user.
/// </summary>
public interface IAccessInteractiveProcessLauncher
{
    IAccessInteractiveProcess Launch(AccessBrokerAuthorizedRequest authorized, AccessWfpBrokerPlan plan, string expectedClientImagePath);
}
