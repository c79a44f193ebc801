/*
 * Creates PKCE verifier and challenge pairs, where the challenge is the Base64Url-encoded SHA-256
 * hash of the verifier's ASCII bytes.
 */
namespace Lanlato.Access.Core;

public sealed record PkceSession(string Verifier, string Challenge)
{
    public static PkceSession Create()
    {
        var verifier = Base64Url.RandomToken32();
        return new PkceSession(verifier, ChallengeFor(verifier));
    }

    public static string ChallengeFor(string verifier)
    {
        // Accepts only 43 to 128 characters drawn from ASCII letters, digits, '-', '.', '_' and
        // '~', so ASCII encoding below is lossless.
        if (verifier.Length is < 43 or > 128
            || verifier.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_' or '~')))
        {
            throw new FormatException("Invalid PKCE verifier.");
        }

        return Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
    }
}
