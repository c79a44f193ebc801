/*
 * Implements IAccessIdentitySigner over AccessCngIdentity for one installation, device, owner SID
 * and key generation, holding no key handle: each export or signature reopens the named CNG key,
 * so the owner and generation checks run on every call.
 */
using System.Runtime.Versioning;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

[SupportedOSPlatform("windows")]
public sealed class AccessCngIdentitySigner : IAccessIdentitySigner
{
    private readonly string ownerUserSid;
    private readonly int keyGeneration;
    public Guid DeviceId { get; }
    public Guid InstallationId { get; }

    public AccessCngIdentitySigner(
        Guid installationId,
        Guid deviceId,
        string ownerUserSid,
        int keyGeneration = 1)
    {
        // Only the two IDs are checked at construction; an invalid owner SID or a generation below
        // 1 surfaces on first use.
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException(
                "Non-empty device ID required.",
                nameof(deviceId));
        }
        if (installationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Non-empty installation ID required.",
                nameof(installationId));
        }
        DeviceId = deviceId;
        InstallationId = installationId;
        this.ownerUserSid = ownerUserSid;
        this.keyGeneration = keyGeneration;
    }

    public byte[] ExportPublicKeySpki() =>
        AccessCngIdentity.ExportPublicKeySpki(
            InstallationId,
            DeviceId,
            ownerUserSid,
            keyGeneration);

    public byte[] Sign(ReadOnlySpan<byte> payload) =>
        AccessCngIdentity.Sign(
            InstallationId,
            DeviceId,
            ownerUserSid,
            payload,
            keyGeneration);
}
