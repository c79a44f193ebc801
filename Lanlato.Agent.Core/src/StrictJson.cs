/*
 * Checks JSON bytes against a strict profile before returning a JsonDocument. The profile requires
 * a size limit, no BOM, well-formed UTF-8, an object at the root and depth at most 16. Property
 * names must be ASCII and unique within each object, strings must re-encode as UTF-8, and numbers
 * must be integers within ±(2^53−1). A forward-only Utf8JsonReader pass enforces these rules, and
 * the input is parsed into the returned document only if that pass finishes.
 */
using System.Text;
using System.Text.Json;
namespace Lanlato.Agent.Core;
public static class StrictJson
{
    public const int CommandByteLimit=65536;
    private static readonly UTF8Encoding Utf8=new(false,true);
    /// <summary>
    /// This is 2^53−1, the largest integer a double holds exactly, so 9007199254740992 is rejected.
    /// </summary>
    private const long MaxInteger=9_007_199_254_740_991;
    public static JsonDocument ParseCommand(ReadOnlySpan<byte> input) => ParseObject(input, CommandByteLimit);
    public static JsonDocument ParseObject(ReadOnlySpan<byte> input,int byteLimit)
    {
        // Caller limits must lie between 1 and 131072 bytes; commands use 65536.
        if(byteLimit is<1 or>131_072)throw new ArgumentOutOfRangeException(nameof(byteLimit));
        if(input.Length==0||input.Length>byteLimit)throw new JsonException("Command size outside limits.");
        input=input.ToArray();
        if(input.StartsWith(new byte[]{0xEF,0xBB,0xBF}))throw new JsonException("UTF-8 BOM is prohibited.");
        // The encoding was built with throwOnInvalidBytes, so a malformed byte sequence throws
        // instead of being replaced.
        try{Utf8.GetCharCount(input);}catch(DecoderFallbackException exception){throw new JsonException("Invalid UTF-8.",exception);}
        var reader=new Utf8JsonReader(input,new JsonReaderOptions{MaxDepth=16});var stack=new Stack<HashSet<string>>();var root=true;
        while(reader.Read())
        {
            // Only the first token is tested, because root is cleared right after it.
            if(root&&reader.TokenType!=JsonTokenType.StartObject)throw new JsonException("Root must be an object.");root=false;
            switch(reader.TokenType)
            {
                // Each object gets its own name set, so the same key may appear in sibling or
                // nested objects. Arrays push no set.
                case JsonTokenType.StartObject:stack.Push(new(StringComparer.Ordinal));break;
                case JsonTokenType.EndObject:stack.Pop();break;
                case JsonTokenType.PropertyName:var name=ReadString(ref reader);if(name.Any(c=>c>127)||!stack.Peek().Add(name))throw new JsonException("Non-ASCII or duplicate property name.");break;
                case JsonTokenType.String:ReadString(ref reader);break;
                case JsonTokenType.Number:
                    // Rejects '.', 'e', 'E' and '+', so 1.0 and 1e3 fail even though their values
                    // are integral.
                    foreach(byte character in reader.ValueSpan)if(character is not((>=(byte)'0'and<=(byte)'9')or(byte)'-'))throw new JsonException("Only integer number syntax is permitted.");
                    if(!reader.TryGetInt64(out var value)||value is< -MaxInteger or>MaxInteger)throw new JsonException("Integer exceeds interoperable range.");
                    break;
            }
        }
        // Uses the same depth limit as the reader pass, so the two parses agree.
        return JsonDocument.Parse(input.ToArray(),new JsonDocumentOptions{MaxDepth=16});
    }
    private static string ReadString(ref Utf8JsonReader reader)
    {
        try{var value=reader.GetString()!;Utf8.GetByteCount(value);return value;}
        catch(Exception exception)when(exception is InvalidOperationException or EncoderFallbackException){throw new JsonException("Invalid Unicode string.",exception);}
    }
}
