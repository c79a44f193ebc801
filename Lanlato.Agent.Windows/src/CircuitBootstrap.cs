/*
 * Saves and loads a CircuitSnapshot as a checksummed JSON file of at most 8192 bytes. Save
 * serialises the snapshot and wraps it, base64-encoded and with its SHA-256 hex digest, in a
 * version-1 envelope. It writes that envelope to a unique pending file with write-through and
 * swaps it into place. Load reverses this, rejecting a bad size, version, encoding or checksum
 * with InvalidDataException. Both first require an absolute path whose directory exists, with
 * neither the directory nor an existing file being a reparse point.
 */
using Lanlato.Agent.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

public static class CircuitBootstrap
{
    private const int MaximumBytes = 8192;

    /// <summary>
    /// Unknown JSON members are rejected and property names must match case exactly, for both the
    /// envelope and the snapshot.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false
    };

    public static void Save(string path, CircuitSnapshot snapshot)
    {
        RequirePath(path);
        byte[] inner = JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions);
        byte[] outer = JsonSerializer.SerializeToUtf8Bytes(new Envelope(1, Convert.ToBase64String(inner), Convert.ToHexString(SHA256.HashData(inner))), JsonOptions);
        // The limit covers the whole envelope, and base64 turns every 3 bytes into 4, so the
        // serialised snapshot must stay under about 6144 bytes.
        if (outer.Length > MaximumBytes)
        {
            throw new InvalidDataException("Bootstrap budget exceeded.");
        }
        // A fresh pending name opened with CreateNew never overwrites an existing file.
        string temporary = $"{path}.{Guid.NewGuid():N}.pending";
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(outer);
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing target, so the first save moves the pending file
            // instead.
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            // The pending file still exists only if the write, replace or move failed, and it is
            // removed then.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static CircuitSnapshot Load(string path)
    {
        RequirePath(path);
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 1 || stream.Length > MaximumBytes)
        {
            throw new InvalidDataException("Invalid bootstrap size.");
        }
        byte[] outer = new byte[(int)stream.Length];
        stream.ReadExactly(outer);
        using JsonDocument document = StrictJson.ParseObject(outer, MaximumBytes);
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(document, JsonOptions) ?? throw new InvalidDataException("Missing bootstrap envelope.");
        if (envelope.Version != 1 || envelope.Payload == null || envelope.Sha256 == null)
        {
            throw new InvalidDataException("Invalid bootstrap envelope.");
        }
        byte[] inner;
        byte[] expected;
        try
        {
            inner = Convert.FromBase64String(envelope.Payload);
            expected = Convert.FromHexString(envelope.Sha256);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("Invalid bootstrap encoding.", exception);
        }
        // FixedTimeEquals also returns false when lengths differ, so a truncated digest fails here
        // too.
        if (!CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(inner)))
        {
            throw new InvalidDataException("Bootstrap checksum mismatch.");
        }
        using JsonDocument innerDocument = StrictJson.ParseObject(inner, MaximumBytes);
        return JsonSerializer.Deserialize<CircuitSnapshot>(innerDocument, JsonOptions) ?? throw new InvalidDataException("Missing bootstrap snapshot.");
    }

    private static void RequirePath(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(Path.GetDirectoryName(path)))
        {
            throw new ArgumentException("Existing protected absolute bootstrap directory required.");
        }
        // A reparse-point directory or existing file is rejected before any read or write goes
        // through it.
        if ((File.GetAttributes(Path.GetDirectoryName(path)!) & FileAttributes.ReparsePoint) != 0 || File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Bootstrap cannot be a reparse point.");
        }
    }

    private sealed record Envelope(int Version, string Payload, string Sha256);
}
