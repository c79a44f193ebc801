/*
 * Checks the exact-format rules of the base64url decoder, and checks that device-status and
 * identity-rotation proofs verify against the right public keys. The rotation text is rebuilt from
 * the prepared fields and must verify under both the old key and the new key.
 */
using System.Security.Cryptography;
using Lanlato.Access.Core;

namespace Lanlato.Tests.Access;

public sealed class AccessProofTests
{
    /// <summary>
    /// Thirty-two bytes are 256 bits, which is exactly 43 unpadded characters carrying 258 bits.
    /// The last character's two low bits must be zero, which is why a final "B" is refused and a
    /// final "A" is accepted.
    /// </summary>
    [Theory]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")] // padding
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA A")] // whitespace
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA+")] // base64, not base64url
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")] // 31 bytes' worth
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB")] // unused low bits set
    public void Base64UrlRefusesAnythingButTheExactSpelling(string value) =>
        Assert.Throws<FormatException>(() => Base64Url.Decode(value, 32));

    [Fact]
    public void DeviceProofsVerifyWithTheDeviceKeys()
    {
        var current = new AccessTestSigner(Guid.NewGuid(), Guid.NewGuid());
        var status = DeviceStatusProof.Prepare(current);
        Assert.True(AccessTestSigner.Verifies(current.ExportPublicKeySpki(),
            DeviceStatusProof.Build(status.DeviceId, status.InstallationId, status.ProofNonce), status.ProofSignature));
        // A random token must decode back to exactly 32 bytes.
        Assert.Equal(32, Base64Url.Decode(Base64Url.RandomToken32(), 32).Length);

        var replacement = new AccessTestSigner(current.DeviceId, current.InstallationId);
        // The rotation is signed twice, once with the current key and once with the replacement
        // key, and both signatures cover the same text.
        var rotation = IdentityRotation.Prepare(current, replacement, 11, 22, 3);
        // The expected length comes from the replacement key's own SPKI export.
        var newSpki = Base64Url.Decode(rotation.NewIdentityPublicKeySpki, replacement.ExportPublicKeySpki().Length);
        // The text binds the new key through the lowercase hex SHA-256 of its SPKI, not through
        // the key bytes themselves.
        var text = IdentityRotation.Build(11, 22, rotation.DeviceId, rotation.InstallationId, rotation.CurrentEpoch,
            Convert.ToHexStringLower(SHA256.HashData(newSpki)), rotation.ProofNonce);
        Assert.True(AccessTestSigner.Verifies(current.ExportPublicKeySpki(), text, rotation.OldKeySignature));
        Assert.True(AccessTestSigner.Verifies(newSpki, text, rotation.NewKeySignature));
        // A key of another device cannot take this device over.
        Assert.Throws<ArgumentException>(() => IdentityRotation.Prepare(current, new AccessTestSigner(Guid.NewGuid(), current.InstallationId), 11, 22, 3));
    }
}
