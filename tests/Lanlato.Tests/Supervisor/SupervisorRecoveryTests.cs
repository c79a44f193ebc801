/*
 * Tests the supervisor's recovery machinery on a temporary root. Per-worker circuits are saved as
 * files, restored, latched after failed MFA restarts, and reset only by a maintenance
 * acknowledgement marker. Other tests cover MFA restarts deferred while an activation mutex is
 * held, the reading of gap-recovery maintenance leases and health files, a worker whose health
 * write fails, and supervisor configuration that must be refused before anything is created.
 * Config builds the settings with one heartbeat file per named worker. Marker is the
 * acknowledgement file that the supervisor reads and then deletes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlato.Agent.Core;
using Lanlato.Agent.Supervisor;
using Lanlato.Agent.Windows;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanlato.Tests.Supervisor;

public sealed class SupervisorRecoveryTests : IDisposable
{
    /// <summary>
    /// T0 is the wall-clock time passed to every gate call; M0 is the monotonic reading at restore,
    /// and later attempts add to it, so only monotonic time moves.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan M0 = TimeSpan.FromHours(5);
    /// <summary>
    /// A latched circuit with five consecutive failures and three failed probes, saved as the prior
    /// state.
    /// </summary>
    private static readonly CircuitSnapshot Latched = new(CircuitMode.LatchedDegraded, 5, null, [T0, T0, T0]);
    private readonly string root = Directory.CreateTempSubdirectory("lanlato-supervisor-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each worker gets a heartbeat file named after it with a 30-second maximum age.
    /// </summary>
    private SupervisorConfig Config(params string[] workers) => new(
        Path.Combine(root, "heartbeat.txt"), Path.Combine(root, "health.json"),
        workers.Select(name => new WorkerHeartbeat(name, Path.Combine(root, name + ".hb"), 30)).ToArray(),
        Path.Combine(root, "guard"), Path.Combine(root, "guard.json"));

    private string Marker => Path.Combine(root, "maintenance.ready");

    [Fact]
    public async Task FailedMfaRestartsLatchTheCircuitUntilMaintenanceIsAcknowledged()
    {
        var config = Config("LanlatoMfa");
        SupervisorRecovery.Initialize(config);
        var path = SupervisorRecovery.CircuitPath(config, config.Workers[0]);
        // The circuit is restored as genesis at T0 and M0; the callback saves every transition and
        // returns true to accept it.
        var gate = new SupervisorGate(ComponentCircuit.Restore(CircuitBootstrap.Load(path), T0, M0, genesis: true),
            next => { CircuitBootstrap.Save(path, next); return true; });
        async Task<SupervisorRecovery.MfaRecoveryOutcome?> Attempt(TimeSpan monotonic)
        {
            try
            {
                // The gate is consulted through TryEnter, and a failed restart is reported through
                // CompleteFailure.
                return await SupervisorRecovery.TryRestartMfaAsync(true, () => gate.TryEnter(T0, monotonic),
                    _ => gate.CompleteFailure(T0, monotonic), CancellationToken.None);
            }
            // No LanlatoMfa service exists here, so every admitted restart fails.
            catch (Exception exception) when (exception is PlatformNotSupportedException or InvalidOperationException)
            {
                return null;
            }
        }

        // FailureThreshold admitted attempts, each failing with no outcome.
        for (var i = 0; i < ComponentCircuit.FailureThreshold; i++) Assert.Null(await Attempt(M0));
        // Thirty seconds later the gate refuses entry.
        Assert.Equal(SupervisorRecovery.MfaRecoveryOutcome.CircuitDenied, await Attempt(M0 + TimeSpan.FromSeconds(30)));
        var monotonic = M0;
        // Each probe waits another MaximumPause, and each admitted probe fails; LatchFailedProbes
        // such failures latch the circuit.
        for (var probe = 0; probe < ComponentCircuit.LatchFailedProbes; probe++)
            Assert.Null(await Attempt(monotonic += ComponentCircuit.MaximumPause));
        // Even a day later the latched circuit admits nothing.
        Assert.Equal(SupervisorRecovery.MfaRecoveryOutcome.CircuitDenied, await Attempt(monotonic + TimeSpan.FromDays(1)));
        // The latch is saved, so it survives a reload from disk.
        Assert.Equal(CircuitMode.LatchedDegraded, CircuitBootstrap.Load(path).Mode);

        // The marker is the v1 prefix, a bar and the current UTC time in round-trip format; the
        // real clock is used because the staleness check runs against it.
        File.WriteAllText(Marker, $"lanlato-maintenance-v1|{DateTimeOffset.UtcNow:O}{Environment.NewLine}");
        SupervisorRecovery.ConsumeMaintenanceAcknowledgement(config);
        var reset = CircuitBootstrap.Load(path);
        // The acknowledgement returns the circuit to Closed with no failures and no probes, and
        // the marker file is deleted.
        Assert.Equal((CircuitMode.Closed, 0, 0), (reset.Mode, reset.ConsecutiveFailures, reset.FailedProbesUtc.Length));
        Assert.False(File.Exists(Marker));
    }

    [Fact]
    public async Task AnMfaActivationInProgressDefersTheRestartWithoutConsultingTheGate()
    {
        // held signals that the mutex is owned; release lets the owning thread let it go.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The mutex is thread-affine, so the activation holds it on a thread of its own.
        var activation = new Thread(() =>
        {
            // Created with initial ownership, under the name the recovery code checks.
            using var mutex = new Mutex(true, MfaRecoveryCoordination.ActivationMutexName);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        activation.Start();
        held.Wait();
        try
        {
            // The gate delegate throws, so DeferredByActivation proves the gate was never
            // consulted.
            Assert.Equal(SupervisorRecovery.MfaRecoveryOutcome.DeferredByActivation,
                await SupervisorRecovery.TryRestartMfaAsync(true, () => throw new InvalidOperationException("Gate consulted."),
                    _ => { }, CancellationToken.None));
        }
        finally
        {
            release.Set();
            // Join waits until the mutex is released and disposed before the test ends.
            activation.Join();
        }
    }

    [Theory]
    [InlineData("stale")]
    [InlineData("future")]
    [InlineData("prefix")]
    [InlineData("oversized")]
    public void AStaleOrMalformedAcknowledgementResetsNothing(string fault)
    {
        var config = Config("LanlatoStore");
        SupervisorRecovery.Initialize(config);
        var path = SupervisorRecovery.CircuitPath(config, config.Workers[0]);
        // The Store circuit starts latched, so any reset would show.
        CircuitBootstrap.Save(path, Latched);
        var now = DateTimeOffset.UtcNow;
        // The cases are: six minutes old, one minute ahead, a v2 prefix, and a valid line followed
        // by 100 newlines.
        File.WriteAllText(Marker, fault switch
        {
            "stale" => $"lanlato-maintenance-v1|{now.AddMinutes(-6):O}",
            "future" => $"lanlato-maintenance-v1|{now.AddMinutes(1):O}",
            "prefix" => $"lanlato-maintenance-v2|{now:O}",
            _ => $"lanlato-maintenance-v1|{now:O}" + new string('\n', 100),
        });

        // Each bad marker must fail, keep the latch, and stay on disk.
        Assert.Throws<InvalidDataException>(() => SupervisorRecovery.ConsumeMaintenanceAcknowledgement(config));
        Assert.Equal(CircuitMode.LatchedDegraded, CircuitBootstrap.Load(path).Mode);
        Assert.True(File.Exists(Marker));
    }

    [Fact]
    public void InitializeKeepsExistingCircuitsAndRefusesBadOnes()
    {
        var config = Config("LanlatoMfa", "LanlatoStore");
        var mfa = SupervisorRecovery.CircuitPath(config, config.Workers[0]);
        var store = SupervisorRecovery.CircuitPath(config, config.Workers[1]);
        // Only the MFA circuit exists beforehand; the Store circuit is left for Initialize to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(mfa)!);
        CircuitBootstrap.Save(mfa, Latched);

        // A reinstall must not clear a latch: only a maintenance acknowledgement does.
        SupervisorRecovery.Initialize(config);
        Assert.Equal(CircuitMode.LatchedDegraded, CircuitBootstrap.Load(mfa).Mode);
        // A missing circuit is created Closed.
        Assert.Equal(CircuitMode.Closed, CircuitBootstrap.Load(store).Mode);

        // A Closed snapshot that already holds FailureThreshold failures is expected to make
        // Initialize refuse.
        CircuitBootstrap.Save(store, new CircuitSnapshot(CircuitMode.Closed, ComponentCircuit.FailureThreshold, null, []));
        Assert.Throws<InvalidDataException>(() => SupervisorRecovery.Initialize(config));

        // A name outside the service catalogue is refused before anything is created.
        Directory.Delete(Path.GetDirectoryName(mfa)!, true);
        // LanlatoGuard is the name outside the catalogue here.
        Assert.Throws<InvalidDataException>(() => SupervisorRecovery.Initialize(Config("LanlatoMfa", "LanlatoGuard")));
        // The directory deleted above is not recreated by the refused call.
        Assert.False(Directory.Exists(Path.GetDirectoryName(mfa)));
    }

    [Fact]
    public async Task AFailedHealthWriteEndsTheSupervisorWithItsErrorWhileTheHostRuns()
    {
        // A folder where the health file should be makes every health write fail. The recovery
        // pipe loop runs, since the transport configuration is complete.
        var config = Config() with
        {
            InstallationId = Guid.NewGuid(), OwnerSid = "S-1-5-18", TransportStatePath = Path.Combine(root, "transport.dpapi"),
            TransportPeer = new ExpectedPipePeer(Path.Combine(root, "transport"), PipePeerIdentity.ServiceSid("LanlatoTransport")),
        };
        // A directory at HealthPath makes every attempt to write the health file as a file fail.
        Directory.CreateDirectory(config.HealthPath);
        // A real ApplicationLifetime that is never stopped stands in for the host.
        using var worker = new SupervisorWorker(config, NullLogger<SupervisorWorker>.Instance,
            new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));

        // The host is never stopped, so only the worker's own stop can end the pipe loop.
        await worker.StartAsync(CancellationToken.None);

        // ExecuteTask is the running ExecuteAsync task; the IOException must end it within 30
        // seconds.
        await Assert.ThrowsAsync<IOException>(() => worker.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Theory]
    [InlineData("valid", true, false)]
    [InlineData("missing", false, false)]
    [InlineData("malformed", false, true)]
    [InlineData("services", false, true)]
    [InlineData("expired", false, false)]
    public void GapRecoveryMaintenanceLeaseIsReadAsTheRuntimeWroteIt(string lease, bool covers, bool invalid)
    {
        // The health file stands in another folder than the heartbeat, as SupervisorConfig.Load allows.
        var config = Config("LanlatoStore") with { HealthPath = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "health")).FullName, "health.json") };
        var now = DateTimeOffset.UtcNow;
        // A lease is valid for seven minutes from issue, so issued one minute ago it covers now,
        // and issued eight minutes ago it expired one minute ago.
        GapRecoveryMaintenanceLease Lease(DateTimeOffset issued, params string[] services) =>
            new(1, Guid.NewGuid(), new string('a', 64), services, issued, issued.AddMinutes(7));
        // Reversing this list produces the "services" case, which is expected to be invalid.
        string[] exact = ["LanlatoCollector", "LanlatoStore"];
        if (lease != "missing")
            File.WriteAllText(WindowsGapRecoveryServiceRuntime.LeasePath(config.HealthPath), lease switch
            {
                "valid" => JsonSerializer.Serialize(Lease(now.AddMinutes(-1), exact)),
                "malformed" => "{",
                "services" => JsonSerializer.Serialize(Lease(now.AddMinutes(-1), [.. exact.Reverse()])),
                _ => JsonSerializer.Serialize(Lease(now.AddMinutes(-8), exact)),
            });

        var read = SupervisorRecovery.ReadGapRecoveryMaintenance(config, now);

        // Expected: a valid lease covers LanlatoStore; missing or expired leases neither cover nor
        // count as invalid; malformed JSON and reordered services are invalid.
        Assert.Equal((covers, invalid), (GapRecoveryMaintenanceLeasePolicy.Covers(read.Lease, "LanlatoStore"), read.Invalid));
    }

    [Fact]
    public void AHealthFileCaughtEmptyIsPolledAgainInsteadOfEndingTheRecoveryWait()
    {
        var config = Config();
        // An empty health file stands for one caught before any content was written.
        File.WriteAllText(config.HealthPath, "");
        var now = DateTimeOffset.UtcNow;
        var lease = new GapRecoveryMaintenanceLease(1, Guid.NewGuid(), new string('a', 64), ["LanlatoCollector", "LanlatoStore"], now, now.AddMinutes(7));

        // Expected: the empty file reports "read_error" instead of throwing, and the circuits do
        // not count as closed, so the caller polls again.
        Assert.Equal("read_error", WindowsGapRecoveryServiceRuntime.SupervisorAcknowledgementStatus(config.HealthPath, lease, now));
        Assert.False(WindowsGapRecoveryServiceRuntime.TryValidateClosedCircuits(config.HealthPath, now));
    }

    [Theory]
    [InlineData("none")]
    [InlineData("empty")]
    [InlineData("unknown_member")]
    [InlineData("relative_heartbeat")]
    [InlineData("missing_guard")]
    [InlineData("max_age")]
    [InlineData("owner_only")]
    [InlineData("transport_sid")]
    [InlineData("gap_sibling_root")]
    public void ConfigLoadRefusesBeforeCreatingAnything(string fault)
    {
        // The guard executable and its configuration exist, so only the chosen fault can fail the
        // load.
        File.WriteAllText(Path.Combine(root, "guard"), "");
        File.WriteAllText(Path.Combine(root, "guard.json"), "{}");
        // Every gap-recovery path below lies under this data root.
        var data = Path.Combine(root, "data");
        var json = new JsonObject
        {
            ["HeartbeatPath"] = Path.Combine(root, "state", "heartbeat.txt"),
            ["HealthPath"] = Path.Combine(root, "state", "health.json"),
            ["Workers"] = new JsonArray(new JsonObject
            {
                ["Name"] = "LanlatoStore", ["Path"] = Path.Combine(root, "store.hb"),
                ["MaxAgeSeconds"] = fault == "max_age" ? 4 : 30,
            }),
            ["GuardExecutable"] = Path.Combine(root, fault == "missing_guard" ? "absent" : "guard"),
            ["GuardConfig"] = Path.Combine(root, "guard.json"),
        };
        if (fault == "unknown_member") json["Extra"] = 1;
        if (fault == "relative_heartbeat") json["HeartbeatPath"] = "state/heartbeat.txt";
        // An owner SID without an installation id is refused.
        if (fault == "owner_only") json["OwnerSid"] = "S-1-5-18";
        if (fault is "transport_sid" or "gap_sibling_root")
        {
            var installation = Guid.NewGuid();
            json["InstallationId"] = installation;
            json["OwnerSid"] = "S-1-5-18";
            json["TransportStatePath"] = Path.Combine(root, "transport.dpapi");
            json["TransportPeer"] = new JsonObject
            {
                ["ImagePath"] = Path.Combine(root, "transport"),
                ["ServiceSid"] = PipePeerIdentity.ServiceSid(fault == "transport_sid" ? "LanlatoStore" : "LanlatoTransport"),
            };
            // "data2" starts with "data" but lies outside it.
            if (fault == "gap_sibling_root")
                json["GapRecovery"] = new JsonObject
                {
                    ["DataRoot"] = data, ["DatabasePath"] = Path.Combine(data, "db"),
                    ["CheckpointPath"] = Path.Combine(data, "checkpoint"), ["TransportSpoolDirectory"] = Path.Combine(data, "spool"),
                    ["EvidenceRoot"] = Path.Combine(data, "evidence"), ["ReplacementRoot"] = Path.Combine(data, "replacement"),
                    ["SwitchRoot"] = Path.Combine(data, "switch"), ["ManagementProofDirectory"] = Path.Combine(root, "data2", "proof"),
                    ["ReplayDirectory"] = Path.Combine(data, "replay"),
                    ["Binding"] = new JsonObject
                    {
                        ["Scope"] = new JsonObject { ["OrganizationId"] = Guid.NewGuid(), ["ServerId"] = Guid.NewGuid() },
                        ["InstallationId"] = installation, ["Computer"] = "HOST",
                    },
                };
        }
        var path = Path.Combine(root, "supervisor.json");
        // "empty" writes a zero-length file.
        File.WriteAllText(path, fault == "empty" ? "" : json.ToJsonString());

        if (fault == "none")
        {
            Assert.Equal("LanlatoStore", SupervisorConfig.Load(path).Workers.Single().Name);
            // A successful load creates the state folder that holds the heartbeat and health
            // files.
            Assert.True(Directory.Exists(Path.Combine(root, "state")));
            return;
        }
        var error = Assert.ThrowsAny<Exception>(() => SupervisorConfig.Load(path));
        Assert.True(error is InvalidDataException or JsonException, error.GetType().Name);
        // Every refusal must leave the state folder uncreated.
        Assert.False(Directory.Exists(Path.Combine(root, "state")));
    }
}
