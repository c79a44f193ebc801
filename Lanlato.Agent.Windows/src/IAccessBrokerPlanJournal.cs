namespace Lanlato.Agent.Windows;

/// <summary>
/// Holds at most one prepared WFP plan. ReadPrepared returns null only when none is stored, and
/// ClearExact removes the stored plan only when it equals the given one.
/// </summary>
public interface IAccessBrokerPlanJournal
{
    void SavePrepared(AccessWfpBrokerPlan plan);
    AccessWfpBrokerPlan? ReadPrepared();
    void ClearExact(AccessWfpBrokerPlan plan);
}
