/*
 * Provides client-side WireGuard key and tunnel operations for one profile's tunnel name, listen
 * port and DPAPI-protected configuration file. GenerateKeyPairAsync reuses the private key from an
 * existing configuration and generates a new pair only when no file exists, so the client keeps
 * one identity. ActivateAsync builds the interface configuration from the server binding, refuses
 * a changed private key, replaces a differing configuration only while the owned tunnel is idle,
 * then writes or verifies the file and installs the tunnel. Cleartext configuration buffers and
 * keys read back for comparison are zeroed after use.
 */
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class AccessClientWireGuardPlatform(IWireGuardKeyGenerator keyGenerator,
    WireGuardTunnelLifecycle lifecycle, string configurationPath, string tunnelName, int listenPort) : IAccessClientWireGuardPlatform
{
    public async Task<WireGuardKeyMaterial> GenerateKeyPairAsync(CancellationToken cancellation)
    {
        if (!File.Exists(configurationPath)) return await keyGenerator.GenerateKeyPairAsync(cancellation).ConfigureAwait(false);
        // Recovering the public half of a stored key needs a generator that can derive it; without
        // one an existing identity cannot be reused.
        if (keyGenerator is not IWireGuardPublicKeyDeriver deriver)
            throw new InvalidOperationException("Existing client identity requires public-key derivation.");
        var key = WireGuardDpapiConfiguration.ReadClientPrivateKey(configurationPath, tunnelName, listenPort);
        // The key is zeroed only when derivation fails; on success the caller owns the returned
        // buffer.
        try { return new WireGuardKeyMaterial(key, await deriver.DerivePublicKeyAsync(key, cancellation).ConfigureAwait(false)); }
        catch { CryptographicOperations.ZeroMemory(key); throw; }
    }
    public async Task ActivateAsync(Guid deviceId, Guid installationId, byte[] privateKey,
        Lanlato.Access.Core.AccessDeviceWireGuardBindingResponse binding, CancellationToken cancellation)
    {
        // The file name must be the tunnel name plus ".conf.dpapi", matching what
        // ConfigurationPath produces.
        if (deviceId == Guid.Empty || installationId == Guid.Empty || binding.DeviceId != deviceId ||
            binding.Status != "bound" || binding.WireguardPeerEpoch < 1 || listenPort is < 1024 or > 65535 ||
            !AccessWindowsDataplanePlan.CreateTunnelNameIsValid(tunnelName) || !Path.IsPathFullyQualified(configurationPath) ||
            Path.GetFileName(configurationPath) != tunnelName + ".conf.dpapi")
            throw new InvalidDataException("Access client tunnel activation binding rejected.");
        var clear = WireGuardDpapiConfiguration.BuildClientInterface(privateKey, binding.OverlayIpv4HostRoute, binding.OverlayIpv6HostRoute, listenPort);
        var created = false;
        try
        {
            if (File.Exists(configurationPath))
            {
                var existingKey = WireGuardDpapiConfiguration.ReadClientPrivateKey(configurationPath, tunnelName, listenPort);
                // The comparison runs in fixed time, and any different stored key means the client
                // identity changed, so activation stops.
                try { if (!CryptographicOperations.FixedTimeEquals(existingKey, privateKey)) throw new UnauthorizedAccessException("Client interface private identity changed."); }
                finally { CryptographicOperations.ZeroMemory(existingKey); }
                var previous = WireGuardDpapiConfiguration.DecryptForVerification(configurationPath, tunnelName);
                // When the stored configuration differs, for example in overlay routes, it is
                // replaced only if the tunnel is not installed and owned, or the peer tool reports
                // no allowed IPs; the tunnel is uninstalled first and the old content passed as
                // the expected current value.
                try { if (!CryptographicOperations.FixedTimeEquals(previous, clear)) { if (lifecycle.IsInstalledAndOwned() && (keyGenerator is not IWireGuardPeerTool peerTool || (await peerTool.ReadAllowedIpsAsync(tunnelName, cancellation).ConfigureAwait(false)).Length != 0)) throw new UnauthorizedAccessException("Client address reconciliation requires an idle owned tunnel."); await lifecycle.UninstallAndVerifyAsync(cancellation).ConfigureAwait(false); WireGuardDpapiConfiguration.ReplaceExact(configurationPath, tunnelName, previous, clear); } }
                finally { CryptographicOperations.ZeroMemory(previous); }
            }
            // created holds the helper's result; the catch removes the file only when it is true.
            created = WireGuardDpapiConfiguration.WriteOrVerifyExact(configurationPath, tunnelName, clear);
            await lifecycle.InstallAndVerifyAsync(cancellation).ConfigureAwait(false);
        }
        catch { if (created) WireGuardDpapiConfiguration.DeleteExact(configurationPath, tunnelName, clear); throw; }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
}
