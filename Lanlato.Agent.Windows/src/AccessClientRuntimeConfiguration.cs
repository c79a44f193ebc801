/*
 * Holds the access client's settings read from a small JSON file and derives the installation id
 * used for each user. Load opens the file, bounds its size, deserializes strictly, and rejects any
 * value set that fails the binding checks before returning it; ExactOrigin supplies the portal
 * origin check.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed record AccessClientRuntimeConfiguration(
    Guid InstallationId,
    Uri PortalOrigin,
    ExpectedPipePeer BrokerPeer,
    bool Enabled,
    bool UserIsolationEnabled=false,
    bool LeaseRenewalEnabled=false,
    bool ContinuousAccessEnabled=false)
{
    /// <summary>
    /// With user isolation on, each subject SID gets its own id derived from InstallationId;
    /// otherwise every user shares InstallationId.
    /// </summary>
    public Guid DeviceInstallationId(string subjectSid)
    {
        return UserIsolationEnabled
            ?AccessClientUserIdentity.InstallationId(InstallationId,subjectSid)
            :InstallationId;
    }

    public static AccessClientRuntimeConfiguration Load(string path)
    {
        if(!Path.IsPathFullyQualified(path))throw new InvalidDataException("Access client configuration path rejected.");
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        long length=stream.Length;
        // Files under 2 bytes or over 16 KiB are rejected before parsing.
        if(length<2||length>16*1024)throw new InvalidDataException("Access client configuration size rejected.");
        // Unknown JSON properties and missing required constructor parameters both fail
        // deserialization rather than being ignored or defaulted.
        var options=new JsonSerializerOptions
        {
            UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters=true,
        };
        var value=JsonSerializer.Deserialize<AccessClientRuntimeConfiguration>(stream,options)
            ?? throw new InvalidDataException("Access client configuration missing.");
        // Rejects Guid.Empty and continuous access without lease renewal. The broker must be the
        // named executable under the expected service SID, and ProcessId and CreationTimeUtcTicks
        // must be both zero or both set; for example, process id 1234 with zero ticks is rejected.
        if(value.InstallationId==Guid.Empty || !ExactOrigin(value.PortalOrigin) ||
           (value.ContinuousAccessEnabled&&!value.LeaseRenewalEnabled)||
           !Path.IsPathFullyQualified(value.BrokerPeer.ImagePath)||
           !string.Equals(Path.GetFileName(value.BrokerPeer.ImagePath),"Lanlato.Access.BrokerService.exe",StringComparison.OrdinalIgnoreCase)||
           !string.Equals(value.BrokerPeer.ServiceSid,PipePeerIdentity.ServiceSid("LanlatoAccessBroker"),StringComparison.Ordinal)||
           (value.BrokerPeer.ProcessId==0)!=(value.BrokerPeer.CreationTimeUtcTicks==0))
            throw new InvalidDataException("Access client configuration binding rejected.");
        return value;
    }

    /// <summary>
    /// Accepts only an absolute HTTPS URI whose path is exactly "/" with no user info, query or
    /// fragment, so any deeper path fails.
    /// </summary>
    private static bool ExactOrigin(Uri value)
        => value.IsAbsoluteUri && value.Scheme==Uri.UriSchemeHttps && value.AbsolutePath=="/" &&
            string.IsNullOrEmpty(value.UserInfo) && string.IsNullOrEmpty(value.Query) && string.IsNullOrEmpty(value.Fragment);
}
