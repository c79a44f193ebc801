using Lanlato.Agent.Core;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The Guard's 32-byte local key, machine-scope DPAPI-protected and bound to one installation and
/// scope, and the ACL checks that every protected Lanlato folder and file passes before it is read
/// or after it is created.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CleanupKey
{
    /// <summary>
    /// S-1-5-18 is LocalSystem and S-1-5-32-544 the Administrators group: the only owners and the
    /// only identities granted access unless a caller permits more.
    /// </summary>
    private static readonly string[] Trusted = ["S-1-5-18", "S-1-5-32-544"];
    /// <summary>
    /// TrustedInstaller owns system ancestors such as the volume root and Program Files, so it is
    /// accepted as an ancestor's owner but never on the protected object itself.
    /// </summary>
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    private const int MaximumBytes = 4096;

    /// <summary>
    /// Never overwrites: the key is staged under a unique name and moved without overwrite, so a
    /// second Create fails and the first key stays the one its journal was built with.
    /// </summary>
    public static void Create(string keyPath, Guid installationId, ServerScope scope)
    {
        if (!Path.IsPathFullyQualified(keyPath)) throw new ArgumentException("Absolute cleanup key path required.", nameof(keyPath));
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] protectedBytes = ProtectedData.Protect(key, Entropy(installationId, scope), DataProtectionScope.LocalMachine);
        CryptographicOperations.ZeroMemory(key);
        string temporary = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, keyPath, overwrite: false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The entropy names the installation and scope, so a key file copied from another
    /// installation fails to decrypt. The caller zeroes the returned bytes.
    /// </summary>
    public static byte[] Load(string keyPath, Guid installationId, ServerScope scope)
    {
        using var stream = new FileStream(keyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > MaximumBytes) throw new InvalidDataException("Cleanup key size rejected.");
        var protectedBytes = new byte[(int)stream.Length];
        stream.ReadExactly(protectedBytes);
        var key = ProtectedData.Unprotect(protectedBytes, Entropy(installationId, scope), DataProtectionScope.LocalMachine);
        if (key.Length != 32)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("Cleanup key length rejected.");
        }
        return key;
    }

    public static void VerifyAcl(string path, bool require) => VerifyAcl(path, require, null);

    /// <summary>
    /// The object must exist, not be a reparse point, be owned by LocalSystem or Administrators,
    /// and grant access to no one else but the permitted SIDs. With requireTrustedAncestors every
    /// ancestor up to the volume root is checked too: no reparse point and a trusted owner, so no
    /// other account can redirect or re-permission the path above the checked object.
    /// </summary>
    public static void VerifyAcl(string path, bool requireTrustedAncestors, IReadOnlyCollection<string>? permittedSids)
    {
        if (!Path.IsPathFullyQualified(path)) throw new UnauthorizedAccessException("Protected path must be absolute.");
        var full = Path.GetFullPath(path);
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Protected path is missing or a reparse point.");
        FileSystemSecurity security = info is DirectoryInfo directory
            ? directory.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            : ((FileInfo)info).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        if (!IsOwnedBy(security, Trusted)) throw new UnauthorizedAccessException("Protected path owner rejected.");
        var allowed = new HashSet<string>(Trusted.Concat(permittedSids ?? []), StringComparer.OrdinalIgnoreCase);
        // Inherited rules are included. Deny entries only narrow access, so only Allow entries
        // are checked.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && !allowed.Contains(rule.IdentityReference.Value))
                throw new UnauthorizedAccessException("Protected path ACL grants an unexpected identity.");
        }
        if (!requireTrustedAncestors) return;
        for (var ancestor = new DirectoryInfo(full).Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if ((ancestor.Attributes & FileAttributes.ReparsePoint) != 0 ||
                !IsOwnedBy(ancestor.GetAccessControl(AccessControlSections.Owner), [.. Trusted, TrustedInstaller]))
                throw new UnauthorizedAccessException("Protected path ancestor rejected.");
        }
    }

    /// <summary>
    /// The DACL is protected, so nothing is inherited from the parent: LocalSystem and
    /// Administrators get full control, passed on to every file and folder created inside.
    /// </summary>
    public static void CreateProtectedDirectory(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Absolute protected directory required.", nameof(path));
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in Trusted)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.CreateDirectory(path);
    }

    private static bool IsOwnedBy(FileSystemSecurity security, string[] owners) =>
        security.GetOwner(typeof(SecurityIdentifier)) is { } owner && owners.Contains(owner.Value, StringComparer.OrdinalIgnoreCase);

    private static byte[] Entropy(Guid installationId, ServerScope scope) => SHA256.HashData(Encoding.UTF8.GetBytes(
        $"Lanlato3.Guard.CleanupKey.v1\0{installationId:D}\0{scope.OrganizationId:D}\0{scope.ServerId:D}"));
}
