using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Mfa;

namespace Lanlato.Agent.MfaService;

/// <summary>
/// Local provisioning request. The bundle hash and bundle payload are optional and default to null.
/// </summary>
internal sealed record MfaProvisioningLocalRequest(
    string Type,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset ObservedAtUtc,
    string? BundleSha256 = null,
    string? BundleB64 = null
);

internal sealed record MfaProvisioningLocalResponse(
    string Type,
    string? KeyId,
    string? PublicKeySpki,
    long? ProvisioningVersion,
    string? BundleSha256,
    bool? Changed,
    string? ErrorCode
);
