/*
 * Reads, creates, enables, retags and deletes Windows Firewall rules through the COM firewall
 * policy object. The constructor gets the policy and its rule collection, which every method
 * shares until Dispose releases both. A rule is added disabled and enabled later by name. Retag
 * changes only a rule's Description, and only after the stored rule is confirmed to match the
 * previous spec. Each COM object fetched or created inside a method is released in a finally
 * block.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Lanlato.Access;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsAccessFirewallAdapter : IAccessFirewallAdapter, IDisposable
{
    private readonly dynamic policy;
    private readonly dynamic rules;

    public WindowsAccessFirewallAdapter()
    {
        policy = Activator.CreateInstance(
            Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true)!)!;
        // A throwing constructor means Dispose never runs, so the policy object is released here
        // before rethrowing.
        try { rules = policy.Rules; }
        catch { Release(policy); throw; }
    }

    public AccessFirewallObservation? Read(string name)
    {
        ValidateName(name);
        var source = default(object);
        try
        {
            // A missing name can surface as either exception type carrying this HResult, and both
            // return null instead of failing.
            try { source = rules.Item(name); }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x80070002)) { return null; }
            catch (FileNotFoundException exception) when (exception.HResult == unchecked((int)0x80070002)) { return null; }

            var firewallRule = (dynamic)source;
            // NumberStyles.None accepts only plain digits, so "443" parses but "*" or "80,443"
            // leaves port at 0. A rule validated by Validate can never have port 0.
            _ = int.TryParse((string)firewallRule.LocalPorts, NumberStyles.None, CultureInfo.InvariantCulture, out var port);
            // The last two arguments are true only for inbound rules (Direction 1) and allow rules
            // (Action 1).
            return new AccessFirewallObservation(
                (string)firewallRule.Name,
                (string)firewallRule.Description,
                (string?)firewallRule.Grouping ?? "",
                (int)firewallRule.Protocol,
                NormalizeExactHosts((string)firewallRule.LocalAddresses),
                port,
                NormalizeExactHosts((string)firewallRule.RemoteAddresses),
                InterfaceAlias(firewallRule.Interfaces),
                (int)firewallRule.Profiles,
                (string?)firewallRule.ApplicationName ?? "",
                (string?)firewallRule.ServiceName ?? "",
                (string)firewallRule.InterfaceTypes,
                (bool)firewallRule.EdgeTraversal,
                (bool)firewallRule.Enabled,
                (int)firewallRule.Direction == 1,
                (int)firewallRule.Action == 1);
        }
        finally { Release(source); }
    }

    public void AddDisabled(AccessWindowsFirewallRule rule)
    {
        Validate(rule);
        var firewallRule = default(object);
        try
        {
            firewallRule = Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: true)!)!;
            dynamic value = firewallRule;
            value.Name = rule.Name;
            value.Description = rule.OwnershipTag;
            value.Grouping = "Lanlato3Access";
            // The rule is inert when added and takes effect only after a separate Enable call.
            value.Enabled = false;
            value.Protocol = rule.Protocol;
            value.LocalAddresses = rule.LocalAddress;
            value.LocalPorts = rule.LocalPort.ToString(CultureInfo.InvariantCulture);
            value.RemoteAddresses = rule.RemoteAddress;
            value.RemotePorts = "*";
            value.Direction = 1;
            value.Action = 1;
            // A Profiles value of 7 combines the domain, private and public profile bits (1+2+4).
            value.Profiles = 7;
            value.InterfaceTypes = "All";
            // The Interfaces value is set as a one-element array, which is the shape
            // InterfaceAlias maps back to the alias when reading.
            value.Interfaces = new object[] { rule.InterfaceAlias };
            value.EdgeTraversal = false;
            rules.Add(firewallRule);
        }
        finally { Release(firewallRule); }
    }

    public void Enable(string name)
    {
        ValidateName(name);
        var firewallRule = default(object);
        try { firewallRule = rules.Item(name); ((dynamic)firewallRule).Enabled = true; }
        finally { Release(firewallRule); }
    }

    public void Retag(AccessWindowsFirewallRule previous, AccessWindowsFirewallRule proposed)
    {
        Validate(previous);
        Validate(proposed);
        // The previous rule with the proposed tag swapped in must equal the proposed rule by
        // record equality, so only the tag may differ. For example, the same rule proposed with
        // port 8443 instead of 443 throws here.
        if (previous with { OwnershipTag = proposed.OwnershipTag } != proposed)
            throw new UnauthorizedAccessException("Firewall renewal changed its dataplane scope.");
        var existing = Read(previous.Name);
        // The observed Enabled value is passed as the expected one, so the comparison is not asked
        // to require a particular enabled state.
        if (existing is null || !AccessWindowsPlatformEffectAdapter.Exact(existing, previous, existing.Enabled))
            throw new UnauthorizedAccessException("Firewall predecessor ownership changed.");
        var firewallRule = default(object);
        try
        {
            firewallRule = rules.Item(previous.Name);
            // Read has already released its object, so the Description is checked again on a fresh
            // reference right before it is overwritten.
            if ((string)((dynamic)firewallRule).Description != previous.OwnershipTag)
                throw new UnauthorizedAccessException("Firewall predecessor tag changed.");
            ((dynamic)firewallRule).Description = proposed.OwnershipTag;
        }
        finally { Release(firewallRule); }
    }

    public void Delete(string name)
    {
        ValidateName(name);
        // Unlike Read, a missing name is not caught here.
        rules.Remove(name);
    }

    private static string InterfaceAlias(object? value)
    {
        if (value is null) return "";
        if (value is string text) return text;
        // An array with several interfaces yields "", so it never equals a single validated alias.
        if (value is Array array && array.Length == 1) return array.GetValue(0)?.ToString() ?? "";
        return "";
    }

    private static string NormalizeExactHosts(string value)
    {
        var addresses = new List<IPAddress>();
        foreach (var item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var slash = item.IndexOf('/');
            if (slash >= 0)
            {
                var host = item[..slash];
                var prefix = item[(slash + 1)..];
                if (!IPAddress.TryParse(host, out var address)
                    || address.AddressFamily == AddressFamily.InterNetwork
                        && prefix is not ("32" or "255.255.255.255")
                    || address.AddressFamily == AddressFamily.InterNetworkV6 && prefix != "128")
                    return value;
                addresses.Add(address);
                continue;
            }
            var dash = item.IndexOf('-');
            if (dash >= 0)
            {
                if (!IPAddress.TryParse(item[..dash], out var first)
                    || !IPAddress.TryParse(item[(dash + 1)..], out var second)
                    || !first.Equals(second))
                    return value;
                addresses.Add(first);
                continue;
            }
            if (!IPAddress.TryParse(item, out var exact)) return value;
            addresses.Add(exact);
        }
        return string.Join(',', addresses.Select(item => item.ToString()));
    }

    private static void Validate(AccessWindowsFirewallRule value)
    {
        ValidateName(value.Name);
        // The tag must carry the versioned prefix and be at most 160 characters. The protocol must
        // be TCP (6) or UDP (17), and the port must be 1 to 65535.
        if (!value.OwnershipTag.StartsWith("Lanlato3/access/v1/", StringComparison.Ordinal)
            || value.OwnershipTag.Length > 160
            || value.Protocol is not (6 or 17) || value.LocalPort is < 1 or > 65535
            || !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(value.InterfaceAlias))
            throw new InvalidDataException("Access firewall rule rejected.");
    }

    private static void ValidateName(string value)
    {
        // Every public method calls this before touching COM, so only names starting with this
        // prefix can be read or changed.
        if (!value.StartsWith("Lanlato3 Access ", StringComparison.Ordinal) || value.Length > 96 || value.Contains('\0'))
            throw new InvalidDataException("Access firewall rule name rejected.");
    }

    private static void Release(object? value)
    {
        // Null and non-COM values are skipped, so finally blocks work even when the fetch or
        // creation failed before assignment.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// The rule collection is released before the policy it was obtained from.
    /// </summary>
    public void Dispose() { Release(rules); Release(policy); }
}
