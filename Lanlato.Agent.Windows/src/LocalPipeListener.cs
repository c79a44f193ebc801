using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Server ends of the local service pipes. The ACL admits the owner SID and the listed client SIDs
/// only; the peer is checked again by PipePeerIdentity once connected.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LocalPipeListener
{
    /// <summary>
    /// The one name scheme both ends use, e.g. Lanlato.{installation}.store. The credential
    /// provider opens the "mfa" pipe by this name too.
    /// </summary>
    internal static string PipeName(Guid installationId, string role) => $"Lanlato.{installationId:D}.{role}";

    /// <summary>
    /// Without client SIDs only LocalSystem may connect (LogonUI for the "mfa" pipe).
    /// </summary>
    public static NamedPipeServerStream Create(Guid installationId, string role, string ownerSid, params string[] clientSids)
    {
        var security = OwnerSecurity(ownerSid);
        IEnumerable<SecurityIdentifier> clients = clientSids.Length == 0
            ? [new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)]
            : clientSids.Select(sid => new SecurityIdentifier(sid));
        foreach (var client in clients)
            security.AddAccessRule(new PipeAccessRule(client, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return Open(PipeName(installationId, role), PipeOptions.Asynchronous, security);
    }

    /// <summary>
    /// Instances for the Access client, run by any interactive user. first marks the first
    /// instance, so the service never joins a pipe someone else created under its name.
    /// </summary>
    public static NamedPipeServerStream CreateInteractiveBroker(Guid installationId, string ownerSid, bool first)
    {
        var security = OwnerSecurity(ownerSid);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return Open(PipeName(installationId, "access-broker"),
            first ? PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance : PipeOptions.Asynchronous, security);
    }

    // The owner may create further instances; clients may only read and write.
    private static PipeSecurity OwnerSecurity(string ownerSid)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(ownerSid), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    // Several instances may exist while a finished client still holds the previous one open.
    private static NamedPipeServerStream Open(string name, PipeOptions options, PipeSecurity security)
        => NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options, 0, 0, security);
}

/// <summary>
/// Client ends of the local service pipes. The server process is verified before any byte is
/// written.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LocalPipeClient
{
    /// <summary>
    /// allowImpersonation lets the server impersonate the caller; otherwise it can only identify
    /// it. A server that is not listening within 5 seconds gives TimeoutException.
    /// </summary>
    public static async Task<NamedPipeClientStream> ConnectAsync(Guid installationId, string role, ExpectedPipePeer expectedServer,
        CancellationToken cancellation, bool allowImpersonation = false)
    {
        var pipe = new NamedPipeClientStream(".", LocalPipeListener.PipeName(installationId, role), PipeDirection.InOut,
            PipeOptions.Asynchronous,
            allowImpersonation ? TokenImpersonationLevel.Impersonation : TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(5000, cancellation).ConfigureAwait(false);
            PipePeerIdentity.VerifyServer(pipe, expectedServer);
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
