using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Lanlato.Agent.Windows;

/// <summary>
/// WireGuard's embeddable tunnel service shipped beside the program that loads it: tunnel.dll,
/// the wireguard.dll driver library it loads, and wg.exe. That program is also the host that each
/// tunnel service runs as "host --wireguard-tunnel config", so HostPath is the current process.
/// Every file is hashed at Load and must still match whenever Verify runs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EmbeddedWireGuardRuntime
{
    private const string TunnelLibrary = "tunnel.dll";
    private const string DriverLibrary = "wireguard.dll";
    private const string Tool = "wg.exe";
    private readonly Dictionary<string, byte[]> hashes;

    /// <summary>
    /// The embeddable service's export: it runs the tunnel service of the given configuration
    /// until the service stops. Go's exported bool is one byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TunnelServiceProcedure(string configurationPath);

    private EmbeddedWireGuardRuntime(string hostPath, Dictionary<string, byte[]> hashes)
    {
        HostPath = hostPath;
        this.hashes = hashes;
    }

    public string HostPath { get; }

    private string RuntimeDirectory => Path.GetDirectoryName(HostPath)!;

    public static EmbeddedWireGuardRuntime Load()
    {
        string hostPath = Path.GetFullPath(Environment.ProcessPath ??
            throw new UnauthorizedAccessException("Embedded WireGuard host is unavailable."));
        string directory = Path.GetDirectoryName(hostPath)!;
        Dictionary<string, byte[]> hashes = new(StringComparer.Ordinal);
        foreach (string path in new[]
        {
            hostPath,
            Path.Combine(directory, TunnelLibrary),
            Path.Combine(directory, DriverLibrary),
            Path.Combine(directory, Tool)
        })
        {
            hashes.Add(path, Hash(path));
        }
        return new EmbeddedWireGuardRuntime(hostPath, hashes);
    }

    public void Verify()
    {
        // A file replaced since Load is refused, so the service never installs a changed host.
        foreach ((string path, byte[] expected) in hashes)
        {
            if (!CryptographicOperations.FixedTimeEquals(Hash(path), expected))
            {
                throw new UnauthorizedAccessException("Embedded WireGuard runtime identity rejected.");
            }
        }
    }

    public WireGuardTool CreateTool()
    {
        string path = Path.Combine(RuntimeDirectory, Tool);
        return new WireGuardTool(path, Convert.ToHexString(hashes[path]));
    }

    /// <summary>
    /// What the host program runs for "--wireguard-tunnel config": the tunnel service itself,
    /// inside this process, until the service manager stops it. False when the service failed.
    /// </summary>
    public static bool RunTunnelService(string configurationPath)
    {
        EmbeddedWireGuardRuntime runtime = Load();
        nint library = NativeLibrary.Load(Path.Combine(runtime.RuntimeDirectory, TunnelLibrary));
        // The library was loaded from the hashed path, so it is checked once it is mapped.
        runtime.Verify();
        var run = Marshal.GetDelegateForFunctionPointer<TunnelServiceProcedure>(
            NativeLibrary.GetExport(library, "WireGuardTunnelService"));
        return run(configurationPath);
    }

    private static byte[] Hash(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new UnauthorizedAccessException("Embedded WireGuard runtime file rejected.");
        }
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(stream);
    }
}
