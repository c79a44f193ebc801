/*
 * Checks client-side rules. The text table must match its callers exactly, and personal and setup
 * display names must refuse control and direction characters. The state store must delete only an
 * exact record, setup enrollment must be bound to one installation ID, and the host service
 * permission file must round-trip. The first test reads the client's source files from disk,
 * relative to this file's compile-time path, and scans them for text lookups.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanlato.Access.Client;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Tests.Client;

/// <summary>
/// The client is a Windows Forms program; its portable files are compiled into this project.
/// </summary>
public sealed class AccessClientTests
{
    /// <summary>
    /// CallerFilePath supplies this source file's path at build time. Going up three folders from
    /// its Client folder reaches the repository root, and the client's src folder sits under it.
    /// </summary>
    private static string ClientSource([CallerFilePath] string path = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", "..", "..", "Lanlato.Access.Client", "src"));

    [Fact]
    public void EveryTextTheClientNamesIsShippedWithTheArgumentsItsCallersPass()
    {
        var named = new HashSet<string>();
        foreach (var file in Directory.GetFiles(ClientSource(), "*.cs"))
        {
            var source = File.ReadAllText(file);
            // Each match ends just after the opening parenthesis, so the scan below starts at
            // depth 1.
            foreach (Match call in Regex.Matches(source, @"UiText\.(Get|Format)\("))
            {
                // The arguments run to the matching parenthesis; string literals are skipped whole.
                int start = call.Index + call.Length, end = start, depth = 1, commas = 0;
                // Commas are counted only at depth 1, so a nested call's arguments are not
                // counted. UiText.Format("Key", a, f(b, c)) gives 2. The loop stops one past the
                // closing parenthesis.
                for (; depth > 0; end++)
                {
                    // Skips to the closing quote of a string literal, stepping over any escaped
                    // character, so brackets and commas inside strings are ignored.
                    if (source[end] == '"') while (source[++end] != '"') if (source[end] == '\\') end++;
                    if (source[end] is '(' or '[' or '{') depth++;
                    else if (source[end] is ')' or ']' or '}') depth--;
                    else if (source[end] == ',' && depth == 1) commas++;
                }
                // Every quoted word inside the arguments is taken as a key.
                var keys = Regex.Matches(source[start..end], "\"(\\w+)\"").Select(key => key.Groups[1].Value).ToArray();
                if (call.Groups[1].Value == "Format")
                {
                    // For Format only the first literal is the key. Its highest placeholder index
                    // plus one must equal the comma count: "{0} of {1}" needs two arguments after
                    // the key, and text with no placeholders needs none.
                    keys = keys[..1];
                    var placeholders = Regex.Matches(UiText.Get(keys[0]), @"\{(\d+)").Select(index => int.Parse(index.Groups[1].Value));
                    Assert.True(placeholders.DefaultIfEmpty(-1).Max() + 1 == commas, keys[0]);
                }
                named.UnionWith(keys);
            }
            // Status and step keys are chosen in a switch before they reach UiText.Get.
            named.UnionWith(Regex.Matches(source, "\"((?:Status|Step)[A-Z]\\w*)\"").Select(key => key.Groups[1].Value));
        }
        // Every key found in the source must resolve to non-empty text.
        foreach (var key in named) Assert.False(string.IsNullOrEmpty(UiText.Get(key)), key);
        // Nothing is shipped that no caller names, so the scan above missed no call.
        var shipped = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(ClientSource(), "UiText.json")))!;
        // Comparing both sorted lists also shows that the table ships no key that no caller names.
        Assert.Equal(shipped.Keys.Order(), named.Order());
    }

    [Theory]
    [InlineData("Build 7", true)]
    [InlineData("", true)] // clears the personal name
    [InlineData("Build\u202E7", false)] // right-to-left override
    [InlineData("Build\u20667", false)] // isolate
    [InlineData("Build\n7", false)]
    public void PersonalNamesRefuseControlAndDirectionCharacters(string name, bool valid) =>
        Assert.Equal(valid, PersonalServerNames.IsValid(name));

    [Fact]
    public void StateStoreDeletesOnlyTheRecordItWasGiven()
    {
        // The state file sits in a folder that does not yet exist, so both loading a missing file
        // and creating the folder on save are exercised.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.json");
        var store = new AccessClientStateStore(path);
        Assert.Null(store.Load());
        var state = new AccessClientState(2, Guid.NewGuid(), Guid.NewGuid(), new string('a', 64), "redeem_prepared", DateTimeOffset.UtcNow, 1, 2);
        store.Save(state);
        Assert.Equal(state, store.Load());
        try
        {
            // A record differing only in Status is refused, and the saved record stays.
            Assert.Throws<InvalidOperationException>(() => store.DeleteExact(state with { Status = "pending_approval" }));
            store.DeleteExact(state);
            Assert.Null(store.Load());
            // A malformed file is reported as invalid data, not as a missing record.
            File.WriteAllText(path, "{");
            Assert.Throws<InvalidDataException>(() => store.Load());
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void SetupEnrollmentLocksTheNameOfThisInstallation()
    {
        var id = Guid.NewGuid();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        // A missing enrollment file yields null rather than an error.
        Assert.Null(AccessClientSetupEnrollment.Load(path, id));
        File.WriteAllText(path, $$"""{"SchemaVersion":1,"InstallationId":"{{id}}","DisplayName":"PC-17"}""");
        try { Assert.Equal("PC-17", AccessClientSetupEnrollment.Load(path, id)!.DisplayName); }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// The cases, in order, are the wrong schema version, another installation's ID, a leading
    /// space, a right-to-left override, a missing name, an extra property and a duplicated
    /// property.
    /// </summary>
    [Theory]
    [InlineData("""{"SchemaVersion":2,"InstallationId":"{id}","DisplayName":"PC-17"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{other}","DisplayName":"PC-17"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{id}","DisplayName":" PC-17"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{id}","DisplayName":"PC\u202E17"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{id}"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{id}","DisplayName":"PC-17","Code":"x"}""")]
    [InlineData("""{"SchemaVersion":1,"InstallationId":"{id}","DisplayName":"PC-17","DisplayName":"PC-18"}""")]
    public void SetupEnrollmentRefusesARecordNotMadeForThisInstallation(string record)
    {
        var id = Guid.NewGuid();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, record.Replace("{id}", id.ToString()).Replace("{other}", Guid.NewGuid().ToString()));
        try { Assert.Throws<InvalidDataException>(() => AccessClientSetupEnrollment.Load(path, id)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task TheAdminWindowsSaveReplacesTheHostServiceChoiceAndARefusedWinRmConsentIsNotPermitted()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "access-host-services.json");
        try
        {
            // The folder is created by the first save; the second replaces the record.
            await AccessHostServicePermissionFile.WriteAsync(new(true, true), path);
            await AccessHostServicePermissionFile.WriteAsync(new(true, false), path);
            var saved = AccessHostServicePermissions.Parse(File.ReadAllBytes(path));
            Assert.Equal(new AccessHostServicePermissions(true, false), saved);
            // A single file shows that the replacement left no second file behind.
            Assert.Single(Directory.GetFiles(folder));
            // WinRmHttpsAllowed false gives NotPermitted even though both other inputs are true.
            Assert.Equal(AccessHostWinRmStatus.NotPermitted, AccessHostWinRmDiagnostics.Evaluate(saved.WinRmHttpsAllowed, true, true));
        }
        finally { Directory.Delete(folder, true); }
    }
}
