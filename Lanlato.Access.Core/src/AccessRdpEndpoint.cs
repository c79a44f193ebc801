using System.Net;

namespace Lanlato.Access.Core;

/// <summary>
/// The RDP target named by a grant. A record class, so a missing endpoint stays null and two
/// endpoints compare by value.
/// </summary>
public sealed record AccessRdpEndpoint(IPAddress Address, int Port)
{
    /// <summary>
    /// Host round-trips through Parse, so a stored endpoint can be fed back as a grant's rdp_host.
    /// </summary>
    public string Host => Address.ToString();

    /// <summary>
    /// Accepts only an IPv4 or IPv6 literal in the form IPAddress prints back (hex letter case
    /// aside) and a port of 1 to 65535. A DNS name or a shorthand like "127.1" is refused, so the
    /// target is the one the filters name.
    /// </summary>
    public static AccessRdpEndpoint Parse(string host, int port)
    {
        if (string.IsNullOrEmpty(host) || port is < 1 or > 65535 || !IPAddress.TryParse(host, out var address) ||
            !string.Equals(address.ToString(), host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid Access RDP endpoint.");
        return new AccessRdpEndpoint(address, port);
    }
}
