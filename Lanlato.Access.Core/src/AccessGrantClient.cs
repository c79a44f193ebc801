/*
 * Builds signed request payloads for the Access service. Each Prepare method takes a UTC timestamp
 * truncated to whole microseconds and a nonce from Base64Url.RandomToken32. It then renders a
 * newline-separated ASCII text under a versioned label through the matching Build method, has the
 * identity signer sign those bytes, checks the signature length and returns a request carrying the
 * base64url signature. Build methods validate their scope and throw ArgumentException before
 * producing text, so identical inputs always give identical bytes. The WireGuard binding signs a
 * lowercase hex SHA-256 of the decoded public key and wipes the decoded key bytes afterwards.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Access.Core;

/// <summary>
/// Limits on a requested grant duration, in seconds.
/// </summary>
public static class AccessGrantDuration
{
    /// <summary>
    /// Zero marks a continuous grant rather than a zero-length one; IsValid accepts it alongside
    /// the bounded range.
    /// </summary>
    public const int Continuous = 0;
    /// <summary>
    /// 1800 seconds is 30 minutes, the default in PrepareGrant and the upper bound for a bounded
    /// grant.
    /// </summary>
    public const int Standard = 1800;
    public static readonly DateTimeOffset ContinuousExpiry =
        new(9999, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Example: 0, 60 and 1800 pass, while 59, 1801 and any negative value fail.
    /// </summary>
    public static bool IsValid(int seconds) => seconds == Continuous ||
        (seconds >= 60 && seconds <= Standard);
}

public static class AccessOperationProof
{
    public static AccessDeviceWireGuardBindRequest
        PrepareDeviceWireGuardBinding(IAccessIdentitySigner identity,
            long organizationId, long userId, int identityEpoch,
            int expectedPeerEpoch, string wireguardPublicKey,
            DateTimeOffset? requestedAt = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Decoded before the try block, so a malformed key throws before any signing, with no
        // buffer yet to wipe.
        var publicKeyBytes = DecodeWireGuardPublicKey(wireguardPublicKey);
        try
        {
            // The proof signs the lowercase hex digest of the raw key bytes, the form
            // BuildDeviceWireGuardBinding demands, while the request itself carries the base64 key
            // string.
            var publicKeySha = Convert.ToHexStringLower(
                SHA256.HashData(publicKeyBytes));
            var timestamp = CanonicalTimestamp(
                requestedAt ?? DateTimeOffset.UtcNow);
            var nonce = Base64Url.RandomToken32();
            var signature = identity.Sign(BuildDeviceWireGuardBinding(
                organizationId, userId, identity.DeviceId,
                identity.InstallationId, identityEpoch, expectedPeerEpoch,
                publicKeySha, timestamp, nonce));
            // A signature outside 64 to 80 bytes throws, so no request is returned with it.
            ValidateSignature(signature);
            return new(identity.DeviceId, identity.InstallationId,
                expectedPeerEpoch, wireguardPublicKey, timestamp, nonce,
                Base64Url.Encode(signature));
        }
        finally { CryptographicOperations.ZeroMemory(publicKeyBytes); }
    }
    public static AccessCatalogueRequest PrepareCatalogue(
        IAccessIdentitySigner identity, DateTimeOffset? requestedAt = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var timestamp = CanonicalTimestamp(requestedAt ?? DateTimeOffset.UtcNow);
        var nonce = Base64Url.RandomToken32();
        var signature = identity.Sign(BuildCatalogue(identity.DeviceId,
            identity.InstallationId, timestamp, nonce));
        ValidateSignature(signature);
        return new(identity.DeviceId, identity.InstallationId, timestamp,
            nonce, Base64Url.Encode(signature));
    }
    public static AccessGrantRequest PrepareGrant(IAccessIdentitySigner identity,
        Guid resourceId,
        int requestedDurationSeconds = AccessGrantDuration.Standard,
        Guid? requestId = null, DateTimeOffset? requestedAt = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The same scope checks run again inside BuildGrant, so either caller path rejects bad
        // input.
        if (resourceId == Guid.Empty ||
            !AccessGrantDuration.IsValid(requestedDurationSeconds))
            throw new ArgumentException("Invalid Access grant scope.");
        // A caller may pass its own request ID, otherwise a new GUID is generated; an explicit
        // Guid.Empty is rejected.
        var id = requestId ?? Guid.NewGuid();
        if (id == Guid.Empty) throw new ArgumentException("Grant request ID must be non-empty.");
        var timestamp = CanonicalTimestamp(requestedAt ?? DateTimeOffset.UtcNow);
        var nonce = Base64Url.RandomToken32();
        var signature = identity.Sign(BuildGrant(identity.DeviceId,
            identity.InstallationId, id, resourceId, requestedDurationSeconds,
            timestamp, nonce));
        ValidateSignature(signature);
        return new(identity.DeviceId, identity.InstallationId, timestamp, nonce,
            Base64Url.Encode(signature), id, resourceId, requestedDurationSeconds);
    }
    public static AccessGrantStateRequest PrepareGrantState(
        IAccessIdentitySigner identity, string operation, Guid grantId,
        Guid leaseId, DateTimeOffset? requestedAt = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var timestamp = CanonicalTimestamp(requestedAt ?? DateTimeOffset.UtcNow);
        var nonce = Base64Url.RandomToken32();
        // operation is not checked here; BuildGrantState throws for any value outside its four
        // allowed ones. grantId is signed but only leaseId goes into the returned request.
        var signature = identity.Sign(BuildGrantState(operation,
            identity.DeviceId, identity.InstallationId, grantId, leaseId,
            timestamp, nonce));
        ValidateSignature(signature);
        return new(identity.DeviceId, identity.InstallationId, timestamp,
            nonce, Base64Url.Encode(signature), leaseId);
    }
    public static AccessLeaseRenewalRequest PrepareLeaseRenewal(
        IAccessIdentitySigner identity, string operation,
        Guid grantId, Guid leaseId, Guid requestId, int expectedEpoch,
        DateTimeOffset? requestedAt = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var timestamp = CanonicalTimestamp(requestedAt ?? DateTimeOffset.UtcNow);
        var nonce = Base64Url.RandomToken32();
        // operation is checked inside BuildLeaseRenewal, which accepts only propose or status.
        var signature = identity.Sign(BuildLeaseRenewal(operation,
            identity.DeviceId, identity.InstallationId, grantId, leaseId,
            requestId, expectedEpoch, timestamp, nonce));
        ValidateSignature(signature);
        return new(identity.DeviceId, identity.InstallationId, timestamp,
            nonce, Base64Url.Encode(signature), leaseId, requestId,
            expectedEpoch);
    }
    public static byte[] BuildLeaseRenewal(string operation,
        Guid deviceId, Guid installationId, Guid grantId, Guid leaseId,
        Guid requestId, int expectedEpoch,
        DateTimeOffset requestedAt, string proofNonce)
    {
        ValidateScope(deviceId, installationId, requestedAt, proofNonce);
        // Any string other than propose or status maps to null and throws on the next check.
        var proofType = operation == "propose" ? "propose"
            : operation == "status" ? "status" : null;
        // expectedEpoch must lie from 1 up to one below int.MaxValue.
        if (proofType is null || grantId == Guid.Empty ||
            leaseId == Guid.Empty || requestId == Guid.Empty ||
            expectedEpoch < 1 || expectedEpoch == int.MaxValue)
            throw new ArgumentException("Invalid lease renewal proof scope.");
        var label = proofType == "propose"
            ? "lanlato-access-lease-renew-v1"
            : "lanlato-access-lease-renew-status-v1";
        // Fields are joined in fixed order with a trailing newline, and ToString("D") gives
        // hyphenated GUIDs, so the signed bytes depend on this exact layout and order.
        var text = label + "\n" +
            deviceId.ToString("D") + "\n" +
            installationId.ToString("D") + "\n" +
            grantId.ToString("D") + "\n" +
            leaseId.ToString("D") + "\n" +
            requestId.ToString("D") + "\n" +
            expectedEpoch.ToString() + "\n" +
            Format(requestedAt) + "\n" + proofNonce + "\n";
        return Encoding.ASCII.GetBytes(text);
    }
    public static byte[] BuildCatalogue(Guid deviceId, Guid installationId,
        DateTimeOffset requestedAt, string proofNonce)
    {
        ValidateScope(deviceId, installationId, requestedAt, proofNonce);
        var text = "lanlato-access-catalogue-v1\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
            Format(requestedAt) + "\n" + proofNonce + "\n";
        return Encoding.ASCII.GetBytes(text);
    }
    public static byte[] BuildDeviceWireGuardBinding(long organizationId,
        long userId, Guid deviceId, Guid installationId, int identityEpoch,
        int expectedPeerEpoch, string wireguardPublicKeySha256,
        DateTimeOffset requestedAt, string proofNonce)
    {
        ValidateScope(deviceId, installationId, requestedAt, proofNonce);
        // Organization, user and identity epoch must be positive while the peer epoch may be 0;
        // the digest must be exactly 64 lowercase hex characters, the length of a hex SHA-256.
        if (organizationId < 1L || userId < 1L || identityEpoch < 1 ||
            expectedPeerEpoch < 0 || wireguardPublicKeySha256.Length != 64 ||
            wireguardPublicKeySha256.Any(character =>
                !char.IsAsciiHexDigit(character) || char.IsUpper(character)))
            throw new ArgumentException(
                "Invalid Access WireGuard binding scope.");
        var text = "lanlato-access-device-wireguard-binding-v1\n" +
            organizationId.ToString() + "\n" + userId.ToString() + "\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
            identityEpoch.ToString() + "\n" +
            expectedPeerEpoch.ToString() + "\n" +
            wireguardPublicKeySha256 + "\n" +
            Format(requestedAt) + "\n" + proofNonce + "\n";
        return Encoding.ASCII.GetBytes(text);
    }

    public static byte[] BuildGrant(Guid deviceId, Guid installationId,
        Guid requestId, Guid resourceId, int requestedDurationSeconds,
        DateTimeOffset requestedAt, string proofNonce)
    {
        ValidateScope(deviceId, installationId, requestedAt, proofNonce);
        if (requestId == Guid.Empty || resourceId == Guid.Empty ||
            !AccessGrantDuration.IsValid(requestedDurationSeconds))
            throw new ArgumentException("Invalid Access grant scope.");
        // The duration is appended as a plain integer, so a continuous grant signs as 0.
        var text = "lanlato-access-grant-request-v1\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
            requestId.ToString("D") + "\n" + resourceId.ToString("D") + "\n" +
            requestedDurationSeconds + "\n" +
            Format(requestedAt) + "\n" + proofNonce + "\n";
        return Encoding.ASCII.GetBytes(text);
    }

    public static byte[] BuildGrantState(string operation, Guid deviceId,
        Guid installationId, Guid grantId, Guid leaseId,
        DateTimeOffset requestedAt, string proofNonce)
    {
        ValidateScope(deviceId, installationId, requestedAt, proofNonce);
        // The operation is spliced into the label, so only these four values are allowed. For
        // example, "revoke" gives "lanlato-access-grant-revoke-v1".
        if (operation is not ("status" or "revoke" or "connectivity" or "direct-report") ||
            grantId == Guid.Empty || leaseId == Guid.Empty)
            throw new ArgumentException("Invalid Access grant state scope.");
        // The GUID lines follow the label in the order device, installation, grant, lease.
        var text = "lanlato-access-grant-" + operation + "-v1\n" +
            deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
            grantId.ToString("D") + "\n" + leaseId.ToString("D") + "\n" +
            Format(requestedAt) + "\n" + proofNonce + "\n";
        return Encoding.ASCII.GetBytes(text);
    }
    private static DateTimeOffset CanonicalTimestamp(DateTimeOffset value)
    {
        // Converts to UTC, then drops sub-microsecond ticks: one microsecond is 10 ticks, so a
        // tick count ending in 1234567 becomes one ending in 1234560.
        var utc = value.ToUniversalTime();
        return new(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMicrosecond,
            TimeSpan.Zero);
    }
    /// <summary>
    /// Six fractional digits match the microsecond truncation, and zzz prints a zero offset as
    /// +00:00, so every signed timestamp has one fixed textual form.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        CanonicalTimestamp(value).ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",
            System.Globalization.CultureInfo.InvariantCulture);
    private static void ValidateScope(Guid deviceId, Guid installationId,
        DateTimeOffset requestedAt, string proofNonce)
    {
        // Build methods require a zero offset rather than converting, so a non-UTC value throws
        // instead of being silently normalized.
        if (deviceId == Guid.Empty || installationId == Guid.Empty ||
            requestedAt.Offset != TimeSpan.Zero)
            throw new ArgumentException("Access operation scope must be canonical UTC.");
        // Only whether the nonce decodes with length 32 matters here; the decoded bytes are
        // discarded.
        Base64Url.Decode(proofNonce, 32);
    }

    internal static void ValidateSignature(byte[] signature)
    {
        // The bounds are inclusive: 64 and 80 pass, 63 and 81 throw.
        if (signature.Length < 64 || signature.Length > 80)
            throw new InvalidOperationException("Unexpected ECDSA signature size.");
    }

    private static byte[] DecodeWireGuardPublicKey(string? value)
    {
        // 32 bytes in padded base64 take exactly 44 characters, so any other length fails before
        // decoding.
        if (value is null || value.Length != 44)
            throw new ArgumentException(
                "Invalid WireGuard public key.", nameof(value));
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value); }
        catch (FormatException ex)
        {
            throw new ArgumentException(
                "Invalid WireGuard public key.", nameof(value), ex);
        }
        // Rejects a wrong decoded size, an all-zero key and any non-canonical encoding.
        // Re-encoding and comparing ordinally catches strings that decode to the same bytes but
        // differ in text, such as nonzero trailing bits. The bytes are wiped before throwing.
        if (bytes.Length != 32 || bytes.All(item => item == 0) ||
            !string.Equals(Convert.ToBase64String(bytes),
                value, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new ArgumentException(
                "Invalid WireGuard public key.", nameof(value));
        }
        // The caller owns the returned buffer and must zero it; PrepareDeviceWireGuardBinding does
        // so in its finally block.
        return bytes;
    }
}
