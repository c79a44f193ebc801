/*
 * Parses a dot-separated invitation token into its organization, user, invitation id and secret,
 * and formats a device fingerprint as a grouped code. The constructor is private, so instances
 * come only from TryParse after every check passes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;

namespace Lanlato.Access.Core;


public sealed class AccessConnectionInvitation
{
    private AccessConnectionInvitation(long organizationId, long userId, Guid invitationId, string secret)
    {
        OrganizationId = organizationId; UserId = userId; InvitationId = invitationId; Secret = secret;
    }

    public long OrganizationId { get; }
    public long UserId { get; }
    public Guid InvitationId { get; }
    public string Secret { get; }

    /// <summary>
    /// Accepts LANLATO1.&lt;org&gt;.&lt;user&gt;.&lt;guid&gt;.&lt;secret&gt;, at most 128 characters
    /// after trimming. The ids must be positive and digits only, the GUID must be hyphenated and
    /// non-empty, and the secret must be 43 letters, digits, '-' or '_'.
    /// </summary>
    public static bool TryParse(string text, [NotNullWhen(true)] out AccessConnectionInvitation? invitation)
    {
        invitation = null;
        var value = text.Trim();
        // The length cap runs before splitting, so oversized input is rejected without allocating
        // the parts array.
        if (value.Length > 128) return false;
        var parts = value.Split('.');
        // NumberStyles.None rejects signs, whitespace and separators, and values past
        // long.MaxValue make TryParse fail, so overflow returns false.
        if (parts.Length != 5 || parts[0] != "LANLATO1" ||
            !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var organization) ||
            !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var user) ||
            organization < 1 || user < 1 || !Guid.TryParseExact(parts[3], "D", out var id) || id == Guid.Empty ||
            parts[4].Length != 43 || parts[4].Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')) return false;
        invitation = new(organization, user, id, parts[4]);
        return true;
    }

    public static string FormatDeviceCode(string fingerprint)
    {
        // Throws if the fingerprint is shorter than 16 characters; for example,
        // "abcdef0123456789..." becomes "ABCD-EF01-2345-6789".
        var code = fingerprint[..16].ToUpperInvariant();
        return $"{code[..4]}-{code[4..8]}-{code[8..12]}-{code[12..16]}";
    }
}
