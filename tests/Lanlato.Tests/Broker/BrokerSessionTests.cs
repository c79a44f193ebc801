/*
 * Each test records engine, journal and launcher calls into one shared log list and asserts the
 * full ordered sequence, so a reordered step fails the test. A session runs through
 * AccessBrokerSessionCoordinator: the plan is saved to the journal first, then the block and
 * permit filters are added, the client is launched, and everything is torn down in reverse.
 * Recovery tests seed the fake engine and journal with what a crash would leave behind. The other
 * tests cover the native condition encoding and per-user tunnel naming.
 */
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Broker;

public sealed class BrokerSessionTests
{
    private const string UserSid = "S-1-5-21-1000-2000-3000-1001";

    /// <summary>
    /// The three conditions are always in the order protocol, remote address, remote port, and the
    /// encoding test relies on that order.
    /// </summary>
    private static AccessWfpFilterSpec Block(string address, AccessWfpAddressFamily family, string protocol = "6") =>
        new(Guid.NewGuid(), family, AccessWfpAction.Block, AccessWfpBrokerPlan.BlockWeight, true, false,
            [new(AccessWfpConditionKind.Protocol, protocol), new(AccessWfpConditionKind.RemoteAddress, address), new(AccessWfpConditionKind.RemotePort, "3389")]);

    private static AccessWfpBrokerPlan Plan()
    {
        var (lease, grant, now) = (Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow);
        var block = Block("192.0.2.10", AccessWfpAddressFamily.Ipv4);
        // The permit copies the block's conditions but takes its own key, weight and action, and
        // is not persistent, so it disappears with its session while the block stays.
        var permit = block with { FilterKey = Guid.NewGuid(), Action = AccessWfpAction.Permit, Weight = AccessWfpBrokerPlan.PermitWeight, Persistent = false };
        // The ownership tag embeds the lease and grant ids in N format (32 hex digits each); the
        // fake engine compares it exactly.
        return new(lease, grant, Guid.NewGuid(), 2, UserSid, "mstsc.exe", now.AddMinutes(2), now.AddSeconds(30),
            $"Lanlato3/access-wfp/v1/{lease:N}/{grant:N}", block, permit);
    }

    private static (AccessBrokerSessionCoordinator, AccessBrokerConnectRequest, VerifiedInteractivePipePeer) Session(List<string> log, bool launchFails)
    {
        // The request is built from this binding's ids and the peer carries the same SID, so the
        // coordinator can match them to the registered lease.
        var binding = new AccessBrokerLeaseBinding(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 2, UserSid,
            AccessRdpEndpoint.Parse("192.0.2.10", 3389), DateTimeOffset.UtcNow.AddMinutes(2));
        var registry = new AccessBrokerLeaseRegistry();
        registry.Register(binding);
        var coordinator = new AccessBrokerSessionCoordinator(registry, new AccessWfpBrokerCoordinator(new RecordingWfpEngine(log)),
            new MemoryPlanJournal(log), new RecordingLauncher(log) { Fail = launchFails },
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"C:\Program Files\Lanlato\Lanlato.Access.Client.exe");
        return (coordinator, new(1, Guid.NewGuid(), binding.ResourceId, binding.RequestId, binding.GrantId, binding.LeaseId),
            new(4000, 1, UserSid, 2));
    }

    [WindowsFact]
    public async Task SessionArmsBlockBeforePermitAndTearsDownPermitFirst()
    {
        var log = new List<string>();
        var (coordinator, request, peer) = Session(log, launchFails: false);
        var outcome = await coordinator.RunAsync(request, peer);
        Assert.Equal((AccessBrokerSessionEndReason.ProcessExited, 7u), (outcome.Reason, outcome.ExitCode));
        // The journal is saved before any filter exists, and the block is armed before the permit.
        // Teardown removes the permit before terminating the process, and removes the block only
        // after dispose. Clear comes last, so a crash at any point still leaves a plan for
        // recovery.
        Assert.Equal(["save", "add block", "add permit", "launch", "remove permit", "terminate", "dispose", "remove block", "clear"], log);
    }

    [WindowsFact]
    public async Task FailedLaunchStillRemovesBothFiltersAndClearsTheJournal()
    {
        var log = new List<string>();
        var (coordinator, request, peer) = Session(log, launchFails: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RunAsync(request, peer));
        // The launcher throws before returning a process, so there is no terminate or dispose, yet
        // both filters are still removed and the journal is cleared.
        Assert.Equal(["save", "add block", "add permit", "launch", "remove permit", "remove block", "clear"], log);
    }

    /// <summary>
    /// After a crash the dynamic permit is gone with its session, and only the persistent block and
    /// the journal remain.
    /// </summary>
    [Fact]
    public async Task RecoveryRemovesTheSavedPlanOnce()
    {
        var log = new List<string>();
        var plan = Plan();
        var engine = new RecordingWfpEngine(log);
        // Only the block is seeded, under the plan's own tag, which is the state left after a
        // crash.
        engine.Filters.Add(plan.BlockFilter.FilterKey, plan.OwnershipTag);
        var journal = new MemoryPlanJournal(log) { Plan = plan };
        var wfp = new AccessWfpBrokerCoordinator(engine);
        Assert.True(await AccessBrokerPlanRecovery.RecoverAsync(journal, wfp));
        // The first call clears the journal, so the second finds no plan and returns false without
        // touching the engine.
        Assert.False(await AccessBrokerPlanRecovery.RecoverAsync(journal, wfp));
        Assert.Equal(["remove block", "clear"], log);
        Assert.Empty(engine.Filters);
    }

    [Fact]
    public async Task APermitAddThatFailsAfterInstallingIsRolledBackAndTheBlockStays()
    {
        var log = new List<string>();
        var plan = Plan();
        var engine = new RecordingWfpEngine(log) { PermitAddFailsAfterInstall = true };
        await Assert.ThrowsAsync<IOException>(() => new AccessWfpBrokerCoordinator(engine).ActivateAsync(plan));
        // The fake stores the permit before throwing, so the coordinator has to remove it. The
        // block added before it is left in place.
        Assert.Equal(["add block", "add permit", "remove permit"], log);
        Assert.Equal([plan.BlockFilter.FilterKey], engine.Filters.Keys);
    }

    [Fact]
    public async Task RecoveryLeavesAForeignFilterAndKeepsTheJournal()
    {
        var log = new List<string>();
        var plan = Plan();
        var engine = new RecordingWfpEngine(log);
        // A different tag makes ObserveAsync report Conflict; recovery throws rather than remove a
        // filter it does not own.
        engine.Filters.Add(plan.BlockFilter.FilterKey, "foreign");
        var journal = new MemoryPlanJournal(log) { Plan = plan };
        await Assert.ThrowsAsync<InvalidDataException>(() => AccessBrokerPlanRecovery.RecoverAsync(journal, new AccessWfpBrokerCoordinator(engine)));
        Assert.Same(plan, journal.Plan);
        Assert.Equal("foreign", engine.Filters[plan.BlockFilter.FilterKey]);
    }

    /// <summary>
    /// The engine writes DataType into FWP_VALUE0.type as it is: FWP_UINT8 1, FWP_UINT16 2,
    /// FWP_UINT32 3, FWP_BYTE_ARRAY16_TYPE 11.
    /// </summary>
    [Theory]
    [InlineData("192.0.2.10", AccessWfpAddressFamily.Ipv4, 3)]
    [InlineData("2001:db8::a", AccessWfpAddressFamily.Ipv6, 11)]
    public void BlockConditionsEncodeAsNativeValues(string address, AccessWfpAddressFamily family, int addressType)
    {
        var encoded = AccessWfpNativeEncoding.Encode(Block(address, family));
        // Expected type codes: protocol is UINT8 (1), the address is 3 or 11 depending on family,
        // and the port is UINT16 (2).
        Assert.Equal([1, addressType, 2], encoded.Select(value => (int)value.DataType));
        Assert.Equal([AccessWfpNativeEncoding.ConditionProtocol, AccessWfpNativeEncoding.ConditionRemoteAddress, AccessWfpNativeEncoding.ConditionRemotePort],
            encoded.Select(value => value.FieldKey));
        Assert.Equal((6ul, 3389ul), (encoded[0].Scalar, encoded[2].Scalar));
        var bytes = IPAddress.Parse(address).GetAddressBytes();
        if (family == AccessWfpAddressFamily.Ipv4) Assert.Equal(0xC000020Aul, encoded[1].Scalar);
        else Assert.Equal(bytes, encoded[1].Data);
    }

    [Theory]
    [InlineData("192.0.2.10", AccessWfpAddressFamily.Ipv4, "17")]
    [InlineData("192.0.2.10", AccessWfpAddressFamily.Ipv6, "6")]
    [InlineData("192.0.2.010", AccessWfpAddressFamily.Ipv4, "6")]
    public void EncodingRefusesOtherProtocolsFamiliesAndSpellings(string address, AccessWfpAddressFamily family, string protocol) =>
        Assert.Throws<InvalidDataException>(() => AccessWfpNativeEncoding.Encode(Block(address, family, protocol)));

    [Fact]
    public void UserTunnelNameFitsWireGuardAndIsFoundWhenUp()
    {
        var machine = Guid.Parse("33333333-3333-3333-3333-333333333333");
        var id = AccessClientUserIdentity.InstallationId(machine, UserSid);
        Assert.Equal(id, AccessClientUserIdentity.InstallationId(machine, UserSid));
        Assert.NotEqual(id, AccessClientUserIdentity.InstallationId(machine, UserSid + "2"));
        var name = AccessClientUserIdentity.TunnelName(id);
        // The 14-character prefix plus the first 17 hex digits gives a 31-character name.
        Assert.Equal("LanlatoAccess-" + id.ToString("N")[..17], name);
        Assert.True(AccessWindowsDataplanePlan.CreateTunnelNameIsValid(name));
        // The match ignores case and needs the ready flag; a matching name that is not ready reads
        // as false.
        Assert.True(AccessClientUserIdentity.HasReadyTunnel(id, [("other", true), (name.ToUpperInvariant(), true)]));
        Assert.False(AccessClientUserIdentity.HasReadyTunnel(id, [(name, false)]));
    }
}
