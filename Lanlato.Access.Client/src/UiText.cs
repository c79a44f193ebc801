using System.Globalization;
using System.Text.Json;

namespace Lanlato.Access.Client;

/// <summary>
/// The client's English texts, keyed by name, from the embedded UiText.json. A key missing from
/// the file throws KeyNotFoundException rather than showing an empty line.
/// </summary>
internal static class UiText
{
    private static readonly Lazy<Dictionary<string, string>> Texts = new(() =>
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("Lanlato.Access.Client.UiText.json")
            ?? throw new InvalidOperationException("Lanlato Access texts are missing.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidOperationException("Lanlato Access texts are missing.");
    });

    internal static string Get(string key) => Texts.Value[key];

    internal static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Failures carry their own text: the client throws with UiText messages, and library errors
    /// read plainly enough to show as they are.
    /// </summary>
    internal static string DescribeFailure(Exception error) => error.Message;
}
