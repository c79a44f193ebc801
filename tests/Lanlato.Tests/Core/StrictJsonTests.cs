/*
 * Feeds byte sequences that break the strict command format to StrictJson.ParseCommand and expects
 * a JsonException for each one. The cases cover encoding, root shape, trailing data, nesting
 * depth, names, numbers and size. A final test pins the accepted edges and the limit argument of
 * ParseObject.
 */
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Tests.Core;

public sealed class StrictJsonTests
{
    public static TheoryData<string, byte[]> Refused() => new()
    {
        { "empty", [] },
        { "byte order mark", [0xEF, 0xBB, 0xBF, .. "{}"u8] },
        { "invalid UTF-8", [.. "{\"a\":\""u8, 0xC3, 0x28, .. "\"}"u8] },
        { "array root", "[1]"u8.ToArray() },
        { "duplicate name", "{\"a\":1,\"a\":2}"u8.ToArray() },
        { "nested duplicate name", "{\"o\":{\"b\":1,\"b\":1}}"u8.ToArray() },
        { "non-ASCII name", "{\"é\":1}"u8.ToArray() },
        { "fraction", "{\"a\":1.0}"u8.ToArray() },
        { "integer above 2^53-1", "{\"a\":9007199254740992}"u8.ToArray() },
        { "integer below -(2^53-1)", "{\"a\":-9007199254740992}"u8.ToArray() },
        { "unpaired surrogate", "{\"a\":\"\\ud800\"}"u8.ToArray() },
        { "trailing content", "{\"a\":1} {}"u8.ToArray() },
        { "depth over 16", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("{\"a\":", 17)) + "1" + new string('}', 17)) },
        { "over the byte limit", Encoding.ASCII.GetBytes("{\"a\":\"" + new string('x', StrictJson.CommandByteLimit) + "\"}") },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void RefusesWhatIsNotStrictIJson(string reason, byte[] input)
    {
        Assert.NotNull(reason);
        // Dispose runs only if parsing wrongly succeeds. ThrowsAny also accepts subclasses of
        // JsonException.
        Assert.ThrowsAny<JsonException>(() => StrictJson.ParseCommand(input).Dispose());
    }

    [Fact]
    public void AcceptsTheStrictDomain()
    {
        // Checks three accepted edges. The integer 2^53−1 is the largest allowed, non-ASCII text
        // is fine inside a value, and the name "a" may repeat in a nested object.
        using var document = StrictJson.ParseCommand("{\"a\":9007199254740991,\"b\":[-1,\"é\",null,true],\"c\":{\"a\":1}}"u8);
        Assert.Equal(9007199254740991, document.RootElement.GetProperty("a").GetInt64());
        // An out-of-range limit is refused as an argument error, not as JSON.
        Assert.Throws<ArgumentOutOfRangeException>(() => StrictJson.ParseObject("{}"u8, 131_073));
    }
}
