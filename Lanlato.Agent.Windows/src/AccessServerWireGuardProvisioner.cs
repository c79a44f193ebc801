/*
 * Loads or creates a node's WireGuard server key pair and writes the matching listener
 * configuration. The identity directory and file are ACL-checked against the two runtime service
 * SIDs. An existing identity is read from its DPAPI-protected file and validated; otherwise a new
 * pair is generated and saved. The public key then goes to the caller's register callback, and the
 * returned overlay routes, with the listen port, build the server interface that is written or
 * verified. The identity is saved before registration, so a retry after a failed register reuses
 * the same key, and the private key and config bytes are zeroed on every exit.
 */
using System.Security.Cryptography;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Stored as JSON; ValidateIdentity accepts only schema 1, a nonzero 32-byte private key and a
/// 44-character base64 public key.
/// </summary>
public sealed record AccessServerWireGuardIdentity(int SchemaVersion, byte[] PrivateKey, string PublicKey);

/// <summary>
/// Durably reserves one node's single overlay bind endpoint before committing the
/// DPAPI-protected WireGuard listener configuration.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AccessServerWireGuardProvisioner
{
    /// <summary>
    /// Service SIDs passed to every ACL check and to the configuration write.
    /// </summary>
    internal static readonly string[] RuntimeSids =
    [
        PipePeerIdentity.ServiceSid("LanlatoTransport"),
        PipePeerIdentity.ServiceSid("LanlatoCore")
    ];

    public static async Task<AgentV3AccessResourceBindingResult> ReconcileAsync(
        string identityPath,
        string configurationPath,
        string tunnelName,
        int listenPort,
        IWireGuardKeyGenerator generator,
        Func<string, CancellationToken, Task<AgentV3AccessResourceBindingResult>> register,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(generator);
        ArgumentNullException.ThrowIfNull(register);
        ValidatePath(identityPath, ".identity.dpapi");
        // The file name must equal tunnelName plus ".conf.dpapi" with exact case, so tunnel "wg0"
        // needs "wg0.conf.dpapi"; the identity suffix check ignores case.
        if (!Path.IsPathFullyQualified(configurationPath)
            || !string.Equals(Path.GetFileName(configurationPath), tunnelName + ".conf.dpapi", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Access server WireGuard configuration path rejected.");
        }

        // The directory is checked first, with trusted ancestors required, before the file's
        // existence is trusted.
        CleanupKey.VerifyAcl(Path.GetDirectoryName(identityPath)!, requireTrustedAncestors: true, RuntimeSids);
        AccessServerWireGuardIdentity identity;
        if (File.Exists(identityPath))
        {
            CleanupKey.VerifyAcl(identityPath, requireTrustedAncestors: false, RuntimeSids);
            identity = MachineProtectedFile.ReadJson<AccessServerWireGuardIdentity>(identityPath);
            ValidateIdentity(identity);
        }
        else
        {
            var generated = await generator.GenerateKeyPairAsync(cancellation).ConfigureAwait(false);
            try
            {
                // The generated buffer is copied because the finally block below zeroes it; the
                // copy is zeroed at the end of the method.
                identity = new AccessServerWireGuardIdentity(1, generated.PrivateKey.ToArray(), generated.PublicKey);
                ValidateIdentity(identity);
                MachineProtectedFile.WriteJson(identityPath, identity);
                CleanupKey.VerifyAcl(identityPath, requireTrustedAncestors: false, RuntimeSids);
            }
            finally { CryptographicOperations.ZeroMemory(generated.PrivateKey); }
        }

        try
        {
            // Only the public key leaves the process here; the route fields of the result feed the
            // interface build.
            var result = await register(identity.PublicKey, cancellation).ConfigureAwait(false);
            var content = WireGuardDpapiConfiguration.BuildServerInterface(
                identity.PrivateKey,
                result.Binding.OverlayIpv4HostRoute,
                result.Binding.OverlayIpv6HostRoute,
                listenPort);
            // The built configuration holds the private key, so it is cleared whether or not the
            // write succeeds.
            try
            {
                WireGuardDpapiConfiguration.WriteOrVerifyExact(configurationPath, tunnelName, content, RuntimeSids);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(content);
            }

            return result;
        }
        finally { CryptographicOperations.ZeroMemory(identity.PrivateKey); }
    }

    private static void ValidatePath(string path, string suffix)
    {
        // A path like "C:\keys\.identity.dpapi" fails because its file name is no longer than the
        // suffix.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(path).Length <= suffix.Length)
        {
            throw new InvalidDataException("Access server WireGuard identity path rejected.");
        }
    }

    private static void ValidateIdentity(AccessServerWireGuardIdentity value)
    {
        // Schema one is the durable DPAPI contract consumed by the server
        // provisioner. Reject format drift instead of silently changing the key
        // shape underneath an install that may have registered another peer.
        if (value.SchemaVersion != 1 || value.PrivateKey is not { Length: 32 }
            || value.PrivateKey.All(static item => item == 0) || value.PublicKey is not { Length: 44 })
        {
            throw new InvalidDataException("Access server WireGuard identity rejected.");
        }

        // A 44-character key with one padding character decodes to exactly 32 bytes; a "==" ending
        // gives 31 and fails the length check.
        var publicKey = new byte[32];
        try
        {
            // Re-encoding also rejects tampering inside the base64 padding bits.
            if (!Convert.TryFromBase64String(value.PublicKey, publicKey, out var length)
                || length != publicKey.Length
                || Convert.ToBase64String(publicKey) != value.PublicKey)
            {
                throw new InvalidDataException("Access server WireGuard public key rejected.");
            }
        }
        finally { CryptographicOperations.ZeroMemory(publicKey); }
    }
}
