/*
 * Checks the text built for a WireGuard interface and the inputs the builder refuses.
 */
using System.Text;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

public sealed class WireGuardDpapiConfigurationTests
{
    /// <summary>
    /// Bytes 1 through 32 make a full 32-byte key, and slicing it to 31 gives the short-key case.
    /// </summary>
    private static readonly byte[] Key = [.. Enumerable.Range(1, 32).Select(value => (byte)value)];

    [Fact]
    public void InterfaceTextCarriesKeyPortAndHostRoutes()
    {
        byte[] text = WireGuardDpapiConfiguration.BuildClientInterface(Key, "100.64.0.7/32", "fd00::7/128", 51820);

        Assert.Equal(
            "[Interface]\nPrivateKey = " + Convert.ToBase64String(Key) + "\nListenPort = 51820\n" +
            "Address = 100.64.0.7/32, fd00::7/128\n",
            Encoding.ASCII.GetString(text));
    }

    /// <summary>
    /// Each row breaks one rule: a 31-byte key, a /24 route, a zero-padded octet, an IPv6 route
    /// where IPv4 is expected, a /64 IPv6 route, or port 0.
    /// </summary>
    [Theory]
    [InlineData(31, "100.64.0.7/32", null, 51820)]
    [InlineData(32, "100.64.0.0/24", null, 51820)]
    [InlineData(32, "100.064.0.7/32", null, 51820)]
    [InlineData(32, "fd00::7/128", null, 51820)]
    [InlineData(32, "100.64.0.7/32", "fd00::7/64", 51820)]
    [InlineData(32, "100.64.0.7/32", null, 0)]
    public void NonHostRoutesBadKeysAndPortsAreRefused(int keyLength, string ipv4, string? ipv6, int port) =>
        Assert.Throws<ArgumentException>(() =>
            WireGuardDpapiConfiguration.BuildServerInterface(Key[..keyLength], ipv4, ipv6, port));
}
