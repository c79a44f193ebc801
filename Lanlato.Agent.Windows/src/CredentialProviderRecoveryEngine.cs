/*
 * Snapshots, removes and re-creates the registry registration of a credential provider under
 * HKEY_LOCAL_MACHINE, tied to a hash of its installed DLL. Capture records each catalog backup
 * path as a tree of nodes together with the DLL's SHA-256. DisableForNextLogon and Restore first
 * re-validate that backup against the current DLL, then delete or recreate keys through the
 * injected registry interface, undoing their own completed steps if a later one throws. The
 * Windows implementation checks each path passed to its public members against the catalog roots
 * and stores values as strings so a backup can be round-tripped. The expected order is Capture,
 * then DisableForNextLogon, later Restore with the same backup.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Nodes follows the order of LanlatoCredentialProviderCatalog.BackupPaths, and a null entry means
/// that key was absent at capture.
/// </summary>
public sealed record CredentialProviderRecoveryBackup(int SchemaVersion, Guid OperationId, DateTimeOffset CreatedUtc, string Computer, string ProviderClsid, string FilterClsid, string DllPath, string DllSha256, RecoveryRegistryNode[] Nodes);
public sealed class CredentialProviderRecoveryEngine
{
    private readonly ICredentialProviderRecoveryRegistry registry;
    private readonly string expectedDllPath;
    public CredentialProviderRecoveryEngine(ICredentialProviderRecoveryRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        this.registry = registry;
        // Uses the catalog path as given, while the internal constructor normalizes its argument
        // with Path.GetFullPath before it is compared in Capture and Validate.
        expectedDllPath = LanlatoCredentialProviderCatalog.InstalledDllPath;
    }
    internal CredentialProviderRecoveryEngine(ICredentialProviderRecoveryRegistry registry, string expectedDllPath)
    {
        ArgumentNullException.ThrowIfNull(registry);
        this.registry = registry;
        this.expectedDllPath = Path.GetFullPath(expectedDllPath);
    }
    public CredentialProviderRecoveryBackup Capture(string dllPath, DateTimeOffset now)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Only a zero offset passes, so 12:00+02:00 is rejected even though it names a valid
        // instant; Validate applies the same rule to CreatedUtc.
        if (now.Offset != TimeSpan.Zero) throw new InvalidDataException("UTC timestamp required.");
        var expected = expectedDllPath;
        var full = Path.GetFullPath(dllPath);
        // The comparison ignores case, as Windows file paths do, so a differently cased spelling
        // of the same DLL path is accepted.
        if (!string.Equals(full, expected, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) throw new InvalidDataException("Expected installed Lanlato Credential Provider DLL is missing.");
        // Schema 1 and both CLSID strings must match Validate's literals exactly. Nodes holds one
        // entry per backup path, in catalog order, and an entry is null where the key was absent.
        return new(1, Guid.NewGuid(), now, Environment.MachineName, "{B0670295-847C-433A-B2FC-1294D459510F}", "{9469DADF-4679-4DFD-B2AE-89C0C4938290}", full, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))), LanlatoCredentialProviderCatalog.BackupPaths.Select(registry.Capture).ToArray());
    }
    /// <summary>
    /// Returns whether any disable path existed before deletion. When none exist, nothing is
    /// deleted and false is returned once the final check passes.
    /// </summary>
    public bool DisableForNextLogon(CredentialProviderRecoveryBackup backup)
    {
        Validate(backup, true, expectedDllPath);
        var registered = LanlatoCredentialProviderCatalog.DisablePaths.Any(registry.Exists);
        var deleted = new List<RecoveryRegistryNode>();
        try
        {
            foreach (var path in LanlatoCredentialProviderCatalog.DisablePaths)
            {
                var original = backup.Nodes.SingleOrDefault(item => item?.Path == path);
                if (!registry.Exists(path)) continue;
                // A key that exists now but was not captured cannot be put back later, so this
                // throws before deleting it, and the catch restores only the keys already removed.
                if (original is null) throw new InvalidDataException("Live Lanlato registration was not captured.");
                registry.Delete(path); deleted.Add(original);
            }
            // Re-checks every path after deleting, so a key that reappeared or was not removed
            // makes the whole operation throw and roll back.
            if (LanlatoCredentialProviderCatalog.DisablePaths.Any(registry.Exists)) throw new IOException("Lanlato Credential Provider registration removal was not verified.");
            return registered;
        }
        catch
        {
            // Rollback recreates keys from the backup nodes rather than from live state; the
            // Windows implementation throws if the target key already exists.
            foreach (var node in deleted) registry.Restore(node);
            throw;
        }
    }
    public void Restore(CredentialProviderRecoveryBackup backup)
    {
        Validate(backup, true, expectedDllPath);
        var restored = new List<string>();
        // Any live registration aborts the restore. Paths with no captured node are skipped, and
        // if a step throws, keys this call already recreated are deleted again before rethrowing.
        try
        {
            foreach (var path in LanlatoCredentialProviderCatalog.DisablePaths)
            {
                if (registry.Exists(path)) throw new IOException("Refusing to overwrite an existing provider registration.");
                var node = backup.Nodes.SingleOrDefault(item => item?.Path == path);
                if (node is null) continue;
                registry.Restore(node); restored.Add(path);
            }
        }
        catch { foreach (var path in restored) registry.Delete(path); throw; }
    }
    /// <summary>
    /// Public check against the installed DLL path; passing requireDll as false checks only the
    /// backup's structure.
    /// </summary>
    public static void Validate(CredentialProviderRecoveryBackup backup, bool requireDll) => Validate(backup, requireDll, LanlatoCredentialProviderCatalog.InstalledDllPath);
    private static void Validate(CredentialProviderRecoveryBackup backup, bool requireDll, string expectedDllPath)
    {
        // The backup must have four node slots, and each non-null slot must sit at the same index
        // as its path in BackupPaths, so a null slot keeps positions aligned.
        if (backup.SchemaVersion != 1 || backup.OperationId == Guid.Empty || backup.CreatedUtc.Offset != TimeSpan.Zero || backup.ProviderClsid != "{B0670295-847C-433A-B2FC-1294D459510F}" || backup.FilterClsid != "{9469DADF-4679-4DFD-B2AE-89C0C4938290}" || backup.Nodes.Length != 4 || backup.Nodes.Where((node, index) => node is not null && node.Path != LanlatoCredentialProviderCatalog.BackupPaths[index]).Any() || backup.Nodes.Where(node => node is not null).Any(node => !ValidTree(node, node.Path))) throw new InvalidDataException("Invalid Lanlato Credential Provider recovery backup.");
        // A hash string that is not valid hex makes Convert.FromHexString throw, and a decoded
        // hash of the wrong length makes FixedTimeEquals return false.
        if (requireDll && (!string.Equals(Path.GetFullPath(backup.DllPath), expectedDllPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(backup.DllPath) || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(backup.DllSha256), SHA256.HashData(File.ReadAllBytes(backup.DllPath))))) throw new InvalidDataException("Credential Provider DLL changed since recovery backup.");
    }
    /// <summary>
    /// Every node must lie at or below root, and its value names must be distinct under ordinal
    /// comparison. Each child's path must extend its parent's path after a backslash, so with root
    /// "A", a child "A\B" passes but "AB" fails.
    /// </summary>
    private static bool ValidTree(RecoveryRegistryNode node, string root) => (node.Path == root || node.Path.StartsWith(root + "\\", StringComparison.Ordinal)) && node.Values.Select(value => value.Name).Distinct(StringComparer.Ordinal).Count() == node.Values.Length && node.Children.All(child => child.Path.StartsWith(node.Path + "\\", StringComparison.Ordinal) && ValidTree(child, root));
}
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialProviderRecoveryRegistry : ICredentialProviderRecoveryRegistry
{
    /// <summary>
    /// Opens the key read-only and reports only whether it could be opened.
    /// </summary>
    public bool Exists(string path) { ValidatePath(path); using var key = Registry.LocalMachine.OpenSubKey(path, false); return key is not null; }
    public RecoveryRegistryNode? Capture(string path) { ValidatePath(path); using var key = Registry.LocalMachine.OpenSubKey(path, false); return key is null ? null : CaptureNode(path, key); }
    public void Delete(string path) { ValidatePath(path); Registry.LocalMachine.DeleteSubKeyTree(path, false); }
    /// <summary>
    /// Refuses an existing target so a restore never merges captured values into live ones.
    /// </summary>
    public void Restore(RecoveryRegistryNode node) { ValidatePath(node.Path); if (Exists(node.Path)) throw new IOException("Registry recovery target already exists."); RestoreNode(node); }
    /// <summary>
    /// DoNotExpandEnvironmentNames keeps %VAR% text unexpanded in ExpandString values. A subkey
    /// removed between listing and opening throws instead of being skipped.
    /// </summary>
    private static RecoveryRegistryNode CaptureNode(string path, RegistryKey key) => new(path, key.GetValueNames().Select(name => Encode(name, key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames))).ToArray(), key.GetSubKeyNames().Select(name => { using var child = key.OpenSubKey(name, false) ?? throw new IOException("Registry key disappeared during backup."); return CaptureNode(path + "\\" + name, child); }).ToArray());
    private static void RestoreNode(RecoveryRegistryNode node)
    {
        // CreateSubKey also creates any missing parent keys, and children are recreated after
        // their parent's values.
        using var key = Registry.LocalMachine.CreateSubKey(node.Path, true) ?? throw new IOException("Cannot restore registry key.");
        foreach (var value in node.Values) key.SetValue(value.Name, Decode(value), value.Kind);
        foreach (var child in node.Children) RestoreNode(child);
    }
    /// <summary>
    /// DWord and QWord are stored as signed invariant decimals, so 0xFFFFFFFF is stored as "-1".
    /// Any other kind throws, which aborts the whole Capture.
    /// </summary>
    private static RecoveryRegistryValue Encode(string name, RegistryValueKind kind, object? value) => kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => new(name, kind, (string?)value ?? string.Empty),
        RegistryValueKind.Binary => new(name, kind, Convert.ToBase64String((byte[])(value ?? Array.Empty<byte>()))),
        RegistryValueKind.MultiString => new(name, kind, JsonSerializer.Serialize((string[])(value ?? Array.Empty<string>()))),
        RegistryValueKind.DWord => new(name, kind, Convert.ToString((int)(value ?? 0), CultureInfo.InvariantCulture)),
        RegistryValueKind.QWord => new(name, kind, Convert.ToString((long)(value ?? 0L), CultureInfo.InvariantCulture)),
        _ => throw new InvalidDataException("Unsupported registry value kind in recovery backup.")
    };
    /// <summary>
    /// Reverses Encode for each kind; a MultiString stored as the JSON literal null becomes an
    /// empty array.
    /// </summary>
    private static object Decode(RecoveryRegistryValue value) => value.Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => value.EncodedValue,
        RegistryValueKind.Binary => Convert.FromBase64String(value.EncodedValue),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(value.EncodedValue, new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow }) ?? [],
        RegistryValueKind.DWord => int.Parse(value.EncodedValue, CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(value.EncodedValue, CultureInfo.InvariantCulture),
        _ => throw new InvalidDataException("Unsupported registry value kind in recovery restore.")
    };
    private static void ValidatePath(string path)
    {
        // The backslash is appended before the prefix test, so a root "X" does not admit a sibling
        // path such as "X2". Matching is ordinal and therefore case-sensitive.
        if (!LanlatoCredentialProviderCatalog.BackupPaths.Any(root => path.Equals(root, StringComparison.Ordinal) || path.StartsWith(root + "\\", StringComparison.Ordinal))) throw new UnauthorizedAccessException("Registry path is outside the fixed Lanlato recovery catalogue.");
    }
}
