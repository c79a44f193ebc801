/*
 * Checks an install manifest and maps package paths onto the install root. Validate checks the
 * header, hands the service plan to ServiceIdentityPlan, then checks each file entry, and finally
 * requires an .exe for every required role. ResolveUnderRoot separately confirms that a relative
 * path still lies under the root after full-path resolution.
 */
namespace Lanlato.Agent.Core;
public sealed record PackageFile(string RelativePath,string Sha256,long Length,string Role);
public sealed record AgentInstallManifest(int SchemaVersion,string PackageVersion,string PublisherThumbprint,string InstallRoot,PackageFile[] Files,ServiceIdentity[] Services);
public static class InstallerContract {
    static readonly string[] RequiredRoles=["supervisor","core","store","collector","transport","mfa","access-broker"];
    public static void Validate(AgentInstallManifest manifest){
        // The root must resolve to a path ending in a separator, such as C:\Lanlato\, and the
        // minimum of 7 files equals the number of required roles.
        if(manifest.SchemaVersion!=1||!Version.TryParse(manifest.PackageVersion,out var version)||version<new Version(3,0)||!IsHex(manifest.PublisherThumbprint,64)||!Path.IsPathFullyQualified(manifest.InstallRoot)||!Path.GetFullPath(manifest.InstallRoot).EndsWith(Path.DirectorySeparatorChar)||manifest.Files is null or{Length:<7 or>256})throw new InvalidDataException("Install manifest header is invalid.");
        ServiceIdentityPlan.Validate(manifest.Services??throw new InvalidDataException("Service plan missing."));
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var file in manifest.Files){
            // After slashes become backslashes, splitting rejects empty, "." and ".." segments, so
            // a leading, trailing or doubled separator fails; 512*1024*1024 caps a file at
            // 536,870,912 bytes.
            if(file.Length is<1 or>512*1024*1024||!IsHex(file.Sha256,64)||file.Role.Length is<1 or>64||!RequiredRoles.Contains(file.Role,StringComparer.Ordinal)||Path.IsPathFullyQualified(file.RelativePath)||file.RelativePath.Contains('\0')||file.RelativePath.Replace('/','\\').Split('\\').Any(p=>p is ""or"."or"..")||!(file.RelativePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||file.RelativePath.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||file.RelativePath.EndsWith(".json",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Install package file entry is invalid.");
            var normalized=file.RelativePath.Replace('/','\\');
            // Duplicates are found case-insensitively after slash normalization, so bin/a.dll and
            // BIN\A.DLL collide.
            if(!paths.Add(normalized))throw new InvalidDataException("Duplicate package path.");
        }
        foreach(var role in RequiredRoles)if(!manifest.Files.Any(f=>f.Role==role&&f.RelativePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Required service executable is missing.");
    }
    public static string ResolveUnderRoot(string root,string relativePath){
        if(!Path.IsPathFullyQualified(root))throw new ArgumentException("Absolute install root required.");
        // Forcing a single trailing separator stops the prefix check from accepting a sibling such
        // as C:\Lanlato2 for the root C:\Lanlato.
        var normalizedRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(Path.IsPathFullyQualified(relativePath)||relativePath.Contains('\0'))throw new InvalidDataException("Rooted package path rejected.");
        var resolved=Path.GetFullPath(Path.Combine(normalizedRoot,relativePath));
        // Example: root C:\Lanlato with ..\x.dll resolves to C:\x.dll, which lacks the C:\Lanlato\
        // prefix and is rejected.
        if(!resolved.StartsWith(normalizedRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package path escapes root.");
        return resolved;
    }
    internal static bool IsHex(string value,int length)=>value is not null&&value.Length==length&&value.All(Uri.IsHexDigit);
}
