using Lanlato.Agent.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

/// <summary>
/// One whole journal document per file: a 32-byte HMAC-SHA256 tag, then the UTF-8 JSON it covers.
/// Every change rewrites the file through a write-through temporary and a swap, so a crash leaves
/// either the old or the new document, never a mix.
/// </summary>
internal static class GuardJournalFile
{
    /// <summary>
    /// Bounds the read buffer. The document itself can exceed StrictJson's 128 KiB cap, so it is
    /// parsed only after its tag has verified.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Each journal kind gets its own key derived from the cleanup key, so one kind cannot be
    /// passed off as the other and no tag doubles as a rule's metadata HMAC.
    /// </summary>
    internal static byte[] DeriveKey(byte[] cleanupKey, ReadOnlySpan<byte> label) => HMACSHA256.HashData(cleanupKey, label);

    internal static T Read<T>(string path, byte[] journalKey)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 32 tag bytes plus the smallest JSON object.
        if (stream.Length is < 34 or > MaximumBytes) throw new InvalidDataException("Guard journal size rejected.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (!CryptographicOperations.FixedTimeEquals(bytes.AsSpan(0, 32), HMACSHA256.HashData(journalKey, bytes.AsSpan(32))))
            throw new InvalidDataException("Guard journal authentication failed.");
        try
        {
            return JsonSerializer.Deserialize<T>(bytes.AsSpan(32), IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Guard journal is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Guard journal shape rejected.", exception);
        }
    }

    internal static void Write<T>(string path, byte[] journalKey, T document)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(document, IpcSession.JsonOptions);
        if (json.Length > MaximumBytes - 32) throw new InvalidDataException("Guard journal capacity exceeded.");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(HMACSHA256.HashData(journalKey, json));
                stream.Write(json);
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so the first write moves without
            // overwrite instead and fails if another writer created the file meanwhile.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
