using Microsoft.Win32;

namespace Lanlato.Agent.Windows;

/// <summary>
/// HKLM-relative key operations for the recovery engine; every path lies inside
/// LanlatoCredentialProviderCatalog.BackupPaths.
/// </summary>
public interface ICredentialProviderRecoveryRegistry
{
    bool Exists(string path);
    /// <summary>
    /// Null when the key is absent.
    /// </summary>
    RecoveryRegistryNode? Capture(string path);
    void Delete(string path);
    void Restore(RecoveryRegistryNode node);
}

/// <summary>
/// A captured key with its values and subkeys; each child's Path extends its parent's.
/// </summary>
public sealed record RecoveryRegistryNode(string Path, RecoveryRegistryValue[] Values, RecoveryRegistryNode[] Children);

/// <summary>
/// EncodedValue holds the data as text for its Kind: strings as is, binary as base64, multi-strings
/// as a JSON array and DWord/QWord as invariant integers.
/// </summary>
public sealed record RecoveryRegistryValue(string Name, RegistryValueKind Kind, string EncodedValue);
