using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanlato.Agent.Core;

/// <summary>
/// Canonical JSON for signatures and digests, and PS256 verification of signed objects.
/// The canonical form is RFC 8785 (JCS) over StrictJson's domain: the input must pass StrictJson,
/// members are sorted by ordinal name (UTF-16 order, which JCS asks for and which equals byte order
/// for the ASCII names StrictJson admits), there is no whitespace, integers are written as their
/// plain decimal value, and strings escape only the quote, the backslash and control characters
/// (\b \t \n \f \r, others as \u00xx), every other character staying raw UTF-8. It is the same
/// sorted compact form AccessEnforcementPolicy.ComputeDigest writes by hand.
/// </summary>
public static class CommandSignature
{
    private const string SignatureProperty = "signature";

    /// <summary>Canonical bytes of a strict JSON object of at most StrictJson.CommandByteLimit bytes.</summary>
    public static byte[] Canonicalize(ReadOnlySpan<byte> json)
    {
        using var document = StrictJson.ParseCommand(json);
        return Write(document.RootElement, null);
    }

    /// <summary>
    /// Canonical bytes of a strict JSON object without one top-level member: the bytes a signature
    /// stored in that member was made over. A missing member is not an error here.
    /// </summary>
    public static byte[] CanonicalizeWithout(ReadOnlySpan<byte> json, string topLevelProperty, int byteLimit)
    {
        ArgumentException.ThrowIfNullOrEmpty(topLevelProperty);
        using var document = StrictJson.ParseObject(json, byteLimit);
        return Write(document.RootElement, topLevelProperty);
    }

    /// <summary>
    /// True only if the object carries a top-level "signature" string, unpadded base64url of
    /// 384 bytes (an RSA-3072 signature, the only key size callers admit), that is a valid RSA-PSS
    /// SHA-256 signature over the canonical form of the object without that member. Non-strict
    /// JSON and malformed signatures give false.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> signedJson, RSA publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        byte[] canonical;
        string? encoded;
        try
        {
            using var document = StrictJson.ParseCommand(signedJson);
            if (!document.RootElement.TryGetProperty(SignatureProperty, out var signature) ||
                signature.ValueKind != JsonValueKind.String)
                return false;
            encoded = signature.GetString();
            canonical = Write(document.RootElement, SignatureProperty);
        }
        catch (JsonException) { return false; }
        if (encoded is null || !AgentV3Trust.TryBase64Url(encoded, out var bytes)) return false;
        try
        {
            return publicKey.VerifyData(canonical, bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (CryptographicException) { return false; }
    }

    private static byte[] Write(JsonElement root, string? skipTopLevel)
    {
        var output = new MemoryStream();
        WriteObject(output, root, skipTopLevel);
        return output.ToArray();
    }

    private static void WriteValue(MemoryStream output, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object: WriteObject(output, value, null); break;
            case JsonValueKind.Array:
                output.WriteByte((byte)'[');
                var first = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!first) output.WriteByte((byte)',');
                    first = false;
                    WriteValue(output, item);
                }
                output.WriteByte((byte)']');
                break;
            case JsonValueKind.String: WriteString(output, value.GetString()!); break;
            // StrictJson admits only integers within ±(2^53 − 1), so the value is exact; "-0"
            // becomes "0" as in JCS.
            case JsonValueKind.Number: WriteAscii(output, value.GetInt64().ToString(CultureInfo.InvariantCulture)); break;
            case JsonValueKind.True: WriteAscii(output, "true"); break;
            case JsonValueKind.False: WriteAscii(output, "false"); break;
            case JsonValueKind.Null: WriteAscii(output, "null"); break;
            default: throw new JsonException("Unsupported JSON value.");
        }
    }

    private static void WriteObject(MemoryStream output, JsonElement value, string? skip)
    {
        output.WriteByte((byte)'{');
        var first = true;
        foreach (var property in value.EnumerateObject()
                     .Where(item => skip is null || !string.Equals(item.Name, skip, StringComparison.Ordinal))
                     .OrderBy(item => item.Name, StringComparer.Ordinal))
        {
            if (!first) output.WriteByte((byte)',');
            first = false;
            WriteString(output, property.Name);
            output.WriteByte((byte)':');
            WriteValue(output, property.Value);
        }
        output.WriteByte((byte)'}');
    }

    private static void WriteString(MemoryStream output, string value)
    {
        var text = new StringBuilder(value.Length + 2).Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\b': text.Append("\\b"); break;
                case '\t': text.Append("\\t"); break;
                case '\n': text.Append("\\n"); break;
                case '\f': text.Append("\\f"); break;
                case '\r': text.Append("\\r"); break;
                case < ' ': text.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: text.Append(character); break;
            }
        }
        text.Append('"');
        // StrictJson has already refused unpaired surrogates, so this encoding cannot fail.
        output.Write(Encoding.UTF8.GetBytes(text.ToString()));
    }

    private static void WriteAscii(MemoryStream output, string value) => output.Write(Encoding.ASCII.GetBytes(value));
}
