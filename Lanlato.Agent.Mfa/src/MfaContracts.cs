/*
 * Seals a TOTP secret into an envelope. AES-256-GCM encrypts it under a fresh data key, with a
 * fixed JSON form of the metadata as associated data, and RSA-OAEP-SHA256 under a 3072-bit key
 * wraps that data key. Decrypt checks each decoded field's size before reversing these steps, and
 * any change to the metadata or a field makes it throw. ServerClockTrust separately keeps the
 * latest server time sample and reports whether it is still fresh.
 */
using System;using System.IO;using System.Security.Cryptography;
namespace Lanlato.Agent.Mfa;public sealed record MfaSecretMetadata(string KeyId,string SubjectSid,Guid TenantId,Guid ServerId,Guid AgentId,long AgentEpoch,long SecretVersion,string Purpose,DateTimeOffset ExpiresAt);
public sealed record MfaSecretEnvelope(MfaSecretMetadata Metadata,string Nonce,string Tag,string WrappedDek,string Ciphertext);
public static class MfaSecretCryptography
{
const int MinimumCiphertextBytes=1;const int MaximumCiphertextBytes=4096;
public static MfaSecretEnvelope Encrypt(MfaSecretMetadata metadata,ReadOnlySpan<byte> plaintext,System.Security.Cryptography.RSA wrappingKey)
{
Validate(metadata,plaintext.Length);if(wrappingKey.KeySize!=3072)throw new System.Security.Cryptography.CryptographicException("MFA wrapping key must be RSA-3072.");
// Each call draws its own 32-byte key and 12-byte nonce, and the canonical metadata bytes are
// bound to the tag.
byte[] dek=RandomNumberGenerator.GetBytes(32),nonce=RandomNumberGenerator.GetBytes(12),tag=new byte[16],cipher=new byte[plaintext.Length],metadataBytes=CanonicalMetadata(metadata);
// A 3072-bit key gives a 384-byte wrapped key, the exact size Decrypt demands. The data key and
// metadata bytes are zeroed even when encryption or wrapping throws.
try{byte[] wrapped;using(var aes=new AesGcm(dek,16))aes.Encrypt(nonce,plaintext,cipher,tag,metadataBytes);wrapped=wrappingKey.Encrypt(dek,RSAEncryptionPadding.OaepSHA256);return new(metadata,Convert.ToBase64String(nonce),Convert.ToBase64String(tag), Convert.ToBase64String(wrapped),Convert.ToBase64String(cipher));}finally{ClearDataOnly(dek);ClearDataOnly(metadataBytes);}}
/// <summary>
/// Validate's default length of 1 skips the plaintext check here. On failure the partial plaintext
/// is zeroed before rethrowing. On success the returned buffer is left to the caller to clear.
/// </summary>
public static byte[] Decrypt(MfaSecretEnvelope envelope,System.Security.Cryptography.RSA wrappingKey){Validate(envelope.Metadata);if(wrappingKey.KeySize!=3072)throw new System.Security.Cryptography.CryptographicException("MFA wrapping key must be RSA-3072.");byte[] n=Decode(envelope.Nonce,12,12),t=Decode(envelope.Tag,16,16),w=Decode(envelope.WrappedDek,384,384),c=Decode(envelope.Ciphertext,MinimumCiphertextBytes,MaximumCiphertextBytes),aad=CanonicalMetadata(envelope.Metadata),dek=null,p=new byte[c.Length];try{dek=wrappingKey.Decrypt(w,RSAEncryptionPadding.OaepSHA256);if(dek.Length!=32)throw new System.Security.Cryptography.CryptographicException("Invalid MFA data key.");using(var aes=new AesGcm(dek,16))aes.Decrypt(n,c,t,p,aad);return p;}catch{ClearDataOnly(p);throw;}finally{if(dek!=null)ClearDataOnly(dek);ClearDataOnly(aad);ClearDataOnly(c);ClearDataOnly(w);}}
/// <summary>
/// Keys go in a fixed alphabetical order and the expiry as UTC round-trip text, so both sides build
/// identical associated data. Changing a key, the order or the format breaks existing envelopes.
/// </summary>
internal static byte[] CanonicalMetadata(MfaSecretMetadata value){using var stream=new MemoryStream();using(var j=new System.Text.Json.Utf8JsonWriter(stream,new(){Indented=false,Encoder= System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping})){j.WriteStartObject();j.WriteNumber("agent_epoch",value.AgentEpoch);j.WriteString("agent_id",value.AgentId);j.WriteString("expires_at",value.ExpiresAt.ToUniversalTime().ToString("O"));j.WriteString("key_id",value.KeyId);j.WriteString("purpose",value.Purpose);j.WriteNumber("secret_version",value.SecretVersion);j.WriteString("server_id",value.ServerId);j.WriteString("subject_sid",value.SubjectSid);j.WriteString("tenant_id",value.TenantId);j.WriteEndObject();}return stream.ToArray();}
/// <summary>
/// Text over 8192 characters is refused before decoding. Bad Base64 surfaces as a cryptographic
/// failure.
/// </summary>
static byte[] Decode(string value,int minimum,int maximum){byte[] b;if(value.Length>8192)throw new System.Security.Cryptography.CryptographicException("MFA envelope field is oversized.");try{b=Convert.FromBase64String(value);}catch(FormatException x){throw new System.Security.Cryptography.CryptographicException("Invalid MFA envelope encoding.",x);}if(b.Length<minimum||b.Length>maximum){CryptographicOperations.ZeroMemory(b.AsSpan());throw new System.Security.Cryptography.CryptographicException("Invalid MFA envelope field length.");}return b;}
static void Validate(MfaSecretMetadata value,int plaintextLength=1){if(value.KeyId.Length<1||value.KeyId.Length>128||value.SubjectSid.Length<5||value.SubjectSid.Length>184||!value.SubjectSid.StartsWith("S-1-",StringComparison.Ordinal)||value.TenantId==Guid.Empty||value.ServerId==Guid.Empty||value.AgentId==Guid.Empty||value.AgentEpoch<1||value.SecretVersion<1||value.Purpose!="totp"||plaintextLength<1||plaintextLength>4096)throw new System.ArgumentException("Invalid MFA secret metadata.");}
static void ClearDataOnly(byte[] value){if(value.Length!=0)CryptographicOperations.ZeroMemory(value.AsSpan());}
}
/// <summary>
/// A sample needs zero offsets, an observation at most 5 seconds ahead of now and 2 minutes old,
/// and clocks within 2 minutes. One observed before the stored sample is refused; an equal time
/// replaces it.
/// </summary>
public sealed class ServerClockTrust{const int Uncertainty=5;readonly object gate=new();DateTimeOffset? serverTime;DateTimeOffset? observedAt;public bool Update(DateTimeOffset serverUtc,DateTimeOffset observedUtc,DateTimeOffset nowUtc){if(!ValidUtc(serverUtc)||!ValidUtc(observedUtc)||!ValidUtc(nowUtc)||observedUtc>nowUtc.AddSeconds(Uncertainty)||nowUtc-observedUtc>TimeSpan.FromMinutes(2)||(observedUtc-serverUtc).Duration()>TimeSpan.FromMinutes(2))return false;lock(gate){if(observedAt.HasValue&&observedUtc<observedAt)return false;serverTime=serverUtc;observedAt=observedUtc;return true;}}
/// <summary>
/// The freshness checks are repeated against now, so trust lapses: a sample observed at 12:00:00 is
/// untrusted at 12:02:01.
/// </summary>
public bool IsTrusted(DateTimeOffset nowUtc){if(!ValidUtc(nowUtc))return false;lock(gate)return serverTime is DateTimeOffset s&&observedAt is DateTimeOffset o&&!(o>nowUtc.AddSeconds(Uncertainty))&&!(nowUtc-o>TimeSpan.FromMinutes(2))&&(o-s).Duration()<=TimeSpan.FromMinutes(2);}
static bool ValidUtc(DateTimeOffset value)=>value.Offset==TimeSpan.Zero;
}
public enum MfaWireRequestKind{Begin=0,Verify=1,Consume=2}
public enum MfaProcessingDiagnostic{None,PolicyUnavailable,BeginAccepted,BeginDenied,VerifyBindingDenied,VerifyFactorDenied,VerifyRateLimited,VerifyAllowed,ConsumeDenied,ConsumeAllowed,ActivationInactive}public enum MfaDecisionKind{Challenge,Allow,Deny,RateLimited,PolicyExpired,Unavailable}public enum MfaOutageMode{FailClosed,BoundedFailOpen}public enum MfaScenario{RdpLogon,RdpUnlock}
public enum MfaBeginDenial{None,SubjectMissing,BootMismatch,SessionMismatch,ScenarioMissing,SubjectOutsidePolicy,ScenarioOutsidePolicy,SubjectEnvelopeMissing}
