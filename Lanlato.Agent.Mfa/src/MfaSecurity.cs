/*
 * Checks six-digit time-based codes derived with HMAC-SHA1 from a 20-byte secret over 30-second
 * steps. TryVerify tries the current, previous and next step, skipping counters at or below
 * lastAcceptedCounter. It compares the codes in constant time and reports the matched counter, or
 * -1. Passing that counter back stops a code from being reused.
 */
using System;using System.Buffers.Binary;using System.Security.Cryptography;
namespace Lanlato.Agent.Mfa;public static class TotpVerifier
{public const int SecretBytes=20,Digits=6,StepSeconds=30;public static bool TryVerify(ReadOnlySpan<byte> secret,ReadOnlySpan<char> code,DateTimeOffset now,long lastAcceptedCounter,out long acceptedCounter){acceptedCounter=-1;if(secret.Length!=SecretBytes||code.Length!=Digits||MemoryExtensions.ContainsAnyExceptInRange(code,'0','9'))return false;Span<byte> supplied=stackalloc byte[Digits];for(int i=0;i<code.Length;i++)supplied[i]=(byte)code[i];long current=now.ToUnixTimeSeconds()/StepSeconds;foreach(var c in new[]{current,current-1,current+1}){if(c<0||c<=lastAcceptedCounter)continue;Span<byte> expected=stackalloc byte[Digits];WriteCode(secret,c,expected);bool ok=CryptographicOperations.FixedTimeEquals(supplied,expected);CryptographicOperations.ZeroMemory(expected);if(ok){acceptedCounter=c;CryptographicOperations.ZeroMemory(supplied);return true;}}CryptographicOperations.ZeroMemory(supplied);return false;}
/// <summary>
/// Throws for a secret that is not 20 bytes or for a negative counter.
/// </summary>
public static string GenerateForTest(ReadOnlySpan<byte> secret,long counter){if(secret.Length!=SecretBytes||counter<0)throw new ArgumentOutOfRangeException();Span<byte> output=stackalloc byte[Digits];WriteCode(secret,counter,output);return System.Text.Encoding.ASCII.GetString(output);}
/// <summary>
/// The last MAC byte's low four bits pick an offset of 0 to 15, so reads end by index 18. The
/// 31-bit value's last six digits are written right to left, keeping leading zeros.
/// </summary>
static void WriteCode(ReadOnlySpan<byte> secret,long counter,Span<byte> output){Span<byte> movingFactor=stackalloc byte[8],mac=stackalloc byte[SecretBytes];BinaryPrimitives.WriteInt64BigEndian(movingFactor,counter);HMACSHA1.HashData(secret,movingFactor,mac);int offset=mac[^1]&0x0F;int binary=((mac[offset]&0x7F)<<24)|(mac[offset+1]<<16)|(mac[offset+2]<<8)|mac[offset+3];for(int i=output.Length-1;i>=0;i--){output[i]=(byte)('0'+binary%10);binary/=10;}CryptographicOperations.ZeroMemory(movingFactor);CryptographicOperations.ZeroMemory(mac);}
}
