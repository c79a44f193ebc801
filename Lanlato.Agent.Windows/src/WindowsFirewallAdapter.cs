using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Lanlato.Agent.Core;
namespace Lanlato.Agent.Windows;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsFirewallAdapter : IFirewallAdapter, IFirewallOperationScope, IDisposable
{
  /// <summary>
  /// COM policy and rule collection owned by this instance; they are released only in Dispose.
  /// </summary>
  private readonly dynamic policy;
  private readonly dynamic rules;
  /// <summary>
  /// While a scope is open, operationName is its rule name and operationRule caches that rule's COM
  /// object, so Read, Enable and AddDisabled share one object instead of fetching and releasing it
  /// on each call.
  /// </summary>
  private string? operationName;
  private dynamic? operationRule;
  /// <summary>
  /// Counts nested BeginOperation calls for the same name; the cache is dropped only when this
  /// returns to zero.
  /// </summary>
  private int operationDepth;

  public WindowsFirewallAdapter()
  {
    policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
    // If reading Rules fails the constructor throws, Dispose can never run, so policy is released
    // here before rethrowing.
    try
    {
      rules = policy.Rules;
    }
    catch
    {
      Release(policy);
      throw;
    }
  }

  public FirewallObservation? Read(string name)
  {
    dynamic value = null!;
    bool retained = false;
    try
    {
      // A cached rule belongs to the scope, so retained stays false and finally leaves it alive.
      if (operationName == name && operationRule != null)
      {
        value = operationRule;
      }
      else
      {
      try
      {
        value = rules.Item(name);
        // Inside a matching scope the fetched rule is cached for later calls; otherwise retained
        // marks it for release in finally.
        if (operationName == name)
        {
          operationRule = value;
        }
        else
        {
          retained = true;
        }
      }
      catch (COMException exception) when (exception.HResult == unchecked((int)0x80070002))
      {
        return null;
      }
      catch (FileNotFoundException exception) when (exception.HResult == unchecked((int)0x80070002))
      {
        return null;
      }
      }
      string remotePorts=(string)value.RemotePorts;
      // NumberStyles.None accepts plain digits only: "80" gives 80, while "*", "80-90" or a null
      // value give 0.
      int local=int.TryParse((string)value.LocalPorts,NumberStyles.None,CultureInfo.InvariantCulture,out int port)?port:0;
      string applicationName=(string)value.ApplicationName;if(applicationName==null)applicationName="";
      string serviceName=(string)value.ServiceName;if(serviceName==null)serviceName="";
      string interfaceTypes=(string)value.InterfaceTypes;
      string remoteAddresses=(string)value.RemoteAddresses;
      // Direction and Action become booleans by comparing with the same values AddDisabled writes.
      return new FirewallObservation((string)value.Name,(string)value.Description,(int)value.Protocol,(string)value.LocalAddresses,
        local,remoteAddresses,(bool)value.Enabled,(int)value.Direction==1,(int)value.Action==0,
        (int)value.Profiles,applicationName,serviceName,
        interfaceTypes,
        remotePorts,(bool)value.EdgeTraversal);
    }
    finally
    {
      if (retained) Release(value);
    }
  }

  public void AddDisabled(FirewallLease lease, string metadata)
  {
    // Validation runs before any COM object is created, so a bad lease leaves nothing to release.
    lease.Validate();
    dynamic? rule = null;
    try
    {
      rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true)!);
      rule.Name=lease.RuleName; rule.Description=metadata;rule.Enabled=false;rule.Protocol=lease.Protocol;
      rule.LocalAddresses=lease.LocalAddress;rule.LocalPorts=lease.LocalPort.ToString(CultureInfo.InvariantCulture);
      rule.RemoteAddresses=lease.RemoteAddress;rule.RemotePorts="*";
      rule.Direction=1;rule.Action=0; rule.Profiles=7;rule.InterfaceTypes="All";
      rule.EdgeTraversal=false;rule.Grouping="Lanlato3";
      // The rule is added disabled; Enable must be called separately to turn it on.
      rules.Add(rule);
      if (operationName == lease.RuleName)
      {
        Release(operationRule);
        operationRule = rule;
        // Clearing the local hands ownership to the scope cache so finally does not release the
        // object now cached.
        rule = null;
      }
    }
    finally { Release(rule); }
  }

  public void Enable(string name)
  {
    dynamic? rule = null;
    bool retained = false;
    try
    {
      if (operationName == name && operationRule != null)
      {
        rule = operationRule;
      }
      else
      {
      rule=rules.Item(name);retained=true;
      }
      rule.Enabled=true;
    }
    finally { if (retained) Release(rule); }
  }
  public void Delete(string name)
  {
    // If Remove throws, the cached rule stays in place.
    rules.Remove(name);
    if (operationName == name)
    {
      Release(operationRule);
      operationRule = null;
    }
  }

  public IDisposable BeginOperation(string ruleName)
  {
    // Nesting is allowed only for the same rule name; a different name while a scope is open
    // throws.
    if (string.IsNullOrWhiteSpace(ruleName) ||
        operationName is not null && operationName != ruleName)
      throw new InvalidOperationException("Overlapping or invalid firewall operation scope.");
    operationName ??= ruleName;
    operationDepth++;
    return new Operation(this);
  }

  private void EndOperation()
  {
    if (operationDepth < 1) throw new InvalidOperationException("Firewall operation scope imbalance.");
    if (--operationDepth != 0) return;
    Release(operationRule);
    operationRule = null;
    operationName = null;
  }

  /// <summary>
  /// FinalReleaseComObject drops every reference held through this wrapper, so no holder may use
  /// the object afterwards.
  /// </summary>
  private static void Release(object? value)
  {
    if (value is not null && Marshal.IsComObject(value))
      Marshal.FinalReleaseComObject(value);
  }

  public void Dispose()
  {
    Release(operationRule);
    operationRule = null;
    operationName = null;
    operationDepth = 0;
    Release(rules);
    Release(policy);
  }

  private sealed class Operation(WindowsFirewallAdapter owner) : IDisposable
  {
    private WindowsFirewallAdapter? current = owner;
    public void Dispose()
    {
      // Exchange makes repeated disposal harmless: only the first call decrements the owner's
      // depth.
      var adapter = Interlocked.Exchange(ref current, null);
      adapter?.EndOperation();
    }
  }
}
