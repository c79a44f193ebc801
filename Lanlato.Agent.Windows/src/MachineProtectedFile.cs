using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlato.Agent.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// JSON files sealed with machine-scope DPAPI, so any local service can read them but no other
/// machine. Rewrites replace the file whole.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineProtectedFile
{
    private const int MaximumBytes = 1024 * 1024;
    // Domain separation: a payload another Lanlato file protected cannot be read through this one.
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("Lanlato3.MachineProtectedFile.v1"));

    public static T ReadJson<T>(string path)
    {
        byte[] protectedBytes = File.ReadAllBytes(path);
        if (protectedBytes.Length is < 32 or > MaximumBytes)
            throw new InvalidDataException("Machine protected file bounds rejected.");
        byte[] plaintext = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
        try
        {
            return JsonSerializer.Deserialize<T>(plaintext, IpcSession.JsonOptions)
                ?? throw new InvalidDataException("Machine protected file is empty.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static void WriteJson<T>(string path, T value)
    {
        string fullPath = Path.GetFullPath(path);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(value, IpcSession.JsonOptions);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
        if (protectedBytes.Length > MaximumBytes)
            throw new InvalidDataException("Machine protected file bounds rejected.");
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Staged, flushed to disk and then moved over the old file, so a reader sees the old or
        // the new content, never a torn one.
        string temporary = fullPath + "." + Environment.ProcessId + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
