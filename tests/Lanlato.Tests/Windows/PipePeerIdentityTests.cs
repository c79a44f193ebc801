using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Windows;

public sealed class PipePeerIdentityTests
{
    // NT SERVICE\TrustedInstaller as Windows reports it; the name's case must not matter.
    [Theory]
    [InlineData("TrustedInstaller")]
    [InlineData("trustedinstaller")]
    public void ServiceSid_matches_the_sid_windows_derives(string name)
        => Assert.Equal("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", PipePeerIdentity.ServiceSid(name));
}
