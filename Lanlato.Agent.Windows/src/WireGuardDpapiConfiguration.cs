using System.Buffers;
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Windows;

/// <summary>
/// WireGuard for Windows' ".conf.dpapi" files: the .conf text sealed with CryptProtectData, with
/// the tunnel name as the data description, which the tunnel service checks on load. The text holds
/// only the interface; peers are set at run time through wg.exe.
/// </summary>
public static class WireGuardDpapiConfiguration
{
    private const int MaximumBytes = 65536;
    // No UI ever, and machine scope: the server file is written by the LanlatoTransport account
    // and read by the tunnel service running as LocalSystem.
    private const int CryptProtectUiForbidden = 0x1;
    private const int CryptProtectLocalMachine = 0x4;
    private static readonly byte[] Header = "[Interface]\nPrivateKey = "u8.ToArray();

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string description, nint entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, out nint description, nint entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    public static byte[] BuildClientInterface(byte[] privateKey, string ipv4HostRoute, string? ipv6HostRoute, int listenPort)
        => Build(privateKey, ipv4HostRoute, ipv6HostRoute, listenPort);

    public static byte[] BuildServerInterface(byte[] privateKey, string ipv4HostRoute, string? ipv6HostRoute, int listenPort)
        => Build(privateKey, ipv4HostRoute, ipv6HostRoute, listenPort);

    /// <summary>
    /// The file must hold exactly what BuildClientInterface makes for this listen port; anything
    /// else is refused rather than partly trusted.
    /// </summary>
    public static byte[] ReadClientPrivateKey(string path, string tunnelName, int listenPort)
    {
        byte[] clear = DecryptForVerification(path, tunnelName);
        byte[] key = new byte[32];
        try
        {
            // The key is decoded straight from the bytes, so no string ever holds it.
            if (clear.Length <= Header.Length + 44 || !clear.AsSpan(0, Header.Length).SequenceEqual(Header) ||
                Base64.DecodeFromUtf8(clear.AsSpan(Header.Length, 44), key, out int read, out int written) != OperationStatus.Done ||
                read != 44 || written != 32)
            {
                throw new InvalidDataException("WireGuard client configuration rejected.");
            }
            string rest = Encoding.ASCII.GetString(clear, Header.Length + 44, clear.Length - Header.Length - 44);
            string prefix = $"\nListenPort = {listenPort}\nAddress = ";
            if (!rest.StartsWith(prefix, StringComparison.Ordinal) || !rest.EndsWith('\n'))
            {
                throw new InvalidDataException("WireGuard client configuration rejected.");
            }
            // Rebuilding from the parsed routes and comparing whole texts refuses any other form.
            string[] routes = rest[prefix.Length..^1].Split(", ");
            byte[] rebuilt = Build(key, routes[0], routes.Length > 1 ? routes[1] : null, listenPort);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(rebuilt, clear))
                {
                    throw new InvalidDataException("WireGuard client configuration rejected.");
                }
            }
            finally { CryptographicOperations.ZeroMemory(rebuilt); }
            return key;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public static byte[] DecryptForVerification(string path, string tunnelName)
    {
        ValidatePath(path, tunnelName);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > MaximumBytes)
        {
            throw new InvalidDataException("WireGuard configuration size rejected.");
        }
        byte[] sealedBytes = new byte[(int)stream.Length];
        stream.ReadExactly(sealedBytes);
        return Unprotect(sealedBytes, tunnelName);
    }

    /// <summary>
    /// Replaces the file only while it still holds expectedPrevious, so a concurrent change is
    /// never overwritten.
    /// </summary>
    public static void ReplaceExact(string path, string tunnelName, byte[] expectedPrevious, byte[] replacement)
    {
        VerifyExact(path, tunnelName, expectedPrevious);
        WriteSealed(path, tunnelName, replacement, overwrite: true);
    }

    /// <summary>
    /// Writes the file when it is absent and returns true; an existing file must already hold
    /// exactly clear, and false is returned. The directory and the file must pass the ACL check
    /// for the permitted SIDs, as the tunnel host checks them before installing.
    /// </summary>
    public static bool WriteOrVerifyExact(string path, string tunnelName, byte[] clear,
        IReadOnlyCollection<string>? aclSids = null)
    {
        ValidatePath(path, tunnelName);
        // The directory is checked before anything is written, so a key never lands in an
        // unverified folder.
        CleanupKey.VerifyAcl(Path.GetDirectoryName(path)!, requireTrustedAncestors: true, aclSids);
        bool created = !File.Exists(path);
        if (created) { WriteSealed(path, tunnelName, clear, overwrite: false); }
        else { VerifyExact(path, tunnelName, clear); }
        CleanupKey.VerifyAcl(path, requireTrustedAncestors: false, aclSids);
        return created;
    }

    public static void DeleteExact(string path, string tunnelName, byte[] clear)
    {
        VerifyExact(path, tunnelName, clear);
        File.Delete(path);
    }

    private static byte[] Build(byte[] privateKey, string ipv4HostRoute, string? ipv6HostRoute, int listenPort)
    {
        if (privateKey is not { Length: 32 } || listenPort is < 1 or > 65535 ||
            !HostRoute(ipv4HostRoute, AddressFamily.InterNetwork) ||
            (ipv6HostRoute is not null && !HostRoute(ipv6HostRoute, AddressFamily.InterNetworkV6)))
        {
            throw new ArgumentException("WireGuard interface configuration rejected.");
        }
        byte[] tail = Encoding.ASCII.GetBytes(
            $"\nListenPort = {listenPort}\nAddress = {ipv4HostRoute}{(ipv6HostRoute is null ? "" : ", " + ipv6HostRoute)}\n");
        // 32 key bytes encode to 44 Base64 characters, written in place between the two parts.
        byte[] text = new byte[Header.Length + 44 + tail.Length];
        Header.CopyTo(text, 0);
        if (Base64.EncodeToUtf8(privateKey, text.AsSpan(Header.Length, 44), out _, out int written) != OperationStatus.Done ||
            written != 44)
        {
            throw new CryptographicException("WireGuard private key encoding failed.");
        }
        tail.CopyTo(text, Header.Length + 44);
        return text;
    }

    /// <summary>
    /// One address of the family in its canonical text with its full-length prefix, e.g.
    /// "100.64.0.7/32" or "fd00::7/128".
    /// </summary>
    private static bool HostRoute(string value, AddressFamily family)
    {
        int separator = value.IndexOf('/');
        return separator > 0 && IPAddress.TryParse(value.AsSpan(0, separator), out IPAddress? address) &&
            address.AddressFamily == family && address.ToString() == value[..separator] &&
            value[(separator + 1)..] == (family == AddressFamily.InterNetwork ? "32" : "128");
    }

    private static void ValidatePath(string path, string tunnelName)
    {
        // The tunnel service names the tunnel after the file, and the description must match it.
        if (!Path.IsPathFullyQualified(path) || !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(tunnelName) ||
            Path.GetFileName(path) != tunnelName + ".conf.dpapi")
        {
            throw new InvalidDataException("WireGuard configuration path rejected.");
        }
    }

    private static void VerifyExact(string path, string tunnelName, byte[] expected)
    {
        byte[] current = DecryptForVerification(path, tunnelName);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(current, expected))
            {
                throw new UnauthorizedAccessException("WireGuard configuration changed underneath.");
            }
        }
        finally { CryptographicOperations.ZeroMemory(current); }
    }

    private static void WriteSealed(string path, string tunnelName, byte[] clear, bool overwrite)
    {
        byte[] sealedBytes = Protect(clear, tunnelName);
        // A staged file plus a move means the tunnel service never reads a half-written file.
        string temporary = path + "." + Environment.ProcessId + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough))
            {
                stream.Write(sealedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite);
        }
        finally
        {
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    private static unsafe byte[] Protect(byte[] clear, string tunnelName)
    {
        fixed (byte* data = clear)
        {
            var input = new DataBlob { Size = clear.Length, Data = (nint)data };
            if (!CryptProtectData(ref input, tunnelName, 0, 0, 0,
                CryptProtectUiForbidden | CryptProtectLocalMachine, out DataBlob output))
            {
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }
            try
            {
                byte[] result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
    }

    private static unsafe byte[] Unprotect(byte[] sealedBytes, string tunnelName)
    {
        fixed (byte* data = sealedBytes)
        {
            var input = new DataBlob { Size = sealedBytes.Length, Data = (nint)data };
            if (!CryptUnprotectData(ref input, out nint description, 0, 0, 0, CryptProtectUiForbidden,
                out DataBlob output))
            {
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }
            try
            {
                // WireGuard refuses a file whose description is not its tunnel name; so does this.
                if (Marshal.PtrToStringUni(description) != tunnelName)
                {
                    throw new InvalidDataException("WireGuard configuration description rejected.");
                }
                byte[] clear = new byte[output.Size];
                Marshal.Copy(output.Data, clear, 0, output.Size);
                return clear;
            }
            finally
            {
                // The native copy of the clear text is wiped before it is freed.
                new Span<byte>((void*)output.Data, output.Size).Clear();
                LocalFree(output.Data);
                LocalFree(description);
            }
        }
    }
}
