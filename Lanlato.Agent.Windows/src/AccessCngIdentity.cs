/*
 * Manages a per-user, non-exportable ECDSA P-256 signing key in the Microsoft software key storage
 * provider, named from installation ID, device ID and key generation. Each public operation that
 * touches a key first derives the name and checks that the given owner SID is the current process
 * user. Each key created or opened is checked against one policy (algorithm, size, no export,
 * signing only, not machine-scoped) before use. Create sets a protected DACL for LocalSystem and
 * the owner, and the delete methods remove a key only when the SHA-256 of its SubjectPublicKeyInfo
 * matches the expected fingerprint.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Lanlato.Agent.Windows;

public static class AccessCngIdentity
{
    private const string Prefix = "Lanlato3-Access-";
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;
    private static readonly CngProvider Provider =
        CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public static string KeyName(
        Guid installationId,
        Guid deviceId,
        int keyGeneration = 1)
    {
        if (installationId == Guid.Empty || deviceId == Guid.Empty)
        {
            throw new ArgumentException(
                "Non-empty installation and device IDs are required.");
        }
        if (keyGeneration < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(keyGeneration));
        }
        // Generation 1 gives Prefix plus installation-device, for example
        // Lanlato3-Access-{installation}-{device}; generation 3 appends -g3 to that.
        return keyGeneration == 1
            ? $"{Prefix}{installationId:D}-{deviceId:D}"
            : $"{Prefix}{installationId:D}-{deviceId:D}-g{keyGeneration}";
    }

    [SupportedOSPlatform("windows")]
    public static void Create(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        int keyGeneration = 1)
    {
        var name = KeyName(installationId, deviceId, keyGeneration);
        var owner = RequireCurrentUser(ownerUserSid);
        // An existing key is never overwritten; calling Create twice for the same name throws
        // IOException.
        if (CngKey.Exists(name, Provider))
            throw new IOException("Lanlato Access CNG identity already exists.");
        var parameters = new CngKeyCreationParameters
        {
            Provider = Provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
        };
        // SDDL with P marks the DACL protected, so no inherited entries apply; it grants generic
        // all to LocalSystem (SY) and the owner SID only.
        var raw = new RawSecurityDescriptor(
            $"D:P(A;;GA;;;SY)(A;;GA;;;{owner.Value})");
        var descriptor = new byte[raw.BinaryLength];
        raw.GetBinaryForm(descriptor, 0);
        // The descriptor is passed as a persisted creation property, so the DACL is set as part of
        // creating the key.
        parameters.Parameters.Add(new CngProperty(
            "Security Descr",
            descriptor,
            CngPropertyOptions.Persist |
            DaclSecurityInformation));

        using var created = CngKey.Create(
            CngAlgorithm.ECDsaP256,
            name,
            parameters);
        ValidateKey(created);
    }

    [SupportedOSPlatform("windows")]
    public static ECDsa Open(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        int keyGeneration = 1)
    {
        var name = KeyName(installationId, deviceId, keyGeneration);
        RequireCurrentUser(ownerUserSid);
        // Existence is checked first so a missing key gives a specific message.
        if (!CngKey.Exists(name, Provider))
            throw new CryptographicException("Lanlato Access CNG identity is missing.");
        var key = CngKey.Open(name, Provider);
        try
        {
            ValidateKey(key);
            // The key is disposed here only when validation or wrapping fails.
            return new ECDsaCng(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    [SupportedOSPlatform("windows")]
    public static byte[] ExportPublicKeySpki(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        int keyGeneration = 1)
    {
        var name = KeyName(installationId, deviceId, keyGeneration);
        RequireCurrentUser(ownerUserSid);
        using var key = CngKey.Open(name, Provider);
        ValidateKey(key);
        return ExportPublicKeySpki(key);
    }

    [SupportedOSPlatform("windows")]
    public static byte[] Sign(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        ReadOnlySpan<byte> payload,
        int keyGeneration = 1)
    {
        // Payloads must be 1 to 65536 bytes; an empty or larger span throws before any key is
        // opened.
        if (payload.Length is < 1 or > 65536)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                "Signed payload must be bounded.");
        }
        using var key = Open(installationId, deviceId, ownerUserSid, keyGeneration);
        // The payload is hashed with SHA-256 and signed by the opened key, which is disposed when
        // the method returns.
        return key.SignData(payload, HashAlgorithmName.SHA256);
    }

    [SupportedOSPlatform("windows")]
    public static void DeleteCreatedDuringRollback(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        ReadOnlySpan<byte> expectedPublicKeySha256,
        int keyGeneration = 1)
    {
        // The fingerprint must be exactly 32 bytes, the SHA-256 size.
        if (expectedPublicKeySha256.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                "Expected SHA-256 fingerprint required.",
                nameof(expectedPublicKeySha256));
        }
        var name = KeyName(installationId, deviceId, keyGeneration);
        RequireCurrentUser(ownerUserSid);
        using var key = CngKey.Open(name, Provider);
        ValidateKey(key);
        var publicKey = ExportPublicKeySpki(key);
        var fingerprint = SHA256.HashData(publicKey);
        // A fingerprint mismatch throws and leaves the key in place.
        if (!CryptographicOperations.FixedTimeEquals(
            fingerprint,
            expectedPublicKeySha256))
        {
            throw new CryptographicException(
                "Lanlato Access rollback identity mismatch.");
        }
        // Unlike DeleteExactIfPresent, there is no existence check, so a missing key surfaces as
        // an error from CngKey.Open.
        key.Delete();
    }

    [SupportedOSPlatform("windows")]
    public static bool DeleteExactIfPresent(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        ReadOnlySpan<byte> expectedPublicKeySha256,
        int keyGeneration)
    {
        if (expectedPublicKeySha256.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                "Expected SHA-256 fingerprint required.",
                nameof(expectedPublicKeySha256));
        }
        var name = KeyName(installationId, deviceId, keyGeneration);
        RequireCurrentUser(ownerUserSid);
        // An absent key returns false; a present key with a different fingerprint throws rather
        // than being deleted.
        if (!CngKey.Exists(name, Provider)) return false;
        using var key = CngKey.Open(name, Provider);
        ValidateKey(key);
        var fingerprint = SHA256.HashData(ExportPublicKeySpki(key));
        if (!CryptographicOperations.FixedTimeEquals(
                fingerprint,
                expectedPublicKeySha256))
        {
            throw new CryptographicException(
                "Lanlato Access identity deletion mismatch.");
        }
        key.Delete();
        return true;
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier RequireCurrentUser(string ownerUserSid)
    {
        // A malformed SID string throws here; the process token is opened with query access only
        // to read its user.
        var owner = new SecurityIdentifier(ownerUserSid);
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        if (identity.User is null || !identity.User.Equals(owner))
        {
            throw new UnauthorizedAccessException(
                "The CNG identity must belong to the current Windows user.");
        }
        return owner;
    }

    private static void ValidateKey(CngKey key)
    {
        // Keys that are not P-256 ECDSA, are exportable, allow more than signing or live in the
        // machine store are refused.
        if (key.Algorithm != CngAlgorithm.ECDsaP256 ||
            key.AlgorithmGroup != CngAlgorithmGroup.ECDsa ||
            key.KeySize != 256 ||
            key.ExportPolicy != CngExportPolicies.None ||
            key.KeyUsage != CngKeyUsages.Signing ||
            key.IsMachineKey)
        {
            throw new CryptographicException(
                "Lanlato Access CNG identity policy mismatch.");
        }
    }

    private static byte[] ExportPublicKeySpki(CngKey key)
    {
        var blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
        // The blob must be 72 bytes: an 8-byte header whose first field must match the expected
        // constant and whose second gives 32-byte coordinates, then X at 8..40 and Y at 40..72.
        if (blob.Length != 72 ||
            BinaryPrimitives.ReadUInt32LittleEndian(blob) != 0x31534345U ||
            BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(4)) != 32U)
        {
            throw new CryptographicException(
                "Unexpected CNG ECDSA public-key blob.");
        }

        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = blob[8..40].ToArray(),
                Y = blob[40..72].ToArray(),
            },
        });
        // Rebuilding the point on nistP256 yields the DER SubjectPublicKeyInfo that callers
        // receive and that the fingerprints are computed over.
        return ecdsa.ExportSubjectPublicKeyInfo();
    }
}
