using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

public static class AgentBootIdentity
{
    /// <summary>
    /// Fixed ASCII tag ending in NUL, the same separator form used in the access-server identity
    /// hash.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("lanlato-agent-boot-v1\0");

    /// <summary>
    /// Names one boot of one installation: the first 16 bytes of SHA-256 over the tag followed by
    /// ASCII "{installationId:D}\0{bootCounter}". The same installation and counter always give
    /// the same id, and a new boot (a higher counter) gives a new one.
    /// </summary>
    public static Guid Derive(Guid installationId, long bootCounter)
        => new(SHA256.HashData([.. Domain, .. Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{installationId:D}\0{bootCounter}"))]).AsSpan(0, 16));
}
