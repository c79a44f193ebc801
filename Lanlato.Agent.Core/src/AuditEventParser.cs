/*
 * Turns one Windows Security event rendered as XML into an AuditFailure record, and throws
 * InvalidDataException when the input breaks fixed limits on size, nesting or shape. Parse loads
 * the XML with DTDs prohibited, requires exactly one of each System child it reads, and collects
 * EventData fields by name. Event IDs 4778 and 4779 are treated as session events and read
 * account, client and logon-ID fields under different names than logon events. Optional provenance
 * values that are malformed become null instead of failing the event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
namespace Lanlato.Agent.Core;

/// <summary>
/// Parse never sets NlaFlow, so it stays null. The four JsonIgnore properties are left out of
/// serialized JSON when they are null.
/// </summary>
public sealed record AuditFailure(
    string Provider,
    string Channel,
    string Computer,
    long RecordId,
    DateTimeOffset SourceUtc,
    int EventId,
    int LogonType,
    string SourceIp,
    uint Status,
    uint SubStatus,
    string XmlSha256,
    NlaFlowEvidence? NlaFlow = null,
    string? Username = null,
    int SourcePort = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SessionName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SessionLogonId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SourceHost = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProcessName = null);

public static class AuditEventParser
{
    public const string Version = "rdp-xml-1";
    public const string SecurityProvider = "Microsoft-Windows-Security-Auditing";
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
    /// <summary>
    /// Created with throwOnInvalidBytes set, so encoding a string that has a lone surrogate throws
    /// instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    // Optional audit fields: provenance (SessionName, SourceHost, ProcessName),
    // Malformed optional session identity is dropped, never a reason to drop the event.
    private static string? SessionId(string? value) =>
        value is { Length: >= 3 and <= 18 } && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
        ulong.TryParse(value.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id) && id != 0
            ? $"0x{id:x}" : null;

    /// <summary>
    /// An absent, empty or "-" value yields 0. Any other value must be plain digits from 0 to
    /// 65535, because NumberStyles.None rejects signs and whitespace. For example, "3389" gives
    /// 3389, while "+1" or "70000" throws.
    /// </summary>
    private static int OptionalPort(IReadOnlyDictionary<string, string> fields, string name)
    {
        return !fields.TryGetValue(name, out var value) || value is "" or "-" ? 0 :
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 0 and <= 65535 ? port :
            throw new InvalidDataException("Invalid source port.");
    }

    /// <summary>
    /// Treats "-" as absent, like a missing or empty field.
    /// </summary>
    private static string? OptionalField(IReadOnlyDictionary<string, string> fields, string name) =>
        fields.TryGetValue(name, out var value) && value is not ("" or "-") ? value : null;

    /// <summary>
    /// Keeps a value only if it has 1 to 255 characters and no control characters; otherwise
    /// returns null and never throws.
    /// </summary>
    private static string? BoundedMetadata(string? value) =>
        value is { Length: > 0 and <= 255 } && !value.Any(char.IsControl) ? value : null;

    /// <summary>Security PDC log-offs qualify the account with the authenticating
    /// domain. Keep that exact identity; fall back to the bare name when absent
    /// or incompatible with the bounded wire contract.</summary>
    private static string? QualifiedUsername(string? domain, string? user) => user switch
    {
        null => null,
        { Length: > 255 } => throw new InvalidDataException("Invalid target account field."),
        _ when user.Any(char.IsControl) || domain is { Length: > 255 } || domain?.Any(char.IsControl) == true => throw new InvalidDataException("Invalid target account field."),
        _ when domain is null || user.Contains('\\') => user,
        _ when domain + "\\" + user is var qualified && qualified.Length <= 255 => qualified,
        _ => user
    };
    public static AuditFailure Parse(string xml)
    {
        // The character count is checked first, so the byte count runs only on strings of at most
        // 65,536 characters. A 30,000-character string of three-byte UTF-8 characters is 90,000
        // bytes and is rejected.
        if (xml.Length > 65_536 || Utf8.GetByteCount(xml) > 65_536) throw new InvalidDataException("Event exceeds XML budget.");
        using var text = new StringReader(xml);
        // No resolver is set, so external references are not fetched.
        using var reader = XmlReader.Create(text, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65_536, MaxCharactersFromEntities = 0 });
        var root = XDocument.Load(reader).Root;
        if (root?.Name != Ns + "Event") throw new InvalidDataException("Invalid event root.");
        // Take(17) caps the ancestor count for each element. Any element with more than 16
        // ancestors fails the whole event.
        if (root.Descendants().Any(e => e.Ancestors().Take(17).Count() > 16)) throw new InvalidDataException("Event nesting exceeds budget.");
        var sys = Single(root, "System");
        var provider = Single(sys, "Provider").Attribute("Name")?.Value ?? throw new InvalidDataException("Provider missing.");
        var data = Single(root, "EventData");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in data.Elements(Ns + "Data"))
            if (e.Attribute("Name")?.Value is not { } name || !fields.TryAdd(name, e.Value)) throw new InvalidDataException("Missing or duplicate event field.");
        string Field(string name) => fields.TryGetValue(name, out var v) ? v : throw new InvalidDataException($"Missing {name}.");
        var createdText = Single(sys, "TimeCreated").Attribute("SystemTime")?.Value;
        // The trailing 'Z' requirement rejects timestamps written with a numeric offset, so
        // sourceUtc always comes from a UTC value.
        if (createdText == null || !createdText.EndsWith('Z') ||
            !DateTimeOffset.TryParse(createdText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sourceUtc))
            throw new InvalidDataException("Invalid event UTC timestamp.");
        if (!long.TryParse(Single(sys, "EventRecordID").Value, NumberStyles.None, CultureInfo.InvariantCulture, out var recordId) || recordId <= 0) throw new InvalidDataException("Invalid record ID.");
        var id = Number(Single(sys, "EventID").Value);
        var session = id is 4778 or 4779;
        var sessionName = session ? OptionalField(fields, "SessionName") : null;
        // A session name survives only for 4778 or 4779, only if it starts with "RDP-Tcp#" in any
        // case, and only if it is at most 64 characters with no control characters.
        if (sessionName is null || sessionName.Length > 64 || !sessionName.StartsWith("RDP-Tcp#", StringComparison.OrdinalIgnoreCase) || sessionName.Any(char.IsControl)) sessionName = null;
        // Session events have no LogonType field, so 10 is inferred from a valid RDP session name,
        // and 0 is used otherwise.
        var logonType = session ? sessionName is null ? 0 : 10 : Number(Field("LogonType"));
        var username = QualifiedUsername(OptionalField(fields, session ? "AccountDomain" : "TargetDomainName"), OptionalField(fields, session ? "AccountName" : "TargetUserName"));
        // Event 4634 always gets an empty source IP. For session events a missing ClientAddress
        // also gives an empty string, while every other event requires IpAddress.
        var sourceIp = id == 4634 ? "" : session ? OptionalField(fields, "ClientAddress") ?? "" : Field("IpAddress");
        // The hash covers the exact input string. A session logon ID is kept only when logonType
        // is 10 and the event is not 4625. ProcessName keeps the last path segment, so
        // "C:\dir\app.exe" becomes "app.exe".
        return new AuditFailure(provider, Single(sys, "Channel").Value, Single(sys, "Computer").Value,
            recordId, sourceUtc, id, logonType,
            sourceIp,
            id == 4625 ? Status(Field("Status")) : 0,
            // 4625 carries NTSTATUS substatus; other events do not (SubStatus stays 0).
            id == 4625 ? Status(Field("SubStatus")) : 0,
            Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(xml))).ToLowerInvariant(),
            Username: username,
            SourcePort: OptionalPort(fields, "IpPort"), SessionName: sessionName,
            SessionLogonId: (logonType == 10 && id != 4625)
                ? SessionId(OptionalField(fields, session ? "LogonID" : "TargetLogonId")) : null,
            SourceHost: BoundedMetadata(OptionalField(fields, session ? "ClientName" : "WorkstationName")),
            ProcessName: BoundedMetadata(OptionalField(fields, "ProcessName")?.Replace('\\', '/').Split('/')[^1]));
    }
    /// <summary>
    /// Take(2) is enough to tell a single child from a repeated one without walking every sibling.
    /// </summary>
    private static XElement Single(XElement parent, string name) => parent.Elements(Ns + name).Take(2).ToArray() is { Length: 1 } one ? one[0] : throw new InvalidDataException($"Expected one {name}.");
    private static int Number(string value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : throw new InvalidDataException("Invalid integer field.");
    /// <summary>
    /// Accepts "0x" followed by 1 to 8 hex digits. "0x1" gives 1, while "0x" alone or nine hex
    /// digits throws.
    /// </summary>
    private static uint Status(string value) => value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && value.Length is >= 3 and <= 10 && uint.TryParse(value.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n) ? n : throw new InvalidDataException("Invalid NTSTATUS.");
}

/// <summary>
/// As a positional record, it compares equal when both GUIDs match.
/// </summary>
public sealed record ServerScope(Guid OrganizationId, Guid ServerId);
