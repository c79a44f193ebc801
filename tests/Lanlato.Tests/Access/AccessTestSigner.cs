using System.Security.Cryptography;
using Lanlato.Access.Core;

namespace Lanlato.Tests.Access;

/// <summary>A P-256 device key in memory, signing as the CNG signer does (64-byte P1363).</summary>
internal sealed class AccessTestSigner(Guid deviceId, Guid installationId) : IAccessIdentitySigner
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public Guid DeviceId => deviceId;
    public Guid InstallationId => installationId;
    public byte[] ExportPublicKeySpki() => key.ExportSubjectPublicKeyInfo();
    public byte[] Sign(ReadOnlySpan<byte> payload) => key.SignData(payload, HashAlgorithmName.SHA256);

    /// <summary>Verifies as the portal would: with the SPKI the device registered.</summary>
    internal static bool Verifies(byte[] spki, byte[] text, string signature)
    {
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(spki, out _);
        return verifier.VerifyData(text, Base64Url.Decode(signature, 64), HashAlgorithmName.SHA256);
    }
}
