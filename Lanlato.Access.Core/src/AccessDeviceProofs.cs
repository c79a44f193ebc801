using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Access.Core;

/// <summary>
/// Proves possession of the device identity key when asking for the device's status. Same form as
/// AccessOperationProof: a versioned label, the fields on their own lines, the nonce last.
/// </summary>
public static class DeviceStatusProof
{
    public static DeviceStatusRequest Prepare(IAccessIdentitySigner identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var nonce = Base64Url.RandomToken32();
        var signature = identity.Sign(Build(identity.DeviceId, identity.InstallationId, nonce));
        AccessOperationProof.ValidateSignature(signature);
        return new(identity.DeviceId, identity.InstallationId, nonce, Base64Url.Encode(signature));
    }

    public static byte[] Build(Guid deviceId, Guid installationId, string proofNonce)
    {
        if (deviceId == Guid.Empty || installationId == Guid.Empty) throw new ArgumentException("Invalid device status scope.");
        Base64Url.Decode(proofNonce, 32);
        return Encoding.ASCII.GetBytes("lanlato-access-device-status-v1\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" + proofNonce + "\n");
    }
}

/// <summary>
/// Moves the device to a new identity key. The current and the replacement key sign the same text,
/// which names the replacement by the lowercase hex SHA-256 of its SPKI; the request carries the
/// SPKI itself as base64url. Both signers must be the same device and installation.
/// </summary>
public static class IdentityRotation
{
    public static IdentityRotationRequest Prepare(IAccessIdentitySigner current, IAccessIdentitySigner replacement,
        long organizationId, long userId, int identityEpoch)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(replacement);
        if (replacement.DeviceId != current.DeviceId || replacement.InstallationId != current.InstallationId)
            throw new ArgumentException("Replacement identity belongs to another device.");
        var spki = replacement.ExportPublicKeySpki();
        var nonce = Base64Url.RandomToken32();
        var text = Build(organizationId, userId, current.DeviceId, current.InstallationId, identityEpoch,
            Convert.ToHexStringLower(SHA256.HashData(spki)), nonce);
        var oldSignature = current.Sign(text);
        var newSignature = replacement.Sign(text);
        AccessOperationProof.ValidateSignature(oldSignature);
        AccessOperationProof.ValidateSignature(newSignature);
        return new(current.DeviceId, current.InstallationId, identityEpoch, nonce, Base64Url.Encode(spki),
            Base64Url.Encode(oldSignature), Base64Url.Encode(newSignature));
    }

    public static byte[] Build(long organizationId, long userId, Guid deviceId, Guid installationId, int identityEpoch,
        string newIdentityKeySha256, string proofNonce)
    {
        if (organizationId < 1L || userId < 1L || deviceId == Guid.Empty || installationId == Guid.Empty || identityEpoch < 1 ||
            newIdentityKeySha256.Length != 64 || newIdentityKeySha256.Any(character => !char.IsAsciiHexDigit(character) || char.IsUpper(character)))
            throw new ArgumentException("Invalid identity rotation scope.");
        Base64Url.Decode(proofNonce, 32);
        return Encoding.ASCII.GetBytes("lanlato-access-identity-rotation-v1\n" +
            organizationId.ToString() + "\n" + userId.ToString() + "\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
            identityEpoch.ToString() + "\n" + newIdentityKeySha256 + "\n" + proofNonce + "\n");
    }
}
