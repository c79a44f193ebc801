/*
 * Gives one authorized client a loopback TCP listener and forwards each accepted connection to the
 * authorized RDP endpoint, always leaving from the tunnel's exact address. The constructor checks
 * the lease, the tunnel name and a single-host source route, requires the broker executable,
 * builds a WFP plan keyed by a derived transport lease, captures the verified client token and
 * binds the listener while impersonating it. Callers must call Project once, which swaps the
 * endpoint for the listener port, and then StartAsync once, which journals the plan, activates
 * filters and starts the accept loop. StopAsync and DisposeAsync share one cleanup run, and
 * Completion reports how the accept loop ended.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Lanlato.Access.Core;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

/// <summary>Session-scoped exact-peer TCP proxy; clients receive only the local listener port.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AccessBrokerUserProxy : IAccessBrokerEndpointProjection, IAsyncDisposable
{
    // IP_UNICAST_IF and IPV6_UNICAST_IF share option value 31 on Windows.
    const SocketOptionName UnicastInterface = (SocketOptionName)31;

    readonly AccessBrokerAuthorizedRequest expected;
    readonly string tunnel;
    readonly IPAddress source;
    readonly Socket listener;
    readonly SafeAccessTokenHandle token;
    readonly AccessWfpBrokerPlan remotePlan;
    readonly AccessWfpBrokerCoordinator wfp;
    readonly IAccessBrokerPlanJournal journal;
    /// <summary>
    /// Runs StopCoreAsync at most once; concurrent or repeated StopAsync and DisposeAsync calls all
    /// await the same task.
    /// </summary>
    readonly Lazy<Task> cleanup;
    /// <summary>
    /// Cancelled by cleanup or by a failed bridge, which ends the accept loop and every open
    /// bridge.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    Task? accepting;
    /// <summary>
    /// Set once the plan is journaled; cleanup uses it to decide whether any filters need to be
    /// removed.
    /// </summary>
    bool prepared;
    /// <summary>
    /// 0 or 1 flags that enforce exactly one Project followed by exactly one StartAsync.
    /// </summary>
    int projected;
    int started;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion never runs inline on the
    /// thread that completes it.
    /// </summary>
    readonly TaskCompletionSource completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public AccessBrokerUserProxy(
        AccessBrokerAuthorizedRequest expected,
        string tunnelName,
        AccessTunnelBinding connectivity,
        string windowsDirectory,
        string clientImage,
        Func<Guid, string> journalPath,
        IAccessWfpFilterEngine engine)
    {
        this.expected = expected;
        // The lease must match, and the name must be "LanlatoAccess-" (14 characters) followed by
        // exactly 17 hex digits, for 31 in all.
        if (connectivity.LeaseId != expected.Binding.LeaseId ||
            !tunnelName.StartsWith("LanlatoAccess-", StringComparison.Ordinal) ||
            tunnelName.Length != 31 ||
            tunnelName[14..].Any(c => !Uri.IsHexDigit(c)))
            throw new UnauthorizedAccessException("User tunnel lease binding rejected.");
        tunnel = tunnelName;
        // The RDP endpoint's address family selects which tunnel route supplies the source
        // address.
        var ipv6 = expected.Binding.RdpEndpoint.Address.AddressFamily == AddressFamily.InterNetworkV6;
        var route = ipv6 ? connectivity.Ipv6Route : connectivity.Ipv4Route;
        if (route is null || !route.EndsWith(ipv6 ? "/128" : "/32", StringComparison.Ordinal) ||
            !IPAddress.TryParse(route.Split('/')[0], out var address) || address.AddressFamily !=
            expected.Binding.RdpEndpoint.Address.AddressFamily || IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            throw new UnauthorizedAccessException("User tunnel source address rejected.");
        source = address;
        var broker = Environment.ProcessPath ?? throw new InvalidOperationException(
            "Broker image unavailable.");
        if (!string.Equals(Path.GetFileName(broker), "Lanlato.Access.BrokerService.exe", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Only the Access broker can create a user transport.");
        // The plan and its journal file are keyed by the derived transport lease rather than by
        // the client's lease.
        var transportLease = TransportLeaseId(expected.Binding.LeaseId);
        var full = AccessWfpBrokerPlan.Create(expected.Binding with { LeaseId = transportLease },
            windowsDirectory, DateTimeOffset.UtcNow);
        remotePlan = full with { MstscPath = broker };
        // Keeps the first three permit conditions of the generated plan and replaces the rest with
        // the broker app ID, the client's user SID and the tunnel source address.
        remotePlan = remotePlan with { PermitFilter = full.PermitFilter with { Conditions = [
            .. full.PermitFilter.Conditions.Take(3),
            new AccessWfpCondition(AccessWfpConditionKind.BrokerAppId, broker),
            new AccessWfpCondition(AccessWfpConditionKind.UserSid, expected.Peer.UserSid),
            // Concrete tunnel address, never tunnel LUID or all local addresses.
            new AccessWfpCondition(AccessWfpConditionKind.LocalAddress, source.ToString())] } };
        journal = new AccessBrokerPlanJournal(journalPath(transportLease));
        wfp = new AccessWfpBrokerCoordinator(engine);
        // If the listener cannot be created, the catch below disposes this token before
        // rethrowing.
        token = AccessInteractiveProcessLauncher.CaptureVerifiedClientToken(expected.Peer, clientImage);
        try
        {
            // Created under the client token, bound to IPv4 loopback on port 0 for an ephemeral
            // port, and marked for exclusive use so no other socket can share that port.
            listener = WindowsIdentity.RunImpersonated(token, () =>
            {
                Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                try
                {
                    socket.ExclusiveAddressUse = true;
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    return socket;
                }
                catch { socket.Dispose(); throw; }
            });
        }
        catch { token.Dispose(); throw; }
        cleanup = new(StopCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Deterministic non-secret lease value.</summary>
    public static Guid TransportLeaseId(Guid leaseId)
    {
        // An empty lease would map every caller to the same transport lease, so it is refused.
        if (leaseId == Guid.Empty) throw new ArgumentException("Lease is required.");
        // Uses the first 16 bytes of SHA-256 over the lease in N form (32 hex digits, no hyphens),
        // so the same lease always gives the same transport lease.
        return new(SHA256.HashData(Encoding.ASCII.GetBytes($"Lanlato3/access-user-transport/v1/{leaseId:N}"))
            .AsSpan(0, 16));
    }
    public AccessBrokerAuthorizedRequest Project(AccessBrokerAuthorizedRequest authorized)
    {
        // Because the || short-circuits, a mismatched request throws without consuming the single
        // projection; only a matching request sets the flag, and a second matching call then
        // throws.
        if (authorized != expected || Interlocked.Exchange(ref projected, 1) != 0) throw new
            UnauthorizedAccessException("User transport authorization mismatch or reuse.");
        return authorized with { Binding = authorized.Binding with { RdpEndpoint = new AccessRdpEndpoint(IPAddress.Loopback,
            ((IPEndPoint)listener.LocalEndPoint!).Port) } };
    }
    public Task Completion => completion.Task;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The started flag is set before the cancellation check, so a start that was cancelled
        // cannot be retried.
        if (Volatile.Read(in projected) != 1 || Interlocked.Exchange(ref started, 1) != 0) throw new
            InvalidOperationException("User transport must be projected exactly once.");
        cancellationToken.ThrowIfCancellationRequested();
        // Journaled and flagged before activation, so a failing ActivateAsync still leaves cleanup
        // able to remove whatever was applied.
        journal.SavePrepared(remotePlan);
        prepared = true;
        await wfp.ActivateAsync(remotePlan, cancellationToken).ConfigureAwait(false);
        // Backlog of 4, matching the bridge limit in AcceptAsync.
        WindowsIdentity.RunImpersonated(token, () => listener.Listen(4));
        accepting = WindowsIdentity.RunImpersonatedAsync(token,
            () => AcceptAsync(cancellationToken));
        // ObserveAsync turns the end of the accept loop into the outcome of Completion.
        _ = ObserveAsync(accepting);
    }
    async Task ObserveAsync(Task task)
    {
        // The accept loop ends only by throwing, so a normal return is still treated as a failure;
        // cancellation cancels Completion and any other exception faults it.
        try { await task.ConfigureAwait(false); completion.TrySetException(new IOException("User listener stopped.")); }
        catch (OperationCanceledException) { completion.TrySetCanceled(); }
        catch (Exception ex) { completion.TrySetException(ex); }
    }
    async Task AcceptAsync(CancellationToken cancellationToken)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token);
        List<Task> sessions = [];
        Exception? fault = null;
        try
        {
            while (true)
            {
                // Finished bridges are removed before each accept; awaiting one rethrows a non-I/O
                // failure, which ends the loop.
                foreach (var task in sessions.Where(task => task.IsCompleted).ToArray())
                {
                    sessions.Remove(task);
                    await task.ConfigureAwait(false);
                }
                var incoming = await listener.AcceptAsync(lifetime.Token).ConfigureAwait(false);
                // At most four live bridges; a fifth connection is closed at once, and a bridge
                // finishing during the accept still counts until the next pass.
                if (sessions.Count >= 4) incoming.Dispose(); else sessions.Add(BridgeAsync(incoming, lifetime.Token));
            }
        }
        catch (Exception ex) { fault = ex; }
        // Whatever ended the loop, the open bridges are cancelled and awaited before the original
        // fault is rethrown with its stack trace intact.
        lifetime.Cancel();
        await Task.WhenAll(sessions).ConfigureAwait(false);
        if (fault is not null) System.Runtime.ExceptionServices
            .ExceptionDispatchInfo.Capture(fault).Throw();
    }
    async Task BridgeAsync(Socket incoming, CancellationToken cancellationToken)
    {
        using (incoming)
        using (CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken))
        {
            try
            {
                incoming.NoDelay = true;
                using Socket outgoing = await WindowsIdentity.RunImpersonatedAsync(token, async () =>
                {
                    Socket socket = new(source.AddressFamily, SocketType.Stream,
                        System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // The adapter must have the tunnel's name and hold the source address;
                        // SingleOrDefault also throws if more than one adapter matches.
                        var adapter = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(
                            value => string.Equals(value.Name, tunnel, StringComparison.OrdinalIgnoreCase) &&
                            value.GetIPProperties().UnicastAddresses.Any(address => address.Address.Equals(source))) ??
                            throw new UnauthorizedAccessException("Exact user tunnel source is unavailable.");
                        var ipv4 = source.AddressFamily == AddressFamily.InterNetwork;
                        var index = ipv4 ? adapter.GetIPProperties().GetIPv4Properties().Index :
                            adapter.GetIPProperties().GetIPv6Properties().Index;
                        if (index <= 0) throw new UnauthorizedAccessException("User tunnel interface rejected.");
                        // The IPv4 option takes the interface index in network byte order and IPv6
                        // in host order; on a little-endian host, index 7 is passed as 0x07000000
                        // for IPv4.
                        socket.SetSocketOption(ipv4 ? SocketOptionLevel.IP : SocketOptionLevel.IPv6,
                            UnicastInterface,
                            ipv4 ? IPAddress.HostToNetworkOrder(index) : index);
                        // Binding to the tunnel address makes the outgoing source match the
                        // LocalAddress condition in the permit filter.
                        socket.Bind(new IPEndPoint(source, 0));
                        using CancellationTokenSource timeout = CancellationTokenSource
                            .CreateLinkedTokenSource(lifetime.Token);
                        // Connect is abandoned after 15 seconds or when the bridge is cancelled,
                        // whichever comes first.
                        timeout.CancelAfter(TimeSpan.FromSeconds(15));
                        await socket.ConnectAsync(new IPEndPoint(expected.Binding.RdpEndpoint.Address,
                            expected.Binding.RdpEndpoint.Port), timeout.Token).ConfigureAwait(false);
                        return socket;
                    }
                    catch { socket.Dispose(); throw; }
                }).ConfigureAwait(false);
                using NetworkStream local = new(incoming, false), remote = new(outgoing, false);
                // Copies each direction with 32 KiB buffers; once either direction ends, both
                // sockets are cancelled and disposed to unblock the other copy, and the I/O or
                // cancel errors this causes are swallowed by the filter below.
                var upload = local.CopyToAsync(remote, 32 * 1024, lifetime.Token);
                var download = remote.CopyToAsync(local, 32 * 1024, lifetime.Token);
                await Task.WhenAny(upload, download).ConfigureAwait(false);
                lifetime.Cancel();
                incoming.Dispose();
                outgoing.Dispose();
                await Task.WhenAll(upload, download).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            catch (Exception ex)
            {
                // Any other failure faults Completion and stops the whole proxy before rethrowing
                // into the accept loop.
                completion.TrySetException(ex);
                stop.Cancel();
                throw;
            }
        }
    }
    /// <summary>
    /// Every caller gets the one cached cleanup task.
    /// </summary>
    public ValueTask StopAsync() => new(cleanup.Value);
    public ValueTask DisposeAsync() => StopAsync();

    async Task StopCoreAsync()
    {
        var permitRemoved = false;
        try
        {
            // The permit is removed first; permitRemoved also becomes true when nothing was
            // prepared.
            if (prepared) await wfp.DeactivatePermitAsync(remotePlan,
                CancellationToken.None).ConfigureAwait(false);
            permitRemoved = true;
        }
        finally
        {
            // Runs even if permit removal threw: accepting stops, the listener closes, and an
            // ObjectDisposedException from accept is tolerated only once stop was requested.
            stop.Cancel();
            listener.Dispose();
            try { if (accepting is not null) await accepting.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) when (stop.IsCancellationRequested) { }
            finally { token.Dispose(); stop.Dispose(); }
        }
        // The block filter and the journal entry are handled only after the permit was removed; if
        // removal threw, that exception leaves both in place.
        if (prepared && permitRemoved)
        {
            await wfp.DeactivateBlockAsync(remotePlan, CancellationToken.None).ConfigureAwait(false);
            journal.ClearExact(remotePlan);
        }
    }
}
