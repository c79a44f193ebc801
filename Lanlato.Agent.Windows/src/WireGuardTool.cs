/*
 * Runs a wg.exe executable as a child process to generate and derive WireGuard keys, add, remove
 * or re-point tunnel peers, and read back each peer's endpoint, last handshake, traffic counters
 * and allowed routes. Every public method validates its inputs first and then goes through
 * RunAsync, which checks the executable's SHA-256 again before each start, passes arguments as a
 * list, optionally writes stdin, and reads bounded stdout under a deadline. Listings are parsed
 * from strict UTF-8 into per-key dictionaries capped at 256 lines, and any malformed line makes
 * the whole call throw. Buffers that held key text or tool output are zeroed once they are no
 * longer needed.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Lanlato.Agent.Windows;

/// <summary>
/// One peer's runtime state; LatestHandshake is null when the tool reported zero seconds.
/// </summary>
public sealed record WireGuardEndpointObservation(string PublicKey, IPEndPoint Endpoint,
    DateTimeOffset? LatestHandshake, long? ReceivedBytes = null, long? TransmittedBytes = null);

/// <summary>
/// All state is fixed at construction, and each call starts its own process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WireGuardTool : IWireGuardPeerTool, IWireGuardEndpointTool, IWireGuardKeyGenerator,
    IWireGuardPublicKeyDeriver
{
    /// <summary>
    /// Applies to each tool run on its own, measured from just after the process starts, and is
    /// combined with the caller's token.
    /// </summary>
    private static readonly TimeSpan ExecutionDeadline = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Fully qualified path, checked to end in wg.exe; every run re-hashes this file before
    /// starting it.
    /// </summary>
    private readonly string executable;
    /// <summary>
    /// 32 bytes decoded from the 64 hex digits given to the constructor.
    /// </summary>
    private readonly byte[] expectedSha256;

    /// <summary>
    /// Throws UnauthorizedAccessException for a relative path, another file name, a missing file or
    /// a reparse point, and also when the file's current hash does not match.
    /// </summary>
    public WireGuardTool(string executablePath, string expectedSha256Hex)
    {
        if (!Path.IsPathFullyQualified(executablePath)
            || !string.Equals(Path.GetFileName(executablePath), "wg.exe", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(executablePath)
            || (File.GetAttributes(executablePath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new UnauthorizedAccessException("WireGuard tool path rejected.");
        }
        // Requires exactly 64 hex digits, so Convert.FromHexString always yields 32 bytes to
        // compare with the SHA-256 result.
        if (expectedSha256Hex.Length != 64 || expectedSha256Hex.Any(static value => !Uri.IsHexDigit(value)))
            throw new UnauthorizedAccessException("WireGuard tool hash rejected.");

        executable = Path.GetFullPath(executablePath);
        expectedSha256 = Convert.FromHexString(expectedSha256Hex);
        VerifyExecutable();
    }

    public async Task<WireGuardKeyMaterial> GenerateKeyPairAsync(CancellationToken cancellation)
    {
        // Output of 44 to 46 bytes allows 44 base64 characters with no line ending, with "\n", or
        // with "\r\n".
        var privateText = await RunAsync(["genkey"], null, 44, 46, cancellation).ConfigureAwait(false);
        byte[] privateKey = null, publicInput = null;
        try
        {
            privateKey = DecodeKey(privateText, "private");
            // 44 base64 characters for 32 key bytes, plus one newline byte.
            publicInput = new byte[45];
            var encoded = Base64.EncodeToUtf8(privateKey, publicInput, out var encodedRead, out var encodedWritten,
                true);
            // With 32 input bytes, base64 gives exactly 44 characters; any other count means the
            // decoded key was not 32 bytes.
            if (encoded != OperationStatus.Done || encodedRead != 32 || encodedWritten != 44)
                throw new CryptographicException("WireGuard private key encoding failed.");
            publicInput[44] = (byte)'\n';
            var publicText = await RunAsync(["pubkey"], publicInput, 44, 46, cancellation).ConfigureAwait(false);
            // The private key bytes go to the caller inside the returned material; only the
            // decoded public bytes and the tool's text are zeroed here.
            try { var publicKey = DecodeKey(publicText, "public"); try { return new(privateKey, Convert.ToBase64String(publicKey)); }
                finally { CryptographicOperations.ZeroMemory(publicKey); } }
            finally { CryptographicOperations.ZeroMemory(publicText); }
        }
        catch
        {
            // The private key is zeroed only on failure, because on success the caller owns it.
            if (privateKey != null) CryptographicOperations.ZeroMemory(privateKey);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateText);
            if (publicInput != null) CryptographicOperations.ZeroMemory(publicInput);
        }
    }

    /// <summary>
    /// Feeds the key to "wg pubkey" as 44 base64 characters plus "\n" and returns the public key as
    /// canonical base64.
    /// </summary>
    public async Task<string> DerivePublicKeyAsync(byte[] privateKey, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        // Rejects keys that are not exactly 32 bytes, or whose bytes are all zero.
        if (privateKey.Length != 32 || privateKey.All(static value => value == 0))
            throw new InvalidDataException("WireGuard private key rejected.");

        var input = new byte[45];
        try
        {
            var encoded = Base64.EncodeToUtf8(privateKey, input, out var read,
                out var written, true);
            if (encoded != OperationStatus.Done || read != 32 || written != 44)
                throw new CryptographicException("WireGuard private key encoding failed.");
            input[44] = (byte)'\n';
            var publicText = await RunAsync(["pubkey"], input, 44, 46, cancellation).ConfigureAwait(false);
            try
            {
                var publicKey = DecodeKey(publicText, "public");
                try { return Convert.ToBase64String(publicKey); }
                finally { CryptographicOperations.ZeroMemory(publicKey); }
            }
            finally { CryptographicOperations.ZeroMemory(publicText); }
        }
        finally { CryptographicOperations.ZeroMemory(input); }
    }

    public async Task SetPeerAsync(string tunnelName, string publicKey,
        IReadOnlyCollection<string> allowedHostRoutes, CancellationToken cancellation)
    {
        ValidateTunnel(tunnelName);
        ValidatePublicKey(publicKey);
        var routes = ValidateRoutes(allowedHostRoutes);
        // Output limits of 0 and 0 mean the command must print nothing; any stdout fails the call
        // even when the exit code is 0.
        await RunAsync(["set", tunnelName, "peer", publicKey, "allowed-ips", string.Join(',', routes)], null, 0, 0,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// A key that is not a peer is passed on as given; what happens then depends on the tool's exit
    /// code and output.
    /// </summary>
    public async Task RemovePeerAsync(string tunnelName, string publicKey, CancellationToken cancellation)
    {
        ValidateTunnel(tunnelName);
        ValidatePublicKey(publicKey);
        await RunAsync(["set", tunnelName, "peer", publicKey, "remove"], null, 0, 0, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// A keepalive of 0 is passed through as "0"; values above 65535 are rejected before the tool
    /// runs.
    /// </summary>
    public async Task SetPeerEndpointAsync(string tunnelName, string publicKey, IPEndPoint endpoint,
        int persistentKeepaliveSeconds, CancellationToken cancellation)
    {
        ValidateTunnel(tunnelName);
        ValidatePublicKey(publicKey);
        ValidateEndpoint(endpoint);
        if (persistentKeepaliveSeconds is < 0 or > ushort.MaxValue)
            throw new InvalidDataException("WireGuard keepalive rejected.");
        await RunAsync(["set", tunnelName, "peer", publicKey, "endpoint", endpoint.ToString(),
            "persistent-keepalive", persistentKeepaliveSeconds.ToString(CultureInfo.InvariantCulture)],
            null, 0, 0, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs three separate show commands in sequence and returns null when the key has no endpoint
    /// in the endpoint listing.
    /// </summary>
    public async Task<WireGuardEndpointObservation?> ReadPeerEndpointAsync(string tunnelName,
        string publicKey, CancellationToken cancellation)
    {
        ValidateTunnel(tunnelName);
        ValidatePublicKey(publicKey);
        var endpointBytes = await RunAsync(["show", tunnelName, "endpoints"], null, 0, 32_768, cancellation)
            .ConfigureAwait(false);
        var handshakeBytes = await RunAsync(["show", tunnelName, "latest-handshakes"], null, 0, 32_768,
            cancellation).ConfigureAwait(false);
        var transferBytes = await RunAsync(["show", tunnelName, "transfer"], null, 0, 32_768,
            cancellation).ConfigureAwait(false);
        try
        {
            var endpoints = ParseEndpoints(endpointBytes);
            var handshakes = ParseHandshakes(handshakeBytes);
            var transfers = ParseTransferCounters(transferBytes);
            // The three listings come from separate runs, so peers can change between them. Peers
            // without an endpoint are absent from the endpoint listing; otherwise, if the key sets
            // differ, the call throws rather than mixing data from different states.
            if (!handshakes.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(transfers.Keys)
                || !endpoints.Keys.ToHashSet(StringComparer.Ordinal).IsSubsetOf(handshakes.Keys))
            {
                throw new InvalidDataException("WireGuard runtime observation mismatch.");
            }
            // Once the subset check has passed, any key found in endpoints also has entries in
            // handshakes and transfers, so the indexers cannot miss.
            return endpoints.TryGetValue(publicKey, out var endpoint)
                ? new WireGuardEndpointObservation(publicKey, endpoint, handshakes[publicKey],
                    transfers[publicKey].ReceivedBytes, transfers[publicKey].TransmittedBytes)
                : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(endpointBytes);
            CryptographicOperations.ZeroMemory(handshakeBytes);
            CryptographicOperations.ZeroMemory(transferBytes);
        }
    }

    /// <summary>
    /// Each output line is a key, a tab, then routes separated by spaces; a peer whose routes fail
    /// ValidateRoutes, such as zero routes or a non-host prefix, makes the whole call throw.
    /// </summary>
    public async Task<WireGuardPeerObservation[]> ReadAllowedIpsAsync(string tunnelName, CancellationToken cancellation)
    {
        ValidateTunnel(tunnelName);
        var bytes = await RunAsync(["show", tunnelName, "allowed-ips"], null, 0,
            32_768, cancellation).ConfigureAwait(false);
        try
        {
            var text = new UTF8Encoding(false, true).GetString(bytes);
            // An empty listing means the tunnel has no peers and gives an empty array, not an
            // error.
            if (text.Length == 0)
                return [];
            var observations = new List<WireGuardPeerObservation>();
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.TrimEnd('\r').Split('\t');
                if (fields.Length != 2)
                    throw new InvalidDataException("WireGuard peer observation rejected.");
                ValidatePublicKey(fields[0]);
                var routes = ValidateRoutes(fields[1].Split(' ',
                    StringSplitOptions.RemoveEmptyEntries));
                observations.Add(new WireGuardPeerObservation(fields[0], routes));
                // The check comes after the add, so 256 peers are accepted and the 257th throws.
                if (observations.Count > 256)
                    throw new InvalidDataException("WireGuard peer observation exceeds bounds.");
            }
            return observations.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Caps both stdout and stdin use at this size and returns stdout only when the exit code is 0
    /// and its length lies within [minimumOutput, maximumOutput].
    /// </summary>
    private async Task<byte[]> RunAsync(IReadOnlyList<string> arguments, byte[]? input,
        int minimumOutput, int maximumOutput, CancellationToken cancellation)
    {
        // Rejects from one to eight arguments only, and only when each is non-empty, at most 256
        // characters and free of NUL characters.
        if (arguments.Count is < 1 or > 8 || arguments.Any(static value =>
                string.IsNullOrEmpty(value) || value.Length > 256 || value.Contains('\0'))
            || minimumOutput < 0 || maximumOutput < minimumOutput || maximumOutput > 32_768)
        {
            throw new InvalidOperationException("WireGuard tool operation rejected.");
        }
        // While this handle is open with FileShare.Read, no other handle can open the file for
        // writing or delete it, so the hash checked next is the hash of the file that gets
        // started.
        using var pin = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        VerifyExecutable();
        var start = new ProcessStartInfo
        {
            FileName = executable, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardInput = input != null,
            RedirectStandardError = false, WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        if (!process.Start()) throw new Win32Exception("WireGuard tool failed to start.");
        // Released as soon as the process exists.
        pin.Dispose();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source fires on either the caller's cancellation or the deadline; the catch
        // below tells them apart.
        deadline.CancelAfter(ExecutionDeadline);
        try
        {
            if (input != null)
            {
                await process.StandardInput.BaseStream.WriteAsync(input, deadline.Token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(deadline.Token).ConfigureAwait(false);
                // Closing stdin sends end-of-file, which "wg pubkey" needs before it prints its
                // result.
                process.StandardInput.Close();
            }
            // One spare byte makes overlong output detectable: with a maximum of 46, reading a
            // 47th byte fills the buffer and fails the count check.
            var output = new byte[maximumOutput + 1];
            var count = 0;
            while (count < output.Length)
            {
                var read = await process.StandardOutput.BaseStream.ReadAsync(output.AsMemory(count),
                    deadline.Token).ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            // Output is judged only after exit, so a tool that succeeds but prints too much or too
            // little still fails.
            if (process.ExitCode != 0 || count < minimumOutput || count > maximumOutput)
            {
                CryptographicOperations.ZeroMemory(output);
                throw new InvalidDataException("WireGuard tool result rejected.");
            }
            // Copies only the bytes read and zeroes the larger work buffer.
            var result = output.AsSpan(0, count).ToArray();
            CryptographicOperations.ZeroMemory(output);
            return result;
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Kills the whole process tree; InvalidOperationException is ignored because the
            // process may already have exited.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            try { await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            // Caller cancellation surfaces as OperationCanceledException; only the deadline
            // becomes a TimeoutException.
            cancellation.ThrowIfCancellationRequested();
            throw new TimeoutException("WireGuard tool exceeded its execution deadline.");
        }
    }

    private static void ValidateTunnel(string tunnelName)
    {
        if (!AccessWindowsDataplanePlan.CreateTunnelNameIsValid(tunnelName))
            throw new InvalidDataException("WireGuard tunnel name rejected.");
    }

    /// <summary>
    /// A key must be 44 characters that decode to 32 bytes; a base64 format error is rethrown as
    /// InvalidDataException, so callers see one exception type.
    /// </summary>
    private static void ValidatePublicKey(string value)
    {
        if (value.Length != 44)
            throw new InvalidDataException("WireGuard public key rejected.");
        try
        {
            var decoded = Convert.FromBase64String(value);
            if (decoded.Length != 32)
                throw new InvalidDataException("WireGuard public key rejected.");
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("WireGuard public key rejected.", exception);
        }
    }

    /// <summary>
    /// Accepts one or two single-host routes (/32 for IPv4, /128 for IPv6) and returns them in
    /// IPAddress's own formatting.
    /// </summary>
    private static string[] ValidateRoutes(IReadOnlyCollection<string> values)
    {
        // A count of zero or more than two routes is rejected before any parsing.
        if (values.Count is < 1 or > 2)
            throw new InvalidDataException("WireGuard allowed routes rejected.");
        var routes = new List<string>(values.Count);
        foreach (var value in values)
        {
            // LastIndexOf keeps IPv6 colons in the address part; a separator at index 0 means
            // there is no address.
            var separator = value.LastIndexOf('/');
            if (separator < 1
                || !IPAddress.TryParse(value[..separator], out var address)
                || !int.TryParse(value[(separator + 1)..], out var prefix)
                || prefix != (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)
                || IPAddress.IsLoopback(address)
                || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
                || address.IsIPv6Multicast
                || (address.AddressFamily == AddressFamily.InterNetwork
                    && address.GetAddressBytes()[0] >= 224)
                || !string.Equals(address + "/" + prefix, value, StringComparison.OrdinalIgnoreCase))
            {
                // Also rejects non-canonical text: "fd00:0::5/128" formats as "fd00::5/128", so
                // the comparison fails.
                throw new InvalidDataException("WireGuard allowed host route rejected.");
            }
            routes.Add(address + "/" + prefix);
        }
        // Canonical forms are compared, so the same host written twice is caught even if the
        // letter case differs.
        if (routes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != routes.Count)
            throw new InvalidDataException("WireGuard duplicate allowed route rejected.");
        return [.. routes];
    }

    /// <summary>
    /// Peers reported as "(none)" are skipped, which is why a peer may appear in the handshake
    /// listing but not here.
    /// </summary>
    private static Dictionary<string, IPEndPoint> ParseEndpoints(byte[] bytes)
    {
        var result = new Dictionary<string, IPEndPoint>(StringComparer.Ordinal);
        foreach (var fields in ParseRuntimeLines(bytes))
        {
            ValidatePublicKey(fields[0]);
            if (fields[1] == "(none)")
                continue;
            if (!IPEndPoint.TryParse(fields[1], out var endpoint))
                throw new InvalidDataException("WireGuard endpoint observation rejected.");
            ValidateEndpoint(endpoint);
            if (!result.TryAdd(fields[0], endpoint))
                throw new InvalidDataException("WireGuard duplicate endpoint observation.");
        }
        return result;
    }

    /// <summary>
    /// A value of 0 seconds becomes null; any other value is read as Unix seconds in UTC.
    /// </summary>
    private static Dictionary<string, DateTimeOffset?> ParseHandshakes(byte[] bytes)
    {
        var result = new Dictionary<string, DateTimeOffset?>(StringComparer.Ordinal);
        foreach (var fields in ParseRuntimeLines(bytes))
        {
            ValidatePublicKey(fields[0]);
            // NumberStyles.None accepts digits only, so signs, spaces and decimal points fail the
            // parse.
            if (!long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
                || seconds < 0)
                throw new InvalidDataException("WireGuard handshake observation rejected.");
            DateTimeOffset? handshake = seconds == 0 ? null
                : DateTimeOffset.FromUnixTimeSeconds(seconds);
            if (!result.TryAdd(fields[0], handshake))
                throw new InvalidDataException("WireGuard duplicate handshake observation.");
        }
        return result;
    }

    /// <summary>
    /// Each line must have three tab-separated fields: key, received bytes, then transmitted bytes.
    /// </summary>
    internal static Dictionary<string, (long ReceivedBytes, long TransmittedBytes)>
        ParseTransferCounters(byte[] bytes)
    {
        var result = new Dictionary<string, (long, long)>(StringComparer.Ordinal);
        foreach (var line in new UTF8Encoding(false, true).GetString(bytes)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            // The count is checked before the add, so at most 256 peers are accepted.
            if (fields.Length != 3 || result.Count >= 256)
                throw new InvalidDataException("WireGuard transfer observation bounds rejected.");
            ValidatePublicKey(fields[0]);
            if (!long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var received)
                || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var sent)
                || received < 0 || sent < 0 || !result.TryAdd(fields[0], (received, sent)))
            {
                throw new InvalidDataException("WireGuard transfer observation rejected.");
            }
        }
        return result;
    }

    /// <summary>
    /// Runs lazily, so decoding and line errors are thrown inside the caller's foreach, not at the
    /// call itself.
    /// </summary>
    private static IEnumerable<string[]> ParseRuntimeLines(byte[] bytes)
    {
        // The strict decoder throws on invalid UTF-8 rather than replacing bad bytes.
        var text = new UTF8Encoding(false, true).GetString(bytes);
        if (text.Length == 0) yield break;
        var count = 0;
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            if (fields.Length != 2 || ++count > 256)
                throw new InvalidDataException("WireGuard runtime observation rejected.");
            yield return fields;
        }
    }

    /// <summary>
    /// Unlike ValidateRoutes, this allows loopback and does not restrict the prefix; it rejects
    /// port 0, unspecified addresses, IPv6 multicast and IPv4 addresses whose first octet is 224 or
    /// higher.
    /// </summary>
    private static void ValidateEndpoint(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var address = endpoint.Address;
        if (endpoint.Port is < 1 or > 65_535 || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any) || address.IsIPv6Multicast
            || (address.AddressFamily == AddressFamily.InterNetwork && address.GetAddressBytes()[0] >= 224))
        {
            throw new InvalidDataException("WireGuard endpoint rejected.");
        }
    }

    /// <summary>
    /// Strips one trailing "\r\n" or "\n" (46 or 45 bytes become 44), then requires base64 that
    /// decodes to exactly 32 bytes.
    /// </summary>
    private static byte[] DecodeKey(byte[] text, string kind)
    {
        var value = text.AsSpan();
        if (value.EndsWith("\r\n"u8)) value = value[..^2];
        else if (value.EndsWith("\n"u8)) value = value[..^1];
        if (value.Length != 44)
            throw new InvalidDataException("WireGuard " + kind + " key output rejected.");
        var key = new byte[32];
        var status = Base64.DecodeFromUtf8(value, key, out var read, out var written, true);
        if (status != OperationStatus.Done || read != 44 || written != 32)
        {
            // A partly decoded key is zeroed before the exception is thrown.
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("WireGuard " + kind + " key output rejected.");
        }
        return key;
    }

    /// <summary>
    /// Files under 4,096 bytes or over 32 MiB are rejected before hashing; the hash is compared in
    /// fixed time.
    /// </summary>
    private void VerifyExecutable()
    {
        using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length is < 4_096 or > 33_554_432)
            throw new UnauthorizedAccessException("WireGuard tool size rejected.");
        var actual = SHA256.HashData(file);
        if (!CryptographicOperations.FixedTimeEquals(actual, expectedSha256))
            throw new UnauthorizedAccessException("WireGuard tool identity rejected.");
    }
}
