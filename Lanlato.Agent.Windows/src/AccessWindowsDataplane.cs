/*
 * Turns a stored access policy into a Windows WireGuard dataplane plan. It checks the tunnel name
 * and the policy, then builds firewall rules scoped to the server and device overlay addresses,
 * plus one tunnel route per device host route. SamePeer checks that two validated policies agree
 * on both peer key and overlay addresses. The adapter interface reads, adds (disabled), enables
 * and deletes named firewall rules.
 */
using System.Text.RegularExpressions;
using Lanlato.Agent.Core;
namespace Lanlato.Agent.Windows;
/// <summary>
/// The pattern allows 1 to 32 characters: the first is alphanumeric and the rest are alphanumerics,
/// underscore, dot or hyphen. Because of \z, a trailing newline fails.
/// </summary>
public sealed record AccessWindowsDataplanePlan(string TunnelName,string TunnelServiceName,string WireGuardPeerPublicKey,string[]PeerAllowedHostRoutes,AccessWindowsRoute[]Routes,AccessWindowsFirewallRule[]FirewallRules){static readonly Regex TunnelNamePattern=new(@"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,31}\z",RegexOptions.CultureInvariant);public static AccessWindowsDataplanePlan Create(AgentV3AccessPolicy policy,string tunnelName){ArgumentNullException.ThrowIfNull(policy);
 if(!CreateTunnelNameIsValid(tunnelName))throw new InvalidDataException("Managed WireGuard tunnel name rejected.");var p=AccessEnforcementPolicy.ValidateStored(policy);var lease=p.LeaseId.ToString("N");string serverRoute=Join(p.ServerOverlayIpv4,p.ServerOverlayIpv6),peerRoute=Join(p.DeviceOverlayIpv4,p.DeviceOverlayIpv6);
 // 6 and 17 are the IP protocol numbers for TCP and UDP. Every rule shares one ownership tag built
 // from the lease and the policy digest.
 List<AccessWindowsFirewallRule> rules=[new($"Lanlato3 Access {lease} TCP",$"Lanlato3/access/v1/{lease}/{policy.PolicyDigest}",6,serverRoute,policy.TcpPort,peerRoute,tunnelName)];
 if(policy.UdpEnabled)rules.Add(new($"Lanlato3 Access {lease} UDP",$"Lanlato3/access/v1/{lease}/{policy.PolicyDigest}",17,serverRoute,policy.TcpPort,peerRoute,tunnelName));
 var peersAllowed=HostRoutes(policy.DeviceOverlayIpv4HostRoute,policy.DeviceOverlayIpv6HostRoute);
 return new(tunnelName,$"WireGuardTunnel${tunnelName}",policy.DeviceWireguardPublicKey,peersAllowed,peersAllowed.Select(route=>new AccessWindowsRoute(route,tunnelName,1)).ToArray(),rules.ToArray());}
/// <summary>
/// Names already starting with the service prefix, in any case, are refused, so the service name
/// built in Create never repeats it.
/// </summary>
public static bool CreateTunnelNameIsValid(string tunnelName)=>!string.IsNullOrEmpty(tunnelName)&&TunnelNamePattern.IsMatch(tunnelName)&&!tunnelName.StartsWith("WireGuardTunnel$",StringComparison.OrdinalIgnoreCase);
 public static bool SamePeer(ValidatedAccessPolicy left,ValidatedAccessPolicy right){ArgumentNullException.ThrowIfNull(left);ArgumentNullException.ThrowIfNull(right);
 var samePeer=string.Equals(left.Wire.DeviceWireguardPublicKey,right.Wire.DeviceWireguardPublicKey,StringComparison.Ordinal);var sameOverlay=left.DeviceOverlayIpv4.Equals(right.DeviceOverlayIpv4)&&Equals(left.DeviceOverlayIpv6,right.DeviceOverlayIpv6);
 // Throws when only one of key or overlay matches. Returns true only when both match.
 if(samePeer!=sameOverlay)throw new InvalidDataException("Access WireGuard peer/overlay ownership conflict.");return samePeer;}
static string Join(System.Net.IPAddress ipv4,System.Net.IPAddress? ipv6)=>ipv6==null?ipv4.ToString():ipv4+","+ipv6;static string[]HostRoutes(string ipv4,string? ipv6)=>ipv6==null?[ipv4]:[ipv4,ipv6];}
public sealed record AccessFirewallObservation(string Name,string OwnershipTag,string Grouping,int Protocol,string LocalAddress,int LocalPort,string RemoteAddress,string InterfaceAlias,int Profiles,string ApplicationName,string ServiceName,string InterfaceTypes,bool EdgeTraversal,bool Enabled,bool Inbound,bool Allow);
public interface IAccessFirewallAdapter{AccessFirewallObservation Read(string name);void AddDisabled(AccessWindowsFirewallRule rule);void Enable(string name);void Delete(string name);
 /// <summary>
 /// Any implementation that does not override this throws.
 /// </summary>
 public void Retag(AccessWindowsFirewallRule previous,AccessWindowsFirewallRule proposed)=>throw new NotSupportedException("Firewall renewal unavailable.");}
