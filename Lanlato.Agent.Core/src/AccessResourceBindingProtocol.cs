/*
 * Checks a server's access-resource binding reply against values the agent computes itself: a
 * SHA-256 of its WireGuard public key, a SHA-256 identity built from its credentials, and the
 * expected TCP port and UDP flag. Validate rejects any mismatch in the reply's fields, then checks
 * the overlay host routes. It throws InvalidDataException on any failure and wipes the decoded key
 * in either case.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

/// <summary>
/// Verifies a server-provided access-resource binding against the local overlay identity.
/// </summary>
public static class AccessResourceBindingProtocol
{
    public static AgentV3AccessResourceBinding Validate(
        AgentV3AccessResourceBinding value,
        AgentV3Credentials state,
        string wireGuardPublicKey,
        int tcpPort,
        bool udpEnabled)
    {
        ArgumentNullException.ThrowIfNull(value);
        byte[] publicKey = ParseWireGuardKey(wireGuardPublicKey);
        try
        {
            string expectedKeyHash = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
            // The tag, the organization, server and installation ids and the agent epoch are
            // joined with NUL bytes and hashed, and the reply must carry the same lowercase hex.
            string expectedServerIdentity = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(
                "lanlato-access-server-identity-v1\0" +
                $"{state.OrganizationId:D}\0{state.ServerId:D}\0{state.InstallationId:D}\0{state.AgentEpoch}"))).ToLowerInvariant();
            // Every failed field gives the same message, and a revoked status is accepted here
            // just like the other two.
            bool malformed = value.SchemaVersion != 1 ||
                !value.Accepted ||
                value.ResourceId == Guid.Empty ||
                value.BindingEpoch < 1 ||
                value.Status is not "pending_confirmation" and not "active" and not "revoked" ||
                value.Protocol != "rdp" ||
                value.TcpPort != tcpPort ||
                value.UdpEnabled != udpEnabled ||
                value.PolicyVersion < 1 ||
                value.RevocationVersion < 0 ||
                !string.Equals(value.WireguardPublicKeySha256, expectedKeyHash, StringComparison.Ordinal) ||
                !string.Equals(value.ServerIdentitySha256, expectedServerIdentity, StringComparison.Ordinal);
            if (malformed)
            {
                throw new InvalidDataException("Access resource binding response rejected.");
            }

            // The IPv4 route is required and must be /32, while the IPv6 route is optional but
            // must be /128 if sent.
            ValidateHostRoute(value.OverlayIpv4HostRoute, 32, AddressFamily.InterNetwork);
            if (value.OverlayIpv6HostRoute is not null)
            {
                ValidateHostRoute(value.OverlayIpv6HostRoute, 128, AddressFamily.InterNetworkV6);
            }

            return value;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    private static byte[] ParseWireGuardKey(string? value)
    {
        // Padded Base64 of 32 bytes is exactly 44 characters, ending in one '='.
        if (value is null || value.Length != 44)
        {
            throw new InvalidDataException("WireGuard public key rejected.");
        }

        Span<byte> buffer = stackalloc byte[32];
        if (!Convert.TryFromBase64String(value, buffer, out int bytesWritten) || bytesWritten != 32)
        {
            CryptographicOperations.ZeroMemory(buffer);
            throw new InvalidDataException("WireGuard public key rejected.");
        }
        // Re-encoding rejects non-canonical text, such as a last character with stray low bits
        // set, that still decodes to the same bytes.
        if (Convert.ToBase64String(buffer) != value)
        {
            CryptographicOperations.ZeroMemory(buffer);
            throw new InvalidDataException("WireGuard public key rejected.");
        }

        return buffer.ToArray();
    }

    private static void ValidateHostRoute(string value, int prefix, AddressFamily family)
    {
        string expectedSuffix = "/" + prefix;
        if (!value.EndsWith(expectedSuffix, StringComparison.Ordinal) ||
            !IPAddress.TryParse(value[..^expectedSuffix.Length], out IPAddress? address) ||
            address.AddressFamily != family ||
            IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.IPv6Any) ||
            address.IsIPv6Multicast ||
            (family == AddressFamily.InterNetwork && address.GetAddressBytes()[0] >= 224) ||
            !string.Equals(address.ToString(), value[..^expectedSuffix.Length], StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Access resource host route rejected.");
        }
    }
}
