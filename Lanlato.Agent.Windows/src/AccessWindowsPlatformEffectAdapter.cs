/*
 * Applies, renews and removes the Windows dataplane effects of an access policy: a WireGuard peer
 * on the named tunnel, host routes and inbound firewall rules, all taken from a plan that
 * AccessWindowsDataplanePlan.Create builds from the policy and tunnel name. Each operation reads
 * current state through the three injected adapters before and after changing it. It refuses to
 * touch any object whose observed settings differ from the plan, treating that difference as an
 * ownership conflict. Apply rolls back only what it created itself if any step throws. Renewal
 * only retags firewall rules, and removal deletes rules, then optionally routes and the peer, and
 * reports whether the final observed state matches the request.
 */
using Lanlato.Agent.Core;
using System.Net;

namespace Lanlato.Agent.Windows;

public sealed class AccessWindowsPlatformEffectAdapter : IAccessPlatformEffectAdapter
{
    private IWireGuardPeerTool _wireGuard;

    private IAccessRouteAdapter _routes;

    private IAccessFirewallAdapter _firewall;

    /// <summary>
    /// Tunnel name passed to every WireGuard call and to every plan built here; the name and the
    /// three adapters are fixed at construction.
    /// </summary>
    private string _tunnelName;
    public AccessWindowsPlatformEffectAdapter(IWireGuardPeerTool wireGuard, IAccessRouteAdapter routes, IAccessFirewallAdapter firewall, string tunnelName)
    {
        _wireGuard = wireGuard;
        _routes = routes;
        _firewall = firewall;
        _tunnelName = tunnelName;
    }

    /// <summary>
    /// Moves firewall rules from the previous plan's shape to the proposed one's by retagging. It
    /// returns false rather than throwing when state is expired or does not match, but throws
    /// UnauthorizedAccessException when the pair is not a renewal. When removing, the expiry and
    /// peer/route checks are skipped, absent rules are tolerated and each rule keeps its observed
    /// enabled flag.
    /// </summary>
    public async Task<bool> RenewAndVerifyAsync(AgentV3AccessPolicy previous, AgentV3AccessPolicy proposed, bool removing, CancellationToken cancellation)
    {
        if (!AccessLeaseRenewalTransition.IsRenewal(previous, proposed))
        {
            throw new UnauthorizedAccessException("Renewal scope differs from its predecessor.");
        }
        // Outside removal, an expired previous or proposed policy ends renewal with false before
        // anything is read from the adapters.
        if (!removing && (AccessEnforcementPolicy.ValidateStored(previous).ExpiresAt <= DateTimeOffset.UtcNow || AccessEnforcementPolicy.ValidateStored(proposed).ExpiresAt <= DateTimeOffset.UtcNow))
        {
            return false;
        }
        AccessWindowsDataplanePlan before = AccessWindowsDataplanePlan.Create(previous, _tunnelName);
        AccessWindowsDataplanePlan after = AccessWindowsDataplanePlan.Create(proposed, _tunnelName);
        if (!removing)
        {
            WireGuardPeerObservation[] peers = await _wireGuard.ReadAllowedIpsAsync(_tunnelName, cancellation).ConfigureAwait(continueOnCapturedContext: false);
            // Renewal never changes the peer or routes, so they must already match the proposed
            // plan exactly.
            if (!HasExactPeer(peers, after) || !after.Routes.All((AccessWindowsRoute route) => Exact(_routes.Read(route), route)))
            {
                return false;
            }
        }
        // The first pass checks every rule before any retag, so a rule matching neither the before
        // nor the after shape stops renewal with nothing changed. Rules are paired by index, so
        // the previous plan must list at least as many rules, in the same order.
        for (int i = 0; i < after.FirewallRules.Length; i++)
        {
            AccessFirewallObservation firewallObservation = _firewall.Read(after.FirewallRules[i].Name);
            if (removing && firewallObservation == null)
            {
                continue;
            }
            // When removing, enabled takes the observed flag, so the comparison accepts either
            // state; otherwise the rule must be enabled.
            bool enabled = !removing || firewallObservation?.Enabled == true;
            if (!Exact(firewallObservation, before.FirewallRules[i], enabled) && !Exact(firewallObservation, after.FirewallRules[i], enabled))
            {
                return false;
            }
        }
        // The second pass retags only rules not yet in the after shape and then re-reads them to
        // confirm, so a repeated renewal skips the retag. A cancellation here leaves earlier rules
        // already retagged.
        for (int i = 0; i < after.FirewallRules.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            AccessWindowsFirewallRule expected = after.FirewallRules[i];
            AccessFirewallObservation? observed = _firewall.Read(expected.Name);
            if (removing && observed == null)
            {
                continue;
            }
            bool enabled = !removing || observed!.Enabled;
            if (!Exact(observed, expected, enabled))
            {
                _firewall.Retag(before.FirewallRules[i], expected);
            }
            if (!Exact(_firewall.Read(expected.Name), expected, enabled))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Peer and route ownership are validated before any change, so a conflict throws with nothing
    /// altered. The method then sets the peer, adds missing routes and creates missing firewall
    /// rules disabled, verifying each one before enabling it. It returns true only if a final read
    /// shows the exact peer and routes.
    /// </summary>
    public async Task<bool> ApplyAndVerifyAsync(AgentV3AccessPolicy policy, CancellationToken cancellation)
    {
        AccessWindowsDataplanePlan plan = AccessWindowsDataplanePlan.Create(policy, _tunnelName);
        WireGuardPeerObservation[] observations = await _wireGuard.ReadAllowedIpsAsync(_tunnelName, cancellation).ConfigureAwait(continueOnCapturedContext: false);
        ValidatePeerOwnership(observations, plan);
        ValidateRouteOwnership(_routes, plan);
        WireGuardPeerObservation? existingPeer = observations.SingleOrDefault((WireGuardPeerObservation item) => item.PublicKey == plan.WireGuardPeerPublicKey);
        // Only a peer that was absent before this call counts as created, and only created objects
        // are recorded for rollback; objects that already existed are left as found.
        bool peerCreated = existingPeer == null;
        List<AccessWindowsRoute> createdRoutes = new List<AccessWindowsRoute>();
        List<string> createdRules = new List<string>();
        try
        {
            await _wireGuard.SetPeerAsync(_tunnelName, plan.WireGuardPeerPublicKey, plan.PeerAllowedHostRoutes, cancellation).ConfigureAwait(continueOnCapturedContext: false);
            if (peerCreated && _wireGuard is IWireGuardEndpointTool endpointTool)
            {
                // A newly created peer gets an endpoint at IPv4 loopback port 9, but only when the
                // tool also implements IWireGuardEndpointTool.
                await endpointTool.SetPeerEndpointAsync(_tunnelName, plan.WireGuardPeerPublicKey, new IPEndPoint(IPAddress.Loopback, 9), 0, cancellation).ConfigureAwait(continueOnCapturedContext: false);
            }
            foreach (AccessWindowsRoute route in plan.Routes)
            {
                if (_routes.Read(route) == null)
                {
                    _routes.Add(route);
                    createdRoutes.Add(route);
                }
                if (!Exact(_routes.Read(route), route))
                {
                    throw new InvalidDataException("Access route apply verification failed.");
                }
            }
            foreach (AccessWindowsFirewallRule rule in plan.FirewallRules)
            {
                AccessFirewallObservation? firewallObservation = _firewall.Read(rule.Name);
                if (firewallObservation == null)
                {
                    // A new rule is added disabled and is enabled only after its shape is
                    // verified, so a rule that fails verification is never enabled by this step.
                    _firewall.AddDisabled(rule);
                    createdRules.Add(rule.Name);
                    firewallObservation = _firewall.Read(rule.Name);
                }
                // An existing rule may be in either enabled state; any other difference from the
                // plan is an ownership conflict.
                if (!Exact(firewallObservation, rule, enabled: false) && !Exact(firewallObservation, rule, enabled: true))
                {
                    throw new InvalidDataException("Access firewall ownership conflict.");
                }
                if (!firewallObservation!.Enabled)
                {
                    _firewall.Enable(rule.Name);
                }
                if (!Exact(_firewall.Read(rule.Name), rule, enabled: true))
                {
                    throw new InvalidDataException("Access firewall apply verification failed.");
                }
            }
            return HasExactPeer(await _wireGuard.ReadAllowedIpsAsync(_tunnelName, cancellation).ConfigureAwait(continueOnCapturedContext: false), plan) && plan.Routes.All((AccessWindowsRoute route) => Exact(_routes.Read(route), route));
        }
        catch
        {
            // Rollback undoes created items in reverse order (rules, then routes, then the peer)
            // and deletes each only while it still matches the plan, then rethrows the original
            // exception.
            foreach (string name in createdRules.AsEnumerable().Reverse())
            {
                AccessWindowsFirewallRule rule = plan.FirewallRules.Single((AccessWindowsFirewallRule item) => item.Name == name);
                AccessFirewallObservation firewallObservation = _firewall.Read(name);
                if (firewallObservation != null && (Exact(firewallObservation, rule, enabled: false) || Exact(firewallObservation, rule, enabled: true)))
                {
                    _firewall.Delete(name);
                }
            }
            foreach (AccessWindowsRoute route in createdRoutes.AsEnumerable().Reverse())
            {
                if (Exact(_routes.Read(route), route))
                {
                    _routes.Delete(route);
                }
            }
            if (peerCreated)
            {
                // CancellationToken.None lets peer removal run even when the failure being rolled
                // back was a cancellation.
                await _wireGuard.RemovePeerAsync(_tunnelName, plan.WireGuardPeerPublicKey, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }
            throw;
        }
    }

    /// <summary>
    /// Deletes the plan's firewall rules and, unless retainWireGuardPeer is set, its routes and
    /// peer. It throws on any object that exists but does not match the plan, or that is still
    /// present after deletion. Missing objects are skipped, so a repeat call finds nothing to
    /// delete.
    /// </summary>
    public async Task<bool> RemoveAndVerifyAsync(AgentV3AccessPolicy policy, bool retainWireGuardPeer, CancellationToken cancellation)
    {
        AccessWindowsDataplanePlan plan = AccessWindowsDataplanePlan.Create(policy, _tunnelName);
        foreach (AccessWindowsFirewallRule rule in plan.FirewallRules)
        {
            AccessFirewallObservation firewallObservation = _firewall.Read(rule.Name);
            if (firewallObservation != null)
            {
                // Passing the observed Enabled flag makes the match ignore the rule's enabled
                // state.
                if (!Exact(firewallObservation, rule, firewallObservation.Enabled))
                {
                    throw new InvalidDataException("Access firewall removal ownership conflict.");
                }
                _firewall.Delete(rule.Name);
                if (_firewall.Read(rule.Name) != null)
                {
                    throw new InvalidDataException("Access firewall removal verification failed.");
                }
            }
        }
        if (!retainWireGuardPeer)
        {
            foreach (AccessWindowsRoute route in plan.Routes)
            {
                AccessRouteObservation routeObservation = _routes.Read(route);
                if (routeObservation != null)
                {
                    if (!Exact(routeObservation, route))
                    {
                        throw new InvalidDataException("Access route removal ownership conflict.");
                    }
                    _routes.Delete(route);
                    if (_routes.Read(route) != null)
                    {
                        throw new InvalidDataException("Access route removal verification failed.");
                    }
                }
            }
            await _wireGuard.RemovePeerAsync(_tunnelName, plan.WireGuardPeerPublicKey, cancellation).ConfigureAwait(continueOnCapturedContext: false);
        }
        WireGuardPeerObservation[] observations = await _wireGuard.ReadAllowedIpsAsync(_tunnelName, cancellation).ConfigureAwait(continueOnCapturedContext: false);
        bool retainedPeerIsExact = HasExactPeer(observations, plan);
        // Success requires every rule to be gone. With the peer retained, its routes and the peer
        // must still match exactly; otherwise the routes must be gone and no peer with the plan's
        // key may remain.
        if (plan.FirewallRules.All((AccessWindowsFirewallRule rule) => _firewall.Read(rule.Name) == null))
        {
            return retainWireGuardPeer ? (plan.Routes.All((AccessWindowsRoute route) => Exact(_routes.Read(route), route)) && retainedPeerIsExact) : (plan.Routes.All((AccessWindowsRoute route) => _routes.Read(route) == null) && !observations.Any((WireGuardPeerObservation item) => item.PublicKey == plan.WireGuardPeerPublicKey));
        }
        return false;
    }

    /// <summary>
    /// Throws if a peer with the plan's key has a different allowed-route set, or if a peer with
    /// another key lists any of the plan's host routes (compared case-insensitively), even when its
    /// other routes differ.
    /// </summary>
    private static void ValidatePeerOwnership(IEnumerable<WireGuardPeerObservation> peers, AccessWindowsDataplanePlan plan)
    {
        foreach (WireGuardPeerObservation observation in peers)
        {
            bool samePeer = observation.PublicKey == plan.WireGuardPeerPublicKey;
            bool overlaps = observation.AllowedHostRoutes.Intersect(plan.PeerAllowedHostRoutes, StringComparer.OrdinalIgnoreCase).Any();
            if (samePeer && !SameRoutes(observation.AllowedHostRoutes, plan.PeerAllowedHostRoutes) || !samePeer && overlaps)
            {
                throw new InvalidDataException("Access WireGuard peer ownership conflict.");
            }
        }
    }

    /// <summary>
    /// True when some peer has the plan's key and exactly the plan's allowed routes, ignoring
    /// order, duplicates and case.
    /// </summary>
    private static bool HasExactPeer(IEnumerable<WireGuardPeerObservation> peers, AccessWindowsDataplanePlan plan)
    {
        return peers.Any((WireGuardPeerObservation item) => item.PublicKey == plan.WireGuardPeerPublicKey && SameRoutes(item.AllowedHostRoutes, plan.PeerAllowedHostRoutes));
    }

    private static void ValidateRouteOwnership(IAccessRouteAdapter routes, AccessWindowsDataplanePlan plan)
    {
        foreach (AccessWindowsRoute expected in plan.Routes)
        {
            AccessRouteObservation? observed = routes.Read(expected);
            if (observed != null && !Exact(observed, expected))
            {
                throw new InvalidDataException("Access route ownership conflict.");
            }
        }
    }

    private static bool Exact(AccessRouteObservation? value, AccessWindowsRoute expected)
    {
        if (value != null && value.DestinationPrefix == expected.DestinationPrefix && value.InterfaceAlias == expected.InterfaceAlias && value.InterfaceIndex > 0 && value.NextHop == (expected.DestinationPrefix.Contains(':') ? "::" : "0.0.0.0") && value.Metric == expected.Metric && value.Protocol == 3 && !value.Loopback && !value.AutoconfigureAddress && !value.Publish)
        {
            return !value.Immortal;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive set equality, so ["A","a","B"] equals ["b","a"].
    /// </summary>
    private static bool SameRoutes(IEnumerable<string> left, IEnumerable<string> right)
    {
        return new HashSet<string>(left, StringComparer.OrdinalIgnoreCase).SetEquals(right);
    }

    /// <summary>
    /// Matches an enabled-or-disabled inbound allow rule whose tracked fields equal the plan. It
    /// also requires group "Lanlato3Access", profile mask 7, empty application and service names,
    /// interface types "All", no edge traversal and the requested enabled state.
    /// </summary>
    internal static bool Exact(AccessFirewallObservation? value, AccessWindowsFirewallRule expected, bool enabled)
    {
        if (value != null && value.Name == expected.Name && value.Protocol == expected.Protocol && value.OwnershipTag == expected.OwnershipTag && value.Grouping == "Lanlato3Access" && value.LocalAddress == expected.LocalAddress && value.LocalPort == expected.LocalPort && value.RemoteAddress == expected.RemoteAddress && value.InterfaceAlias == expected.InterfaceAlias && value.Profiles == 7 && value.ApplicationName.Length == 0 && value.ServiceName.Length == 0 && value.InterfaceTypes == "All" && !value.EdgeTraversal && value.Enabled == enabled && value.Inbound)
        {
            return value.Allow;
        }
        return false;
    }
}
