/*
 * Sets up one client WireGuard peer and one host route for a granted session, then brings up
 * either a verified direct endpoint or a relay session, and returns a handle that owns them.
 * StartAsync first checks that neither the peer nor the route already exists. It then changes the
 * tunnel and re-reads both to confirm their exact state. Only then does it choose a data path: a
 * direct upgrade when a direct endpoint response is given, otherwise a UDP relay when offered,
 * falling back to a stream relay if UDP ends before activation. Any failure undoes what was
 * attempted through CleanupAsync, which removes the route before the peer and collects all errors.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

public sealed class AccessClientRelaySessionCoordinator
{
    private readonly IAccessConnectivityApi api;
    private readonly IAccessConnectivityProofSource proofs;
    private readonly IWireGuardPeerTool peerTool;
    private readonly IWireGuardEndpointTool endpointTool;
    private readonly IWireGuardRelayUdpSessionRunner udp;
    private readonly IWireGuardRelaySessionRunner stream;
    private readonly string tunnelName;
    private readonly int wireGuardListenPort;
    private readonly IAccessRouteAdapter routes;
    /// <summary>
    /// Optional runner that replaces udp only when a relay response sets DirectUpgrade; when it is
    /// null, every UDP relay goes through udp.
    /// </summary>
    private readonly IWireGuardRelaySessionRunner? automaticDirect;
    /// <summary>
    /// Passed to the direct upgrade coordinator; defaults to the system UTC clock.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    public AccessClientRelaySessionCoordinator(IAccessConnectivityApi api,IAccessConnectivityProofSource proofs,IWireGuardPeerTool peerTool,IWireGuardEndpointTool endpointTool,IWireGuardRelayUdpSessionRunner udp,IWireGuardRelaySessionRunner stream,string tunnelName,int wireGuardListenPort,IAccessRouteAdapter routes,Func<DateTimeOffset>? utcNow=null,IWireGuardRelaySessionRunner? automaticDirect=null)
    {
        this.api=api;
        this.proofs=proofs;
        this.peerTool=peerTool;
        this.endpointTool=endpointTool;
        this.udp=udp;
        this.stream=stream;
        this.tunnelName=tunnelName;
        this.wireGuardListenPort=wireGuardListenPort;
        this.routes=routes;
        this.automaticDirect=automaticDirect;
        this.clock=utcNow??(()=>DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Passing direct skips the initial connectivity request and takes the peer binding from the
    /// direct response; a relay response is then fetched only if the direct upgrade does not take.
    /// authority is handed to whichever relay runner starts.
    /// </summary>
    public async Task<AccessClientRelayHandle> StartAsync(AccessConnectionSession session,CancellationToken cancellation=default,RenewableLeaseDeadline? authority=null,AccessDirectEndpointResponse? direct=null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Every nullable session field read below is checked here, so later .Value and ! uses
        // cannot fail; the listen port must be 1024 to 65535 and the tunnel name must pass the
        // dataplane plan check.
        if(!session.CanLaunchRdp||!session.GrantId.HasValue||!session.LeaseId.HasValue||session.RdpEndpoint is null||!session.GrantExpiresAt.HasValue||!session.EnforcementExpiresAt.HasValue||wireGuardListenPort<1024||wireGuardListenPort>65535||!AccessWindowsDataplanePlan.CreateTunnelNameIsValid(tunnelName))throw new InvalidOperationException("Client relay requires one live enforced grant.");
        // Connectivity is requested for no longer than the earlier of the two expiries; for
        // example, a grant ending in 30 minutes and enforcement ending in 20 gives the 20-minute
        // bound.
        DateTimeOffset maximumExpiry=session.GrantExpiresAt.Value<session.EnforcementExpiresAt.Value?session.GrantExpiresAt.Value:session.EnforcementExpiresAt.Value;
        // Host-only prefix for the RDP address: IPv4 gets /32 and anything else gets /128. This
        // one string is both the peer's sole allowed IP and the route destination.
        string hostRoute=session.RdpEndpoint.Address+(session.RdpEndpoint.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?"/32":"/128");
        AccessConnectivityResponse? first=direct is null
            ?await RequestAsync(session,maximumExpiry,cancellation).ConfigureAwait(false)
            :null;
        var binding=first is null
            ?new AccessTunnelBinding(session.LeaseId.Value,direct!.PeerWireguardPublicKey,direct.DeviceOverlayIpv4HostRoute,direct.DeviceOverlayIpv6HostRoute)
            :AccessTunnelBinding.FromRelay(first);
        string key=binding.PeerPublicKey;
        var route=new AccessWindowsRoute(hostRoute,tunnelName,1);
        CancellationTokenSource? lifetime=null;
        bool peerMutationAttempted=false,routeMutationAttempted=false;
        try
        {
            // Refuses a tunnel where any peer already holds this key or this host route, so later
            // cleanup can treat a matching peer as its own.
            if((await peerTool.ReadAllowedIpsAsync(tunnelName,cancellation).ConfigureAwait(false)).Any(item=>
                item.PublicKey==key||item.AllowedHostRoutes.Contains(hostRoute,StringComparer.Ordinal)))
                throw new UnauthorizedAccessException("Client WireGuard peer ownership conflict.");
            if(routes.Read(route)is not null)throw new UnauthorizedAccessException("Client relay route ownership conflict.");
            // Set before the call so that a SetPeerAsync failing partway still triggers cleanup;
            // the catch then uses the tolerant removal, since the peer may not exist.
            peerMutationAttempted=true;
            await peerTool.SetPeerAsync(tunnelName,key,[hostRoute],cancellation).ConfigureAwait(false);
            await endpointTool.SetPeerEndpointAsync(tunnelName,key,
                new IPEndPoint(IPAddress.Loopback,9),0,cancellation).ConfigureAwait(false);
            // Re-reads the tunnel and requires exactly one peer with this key whose only allowed
            // route is hostRoute; the same test guards removal later.
            var peers=(await peerTool.ReadAllowedIpsAsync(tunnelName,cancellation).ConfigureAwait(false))
                .Where(item=>item.PublicKey==key)
                .ToArray();
            if(peers.Length!=1||peers[0].AllowedHostRoutes.Length!=1||peers[0].AllowedHostRoutes[0]!=hostRoute)
                throw new InvalidDataException("Client WireGuard peer verification failed.");
            // Same pattern as the peer: mark first, then add with metric 1 and verify every
            // property through ExactRoute.
            routeMutationAttempted=true;
            routes.Add(route);
            if(!ExactRoute(routes.Read(route),route))
                throw new InvalidDataException("Client relay route verification failed.");
            // Linked to the caller's token. Cancelling it ends the relay runners or the direct
            // handle's wait, and on success the handle owns it.
            lifetime=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            if(direct is not null)
            {
                IPEndPoint address=AccessRelaySessionProtocol.ParseDirectCandidate(direct.Endpoint);
                var current=await endpointTool.ReadPeerEndpointAsync(tunnelName,key,cancellation).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Direct probe peer is absent.");
                var coordinator=new WireGuardDirectUpgradeCoordinator(endpointTool,clock);
                // The upgrade starts with the current endpoint as both relay and active endpoint,
                // with 3 second and 100 ms arguments. Success is judged only by whether the
                // resulting active endpoint equals the parsed candidate.
                var upgrade=await coordinator.TryUpgradeAsync(tunnelName,key,
                    new WireGuardRelayEndpointActivation(current,current),address,
                    TimeSpan.FromSeconds(3),TimeSpan.FromMilliseconds(100),cancellation).ConfigureAwait(false);
                if(upgrade.Active.Endpoint.Equals(address))
                {
                    // A direct handle has no relay task, so its running task is an endless delay
                    // that ends only when lifetime is cancelled.
                    return new AccessClientRelayHandle(binding,"direct",Task.Delay(Timeout.InfiniteTimeSpan,lifetime.Token),lifetime,
                        ()=>CleanupAsync(key,route,true,true),
                        token=>endpointTool.ReadPeerEndpointAsync(tunnelName,key,token));
                }
                // The direct upgrade did not take, so a relay response is requested now. It must
                // describe the same peer binding, because the peer and route were already set up
                // for it.
                first=await RequestAsync(session,maximumExpiry,cancellation).ConfigureAwait(false);
                if(AccessTunnelBinding.FromRelay(first)!=binding)
                    throw new InvalidDataException("The peer binding changed during direct fallback.");
            }
            if(first is null)throw new InvalidDataException("Relay fallback is unavailable.");
            var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            RelayUdpDatagramSession? directSocket=null;
            // UDP is chosen only when the transport list contains "udp" (ordinal). The callback
            // records the datagram session so the handle can later report whether it went direct.
            Task running=first.Relay.Transports.Contains("udp",StringComparer.Ordinal)
                ?RunUdpAsync(first,ready,lifetime.Token,authority,socket=>directSocket=socket)
                :RunStreamAsync(first,ready,lifetime.Token,authority);
            // ready completes when the runner reports activation; whichever task finishes first
            // decides whether the relay is up or has already ended.
            Task firstCompletion=await Task.WhenAny(ready.Task,running).ConfigureAwait(false);
            var active=first;
            if(ReferenceEquals(firstCompletion,running)&&first.Relay.Transports.Contains("udp",StringComparer.Ordinal))
            {
                try
                {
                    // Awaiting rethrows the runner's failure. A clean finish before activation
                    // becomes an IOException, which the general catch below also takes, so both
                    // lead to the stream fallback.
                    await running.ConfigureAwait(false);
                    throw new IOException("UDP relay ended before reporting activation.");
                }
                catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
                {
                    // Only cancellation by the caller's own token escapes; any other failure falls
                    // through to the fallback.
                    throw;
                }
                catch
                {
                    // UDP is an acceleration path.  Only refresh and
                    // continue its fallback while awaiting already
                    // authorized private connectivity; once a session has
                    // connected, do not introduce a provider round trip or
                    // silently change the data path after a later error.
                    active=await RequestAsync(session,maximumExpiry,cancellation).ConfigureAwait(false);
                    if(AccessTunnelBinding.FromRelay(active)!=binding)
                        throw new InvalidDataException("Client relay peer binding changed on fallback.");
                    // A fresh completion source is needed because the stream runner reports its
                    // own activation.
                    ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    running=RunStreamAsync(active,ready,lifetime.Token,authority);
                    firstCompletion=await Task.WhenAny(ready.Task,running).ConfigureAwait(false);
                    // If the stream relay ended first, its failure surfaces here; the block below
                    // then rejects a clean finish without activation.
                    if(ReferenceEquals(firstCompletion,running))await running.ConfigureAwait(false);
                }
            }
            // A relay that ended first has now completed.  Observe
            // that task explicitly and propagate its failure; never
            // return a handle with readiness still waiting.
            if(ReferenceEquals(firstCompletion,running))
            {
                await running.ConfigureAwait(false);
                if(!ready.Task.IsCompleted)throw new IOException("Relay ended before reporting activation.");
            }
            // ready is complete by now, so this only observes it; the returned handle takes over
            // running, lifetime and cleanup.
            await ready.Task.ConfigureAwait(false);
            return new(binding,"relay",running,lifetime,()=>CleanupAsync(key,route,true,true),
                token=>endpointTool.ReadPeerEndpointAsync(tunnelName,key,token),
                ()=>directSocket?.IsDirect??false);
        }
        catch
        {
            // Stops any runner already started before undoing tunnel state.
            if(lifetime is not null){lifetime.Cancel();lifetime.Dispose();}
            // Cleans up only what was attempted: the peer is removed if present, and the route
            // only once routes.Add was reached. If cleanup itself throws, its AggregateException
            // propagates instead of the original exception.
            if(peerMutationAttempted)
                await CleanupAsync(key,route,false,routeMutationAttempted).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// requirePeer false tolerates an absent peer, and removeRoute false leaves routes alone. Both
    /// steps run even if the first fails, and all failures are thrown together.
    /// </summary>
    private async Task CleanupAsync(string key,AccessWindowsRoute route,bool requirePeer,bool removeRoute)
    {
        var failures=new List<Exception>();
        if(removeRoute)
        {
            try
            {
                // A route that is already gone is accepted. One that exists but no longer matches
                // exactly is left in place and reported as lost ownership.
                var current=routes.Read(route);
                if(current is not null)
                {
                    if(!ExactRoute(current,route))
                        throw new UnauthorizedAccessException("Client relay route ownership was lost.");
                    routes.Delete(route);
                    if(routes.Read(route) is not null)throw new InvalidDataException("Client relay route cleanup failed.");
                }
            }catch(Exception exception){failures.Add(exception);}
        }
        try
        {
            if(requirePeer) await RemoveOwnedPeerAsync(key,route.DestinationPrefix).ConfigureAwait(false);
            else await RemoveOwnedPeerIfPresentAsync(key,route.DestinationPrefix).ConfigureAwait(false);
        }
        catch(Exception exception){failures.Add(exception);}
        if(failures.Count!=0)throw new AggregateException("Client relay resource cleanup failed.",failures);
    }

    private static bool ExactRoute(AccessRouteObservation? current,AccessWindowsRoute route)
        => current is not null&&current.DestinationPrefix==route.DestinationPrefix&&current.InterfaceAlias==route.InterfaceAlias&&
            current.InterfaceIndex>0&&
            current.NextHop==(route.DestinationPrefix.Contains(':')?"::":"0.0.0.0")&&
            current.Metric==route.Metric&&current.Protocol==3&&!current.Loopback&&
            !current.AutoconfigureAddress&&!current.Publish&&!current.Immortal;

    /// <summary>
    /// Draws a new proof from proofs.Next on every call. StartAsync can call this at most twice:
    /// once for the initial request or the direct fallback, then once for the UDP fallback.
    /// </summary>
    private Task<AccessConnectivityResponse> RequestAsync(AccessConnectionSession session,DateTimeOffset maximumExpiry,CancellationToken cancellation)
        =>api.RequestConnectivityAsync(
            session.GrantId!.Value,
            proofs.Next(session.GrantId.Value,session.LeaseId!.Value),
            maximumExpiry,cancellation);

    /// <summary>
    /// The automatic runner gets the listen port, session id and socket callback. The plain UDP
    /// runner gets a direct candidate only when DirectUpgrade is set and exactly one candidate is
    /// offered.
    /// </summary>
    private Task<WireGuardRelaySessionOutcome> RunUdpAsync(
        AccessConnectivityResponse value,TaskCompletionSource ready,
        CancellationToken cancellation,RenewableLeaseDeadline? authority,
        Action<RelayUdpDatagramSession>? directSocketReady)
    {
        if(automaticDirect is not null&&value.DirectUpgrade)
            return automaticDirect.RunAsync(new(
                tunnelName,value.PeerWireguardPublicKey,wireGuardListenPort,value.Relay.Host,value.Relay.ControlPort,
                value.Relay.Ticket,"client",value.SessionExpiresAt,0,
                TimeSpan.FromMilliseconds(value.Probe.UdpBindTimeoutMs),
                TimeSpan.FromMilliseconds(100),
                ()=>{ready.TrySetResult();return Task.CompletedTask;},authority,value.SessionId,directSocketReady),
                cancellation);
        // For example, two candidates or DirectUpgrade false give no direct probe and a default
        // probe timeout.
        IPEndPoint? direct=value.DirectUpgrade&&value.DirectCandidates.Length==1?
            AccessRelaySessionProtocol.ParseDirectCandidate(value.DirectCandidates[0].Endpoint):null;
        return udp.RunAsync(new(
            tunnelName,value.PeerWireguardPublicKey,value.Relay.Host,value.Relay.ControlPort,
            value.Relay.Ticket,"client",value.SessionExpiresAt,0,
            TimeSpan.FromMilliseconds(value.Probe.UdpBindTimeoutMs),
            TimeSpan.FromMilliseconds(100),direct,
            direct is null?default:TimeSpan.FromMilliseconds(value.Probe.DirectProbeTimeoutMs),
            ()=>{ready.TrySetResult();return Task.CompletedTask;},authority),cancellation);
    }
    /// <summary>
    /// Uses a fixed 10 second first timeout where the UDP runners use the response's
    /// UdpBindTimeoutMs.
    /// </summary>
    private Task<WireGuardRelaySessionOutcome> RunStreamAsync(
        AccessConnectivityResponse value,TaskCompletionSource ready,
        CancellationToken cancellation,RenewableLeaseDeadline? authority)
        =>stream.RunAsync(new(
            tunnelName,value.PeerWireguardPublicKey,wireGuardListenPort,value.Relay.Host,value.Relay.ControlPort,
            value.Relay.Ticket,"client",value.SessionExpiresAt,0,
            TimeSpan.FromSeconds(10),TimeSpan.FromMilliseconds(100),
            ()=>{ready.TrySetResult();return Task.CompletedTask;},authority),cancellation);

    /// <summary>
    /// Uses CancellationToken.None so removal still runs after the caller's token is cancelled. It
    /// refuses to remove a peer whose key count or allowed routes no longer match what StartAsync
    /// set.
    /// </summary>
    private async Task RemoveOwnedPeerAsync(string publicKey,string hostRoute)
    {
        var peers=(await peerTool.ReadAllowedIpsAsync(tunnelName,CancellationToken.None).ConfigureAwait(false))
            .Where(item=>item.PublicKey==publicKey)
            .ToArray();
        if(peers.Length!=1||peers[0].AllowedHostRoutes.Length!=1||peers[0].AllowedHostRoutes[0]!=hostRoute)
            throw new UnauthorizedAccessException("Client WireGuard peer ownership was lost.");
        await peerTool.RemovePeerAsync(tunnelName,publicKey,CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Same ownership check, but an absent peer counts as success, for failures that may have come
    /// before SetPeerAsync took effect.
    /// </summary>
    private async Task RemoveOwnedPeerIfPresentAsync(string publicKey,string hostRoute)
    {
        var peers=(await peerTool.ReadAllowedIpsAsync(tunnelName,CancellationToken.None).ConfigureAwait(false))
            .Where(item=>item.PublicKey==publicKey)
            .ToArray();
        if(peers.Length==0)return;
        if(peers.Length!=1||peers[0].AllowedHostRoutes.Length!=1||peers[0].AllowedHostRoutes[0]!=hostRoute)
            throw new UnauthorizedAccessException("Client WireGuard peer ownership was lost.");
        await peerTool.RemovePeerAsync(tunnelName,publicKey,CancellationToken.None).ConfigureAwait(false);
    }
}
