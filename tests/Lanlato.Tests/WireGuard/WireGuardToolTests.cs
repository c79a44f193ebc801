using System.Net;
using System.Security.Cryptography;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.WireGuard;

public sealed class WireGuardToolTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("lanlato-wg-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task APeerWithoutAnEndpointYetReadsAsNoneAndLeavesTheOthersReadable()
    {
        var waiting = Convert.ToBase64String(new byte[32]);
        var direct = Convert.ToBase64String([.. Enumerable.Repeat((byte)7, 32)]);
        // A stand-in for wg.exe that prints the three listings as wg does for a peer just added
        // without an endpoint and one with an endpoint; it is padded to the tool's 4 KiB floor.
        var tool = Path.Combine(root, "wg.exe");
        File.WriteAllText(tool, $"""
            #!/bin/sh
            case "$3" in
            endpoints) printf '{waiting}\t(none)\n{direct}\t198.51.100.4:51820\n' ;;
            latest-handshakes) printf '{waiting}\t0\n{direct}\t1700000000\n' ;;
            transfer) printf '{waiting}\t0\t0\n{direct}\t10\t20\n' ;;
            esac
            #
            """.PadRight(4096, '#') + "\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var wg = new WireGuardTool(tool, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(tool))));

        Assert.Null(await wg.ReadPeerEndpointAsync("LanlatoAccess", waiting, CancellationToken.None));
        var observed = await wg.ReadPeerEndpointAsync("LanlatoAccess", direct, CancellationToken.None);
        Assert.Equal((IPEndPoint.Parse("198.51.100.4:51820"), 10L, 20L),
            (observed!.Endpoint, observed.ReceivedBytes, observed.TransmittedBytes));
    }
}
