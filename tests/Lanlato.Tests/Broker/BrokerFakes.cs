using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Broker;

/// <summary>
/// Filters in memory, keyed like WFP by filter key; a stored filter with another tag reads as a
/// conflict. Every change is written to the shared log as "add block", "remove permit" and so on.
/// With PermitAddFailsAfterInstall set, adding a permit stores it and then throws.
/// </summary>
internal sealed class RecordingWfpEngine(List<string> log) : IAccessWfpFilterEngine
{
    public readonly Dictionary<Guid, string> Filters = [];
    public bool PermitAddFailsAfterInstall;

    public Task<AccessWfpFilterState> ObserveAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken) =>
        Task.FromResult(!Filters.TryGetValue(filter.FilterKey, out var tag) ? AccessWfpFilterState.Missing
            : tag == ownershipTag ? AccessWfpFilterState.Exact : AccessWfpFilterState.Conflict);

    public Task AddAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken)
    {
        log.Add("add " + Name(filter));
        Filters.Add(filter.FilterKey, ownershipTag);
        if (PermitAddFailsAfterInstall && filter.Action == AccessWfpAction.Permit) throw new IOException("add permit failed late");
        return Task.CompletedTask;
    }

    public Task RemoveExactAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken)
    {
        if (Filters.Remove(filter.FilterKey)) log.Add("remove " + Name(filter));
        return Task.CompletedTask;
    }

    private static string Name(AccessWfpFilterSpec filter) => filter.Action == AccessWfpAction.Block ? "block" : "permit";
}

internal sealed class MemoryPlanJournal(List<string> log) : IAccessBrokerPlanJournal
{
    public AccessWfpBrokerPlan? Plan;

    public void SavePrepared(AccessWfpBrokerPlan plan) { log.Add("save"); Plan = plan; }
    public AccessWfpBrokerPlan? ReadPrepared() => Plan;
    public void ClearExact(AccessWfpBrokerPlan plan) { Assert.Same(Plan, plan); log.Add("clear"); Plan = null; }
}

/// <summary>
/// Launches a process that has already exited with code 7, or throws when Fail is set.
/// </summary>
internal sealed class RecordingLauncher(List<string> log) : IAccessInteractiveProcessLauncher
{
    public bool Fail;

    public IAccessInteractiveProcess Launch(AccessBrokerAuthorizedRequest authorized, AccessWfpBrokerPlan plan, string expectedClientImagePath)
    {
        log.Add("launch");
        if (Fail) throw new InvalidOperationException("launch failed");
        return new ExitedProcess(log, new(4242, plan.WindowsSessionId, plan.LeaseId, plan.GrantId));
    }

    private sealed class ExitedProcess(List<string> log, AccessInteractiveProcessReceipt receipt) : IAccessInteractiveProcess
    {
        public AccessInteractiveProcessReceipt Receipt => receipt;
        public Task<uint> WaitForExitAsync(CancellationToken cancellationToken) => Task.FromResult(7u);
        public Task TerminateAsync(CancellationToken cancellationToken) { log.Add("terminate"); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { log.Add("dispose"); return ValueTask.CompletedTask; }
    }
}

/// <summary>
/// For paths that construct a SecurityIdentifier, which throws PlatformNotSupportedException off
/// Windows.
/// </summary>
internal sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "SecurityIdentifier needs Windows."; }
}
