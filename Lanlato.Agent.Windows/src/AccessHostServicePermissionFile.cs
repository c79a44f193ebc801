using Lanlato.Agent.Core;
using System.Text;

namespace Lanlato.Agent.Windows;

/// <summary>
/// The host administrator's local choice of which Access services this server offers, one
/// AccessHostServicePermissions record in %ProgramData%\Lanlato3\access-host-services.json. With no
/// file the defaults apply (RDP only); a file that cannot be read or parsed allows nothing.
/// </summary>
public static class AccessHostServicePermissionFile
{
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanlato3", "access-host-services.json");

    public static AccessHostServicePermissions ReadFailClosed()
    {
        if (!File.Exists(Path)) return AccessHostServicePermissions.Default;
        try
        {
            using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Parse refuses anything over 1024 bytes; the check here keeps a large file from
            // being read at all.
            if (stream.Length is < 2 or > 1024) return AccessHostServicePermissions.Denied;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            return AccessHostServicePermissions.Parse(bytes);
        }
        catch (Exception)
        {
            return AccessHostServicePermissions.Denied;
        }
    }

    /// <summary>
    /// The --server-admin window's save: a temporary sibling then a move, so a reader sees the old
    /// record or the new one whole. Only a test gives another path.
    /// </summary>
    public static Task WriteAsync(AccessHostServicePermissions permissions, string? path = null) =>
        AtomicTextFile.WriteAsync(path ?? Path, Encoding.UTF8.GetString(permissions.Serialize()), CancellationToken.None);
}
