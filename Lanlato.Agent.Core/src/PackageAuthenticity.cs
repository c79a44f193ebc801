/*
 * Checks that a JSON package manifest comes from one expected RSA publisher, and produces signed
 * manifests for tests. VerifyManifest rejects bad trust inputs, parses the manifest with
 * StrictJson and matches its publisher_thumbprint field to the expected value. Only then does it
 * call CommandSignature.Verify, and every rejection throws UnauthorizedAccessException.
 * SignForTest signs the canonicalized unsigned manifest and appends the signature as a new final
 * member.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Core;

/// <summary>
/// Verifies a package manifest against an explicitly trusted RSA public key.
/// No certificate store is consulted.
/// </summary>
public static class PackageAuthenticity
{
    public static void VerifyManifest(
        ReadOnlySpan<byte> manifest,
        RSA trustedPublisher,
        string expectedThumbprint)
    {
        // Accepts only a 3072-bit key, a 64-character hex thumbprint in either case, and a
        // manifest of 1 to 65,536 bytes.
        if (trustedPublisher is null || trustedPublisher.KeySize != 3072 ||
            expectedThumbprint is null || expectedThumbprint.Length != 64 ||
            expectedThumbprint.Any(c => !Uri.IsHexDigit(c)) || manifest.Length is < 1 or > 65_536)
            throw new UnauthorizedAccessException("Package trust parameters rejected.");
        using JsonDocument doc = StrictJson.ParseCommand(manifest.ToArray());
        // The field must be a JSON string and match the expected thumbprint ignoring case; a
        // number or missing field is rejected.
        if (!doc.RootElement.TryGetProperty("publisher_thumbprint", out JsonElement thumbprint) ||
            thumbprint.ValueKind != JsonValueKind.String ||
            !string.Equals(thumbprint.GetString(), expectedThumbprint, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Package publisher binding rejected.");
        if (!CommandSignature.Verify(manifest, trustedPublisher))
            throw new UnauthorizedAccessException("Package signature rejected.");
    }

    /// <summary>Signs a manifest that lacks the signature field, preserving
    /// every existing member and its order.</summary>
    public static byte[] SignForTest(ReadOnlySpan<byte> unsignedManifest, RSA privateKey)
    {
        if (privateKey.KeySize != 3072) throw new ArgumentException("RSA-3072 required.");
        using JsonDocument doc = StrictJson.ParseCommand(unsignedManifest.ToArray());
        if (doc.RootElement.ValueKind != JsonValueKind.Object || doc.RootElement.TryGetProperty("signature", out _))
            throw new InvalidDataException("Unsigned object manifest required.");
        byte[] canonical = CommandSignature.Canonicalize(unsignedManifest.ToArray());
        byte[] signature = privateKey.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            foreach (JsonProperty p in doc.RootElement.EnumerateObject()) p.WriteTo(writer);
            // Encoded as unpadded base64url: a 3072-bit key yields a 384-byte signature, which is
            // 512 characters with no '=' since 384 is divisible by 3.
            writer.WriteString("signature", Convert.ToBase64String(signature).Replace('+', '-').Replace('/', '_').TrimEnd('='));
            writer.WriteEndObject();
        }
        // Read after the writer block ends, so the writer has been disposed and its output flushed
        // into the stream.
        return ms.ToArray();
    }
}
