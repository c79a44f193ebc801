/*
 * Reads and edits Windows Firewall rules through the late-bound COM policy object and its rule
 * collection, looking rules up by name. The constructor obtains the policy and rule collection,
 * which stay alive until Dispose releases them. Each method that fetches or creates a single rule
 * COM object releases it in a finally block. AddDisabled writes a new inbound block rule as
 * disabled, and Enable switches it on later. Read maps an existing rule into a
 * FirewallShardObservation or returns null when no rule has that name.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsFirewallShardAdapter : IFirewallShardAdapter, IDisposable
{
    private readonly object policy;
    private readonly object rules;

    public WindowsFirewallShardAdapter()
    {
        // Passing true makes GetTypeFromProgID throw when the ProgID is not registered, rather
        // than return null.
        policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
        try
        {
            rules = ((dynamic)policy).Rules;
        }
        catch
        {
            // A throwing constructor never reaches Dispose, so the policy object is released here
            // before rethrowing.
            Release(policy);
            throw;
        }
    }

    public FirewallShardObservation? Read(string name)
    {
        object? rule = null;
        try
        {
            // Item throws for an unknown name; the not-found HRESULT can arrive as either
            // exception type, and both map to null.
            try { rule = ((dynamic)rules).Item(name); }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x80070002)) { return null; }
            catch (FileNotFoundException exception) when (exception.HResult == unchecked((int)0x80070002)) { return null; }

            dynamic observedRule = rule!;
            // NumberStyles.None accepts only bare digits, so "443" gives 443 while "80,443", a
            // range or "*" falls back to 0.
            int localPort = int.TryParse((string)observedRule.LocalPorts, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedPort) ? parsedPort : 0;
            string[] remote = ((string)observedRule.RemoteAddresses)
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Direction 1 means inbound and Action 0 means block, so these flags report an inbound
            // block rule.
            return new FirewallShardObservation(
                (string)observedRule.Name,
                (string)observedRule.Description,
                (int)observedRule.Protocol,
                (string)observedRule.LocalAddresses,
                localPort,
                remote,
                (bool)observedRule.Enabled,
                (int)observedRule.Direction == 1,
                (int)observedRule.Action == 0,
                (int)observedRule.Profiles,
                (string)observedRule.ApplicationName ?? "",
                (string)observedRule.ServiceName ?? "",
                (string)observedRule.InterfaceTypes,
                (string)observedRule.RemotePorts,
                (bool)observedRule.EdgeTraversal);
        }
        finally
        {
            Release(rule);
        }
    }

    public void AddDisabled(FirewallShardSnapshot snapshot, string metadata)
    {
        object? rule = null;
        try
        {
            rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!);
            dynamic newRule = rule!;
            newRule.Name = snapshot.RuleName;
            newRule.Description = metadata;
            newRule.Enabled = false;
            newRule.Protocol = snapshot.Key.Protocol;
            newRule.LocalAddresses = snapshot.LocalAddress;
            // The port is written as invariant decimal text, which Read's digit-only parse reads
            // back.
            newRule.LocalPorts = snapshot.LocalPort.ToString(CultureInfo.InvariantCulture);
            newRule.RemoteAddresses = snapshot.RemoteAddresses;
            newRule.RemotePorts = "*";
            newRule.Direction = 1;
            newRule.Action = 0;
            // 7 combines the domain, private and public profile bits (1, 2 and 4).
            newRule.Profiles = 7;
            newRule.InterfaceTypes = "All";
            newRule.EdgeTraversal = false;
            newRule.Grouping = "Lanlato3";
            ((dynamic)rules).Add(newRule);
        }
        finally
        {
            Release(rule);
        }
    }

    public void Enable(string name)
    {
        object? rule = null;
        try
        {
            // Unlike Read, a missing name is not caught here, so the exception reaches the caller.
            rule = ((dynamic)rules).Item(name);
            ((dynamic)rule!).Enabled = true;
        }
        finally
        {
            Release(rule);
        }
    }

    public void Delete(string name) => ((dynamic)rules).Remove(name);
    private static void Release(object? value) { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
    /// <summary>
    /// The rule collection is released before the policy it was obtained from.
    /// </summary>
    public void Dispose() { Release(rules); Release(policy); }
}
