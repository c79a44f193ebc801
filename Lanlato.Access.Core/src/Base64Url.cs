using System.Security.Cryptography;

namespace Lanlato.Access.Core;

/// <summary>
/// Unpadded base64url as the proofs carry it. The BCL codec does the work; Decode adds the strict
/// checks it lacks, since the BCL decoder also accepts padding, whitespace and any length.
/// </summary>
public static class Base64Url
{
    /// <summary>
    /// 32 random bytes give 43 characters.
    /// </summary>
    public static string RandomToken32() => Encode(RandomNumberGenerator.GetBytes(32));

    public static string Encode(byte[] value) => System.Buffers.Text.Base64Url.EncodeToString(value);

    /// <summary>
    /// Accepts only the exact unpadded length of expectedBytes, the characters A-Z, a-z, 0-9, '-'
    /// and '_', and the one spelling that re-encodes to the same text (unused low bits zero).
    /// </summary>
    public static byte[] Decode(string value, int expectedBytes)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (expectedBytes < 1 || value.Length != System.Buffers.Text.Base64Url.GetEncodedLength(expectedBytes) ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
            throw new FormatException("Invalid base64url value.");
        var bytes = System.Buffers.Text.Base64Url.DecodeFromChars(value);
        if (bytes.Length != expectedBytes || !string.Equals(Encode(bytes), value, StringComparison.Ordinal))
            throw new FormatException("Invalid base64url value.");
        return bytes;
    }
}
