/*
 * Verifies a JSON trust bundle of command-signing keys against two to four pinned RSA roots, and
 * declares records for enrollment and component status. Verify imports the root keys, parses the
 * bundle, checks schema, version and validity window, then checks root signatures over the bundle
 * without its root_signatures field before accepting the command keys. The root keys are disposed
 * in the finally block whether verification succeeds or throws.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

public sealed record AgentV3PinnedRoot(string RootId,string PublicKeySpki);
public sealed record AgentV3TrustedCommandKey(string KeyId,string PublicKeySpki);
public sealed record AgentV3VerifiedTrustBundle(long BundleVersion,DateTimeOffset ValidUntil,AgentV3TrustedCommandKey[] CommandKeys);
public static class AgentV3Trust
{
    public static AgentV3VerifiedTrustBundle Verify(ReadOnlySpan<byte> raw,IReadOnlyCollection<AgentV3PinnedRoot> pinned,DateTimeOffset now)
    {
        if(pinned.Count<2||pinned.Count>4)throw new InvalidDataException("Two to four trust roots are required.");
        // Root ids are matched by exact ordinal text, so ids differing only in case count as
        // different roots.
        var roots=new Dictionary<string,System.Security.Cryptography.RSA>(StringComparer.Ordinal);
        try
        {
            foreach(var r in pinned)
            {
                if(r.RootId.Length<1||r.RootId.Length>64||roots.ContainsKey(r.RootId))throw new InvalidDataException("Trust root id rejected.");
                var key=System.Security.Cryptography.RSA.Create();
                // Only 3072-bit keys are accepted. Any import or size failure disposes the
                // half-built key and becomes an InvalidDataException.
                try{key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(r.PublicKeySpki),out var read);if(read<1||key.KeySize!=3072)throw new System.Security.Cryptography.CryptographicException();}catch{key.Dispose();throw new InvalidDataException("Trust root key rejected.");}
                roots.Add(r.RootId,key);
            }
            using var doc=StrictJson.ParseObject(raw,65536);var root=doc.RootElement;RequireExact(root,"schema_version","bundle_version","command_keys","issued_at","valid_until","root_signatures");
            if(root.GetProperty("schema_version").GetInt32()!=1)throw new InvalidDataException("Trust schema rejected.");
            var version=root.GetProperty("bundle_version").GetInt64();if(version<1)throw new InvalidDataException("Trust version rejected.");
            // issued_at may be at most 5 minutes ahead of now, to allow clock skew. valid_until
            // must be in the future and within 400 days of issued_at, so a bundle issued now with
            // valid_until 401 days later is rejected.
            var issued=root.GetProperty("issued_at").GetDateTimeOffset();var until=root.GetProperty("valid_until").GetDateTimeOffset();if(issued>now.AddMinutes(5)||until<=now||until>issued.AddDays(400))throw new InvalidDataException("Trust validity rejected.");
            // The manifest leaves out the signature array, so each signature covers every other
            // field but no other signature.
            var manifest=CommandSignature.CanonicalizeWithout(raw,"root_signatures",65536);var signatureRoots=new HashSet<string>(StringComparer.Ordinal);
            // Each root may sign once, and only with PS256. An unknown id, a repeated id or a
            // different algorithm fails the whole bundle. A 3072-bit RSA signature is exactly 384
            // bytes.
            foreach(var s in root.GetProperty("root_signatures").EnumerateArray()){RequireExact(s,"root_id","alg","signature");var id=s.GetProperty("root_id").GetString()??"";if(!roots.TryGetValue(id,out var rootKey)||!signatureRoots.Add(id)||s.GetProperty("alg").GetString()!="PS256")throw new InvalidDataException("Trust signature authority rejected.");var signatureText=s.GetProperty("signature").GetString()??"";if(!TryBase64Url(signatureText,out var signature)||signature.Length!=384||!rootKey.VerifyData(manifest,signature,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pss))throw new InvalidDataException("Trust signature rejected.");}
            // Repeats already threw, so this count is of distinct pinned roots.
            if(signatureRoots.Count<2)throw new InvalidDataException("Dual-root trust is required.");
            var keys=new List<AgentV3TrustedCommandKey>();
            // Each command key is imported only to check that it is a 3072-bit key, then disposed.
            // The bundle keeps the original SPKI text.
            foreach(var item in root.GetProperty("command_keys").EnumerateArray()){RequireExact(item,"key_id","purpose","alg","status","public_key_spki");var id=item.GetProperty("key_id").GetString()??"";if(id.Length<1||id.Length>64||item.GetProperty("purpose").GetString()!="command"||item.GetProperty("alg").GetString()!="PS256"||item.GetProperty("status").GetString()!="active")throw new InvalidDataException("Command trust key rejected.");var spki=item.GetProperty("public_key_spki").GetString()??"";using var key=System.Security.Cryptography.RSA.Create();try{key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki),out var read);if(read<1||key.KeySize!=3072)throw new System.Security.Cryptography.CryptographicException();}catch{throw new InvalidDataException("Command trust key rejected.");}if(keys.Any(x=>x.KeyId==id))throw new InvalidDataException("Duplicate command key rejected.");keys.Add(new(id,spki));}
            if(keys.Count<1||keys.Count>4)throw new InvalidDataException("Active command key count rejected.");
            return new(version,until,keys.ToArray());
        }
        finally{foreach(var r in roots.Values)r.Dispose();}
    }
    /// <summary>
    /// Property names are compared as sorted ordinal lists, so a missing, extra or renamed property
    /// fails, and property order does not matter.
    /// </summary>
    static void RequireExact(JsonElement value,params string[] names){if(value.ValueKind!=JsonValueKind.Object||!value.EnumerateObject().Select(x=>x.Name).Order(StringComparer.Ordinal).SequenceEqual(names.Order(StringComparer.Ordinal),StringComparer.Ordinal))throw new InvalidDataException("Trust object shape rejected.");}
    /// <summary>
    /// Unpadded base64url of 384 bytes is exactly 512 characters (512 / 4 × 3 = 384), so no padding
    /// needs to be restored before decoding.
    /// </summary>
    internal static bool TryBase64Url(string encoded,out byte[] bytes){bytes=[];if(encoded.Length!=512||encoded.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'))return false;try{bytes=Convert.FromBase64String(encoded.Replace('-','+').Replace('_','/'));return true;}catch(FormatException){return false;}}
}
public sealed record AgentV3EnrollmentRequest(string InstallKey,Guid InstallationId,string Hostname,string Version,string OsVersion,string DeviceClass,string[] LocalIps);
public sealed record AgentV3Component(string Name,string State,DateTimeOffset? ProgressAt,string ErrorCode);
