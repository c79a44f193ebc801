/*
 * Declares the server calls the Access client relies on: catalogue listing, grant request, grant
 * status and revocation, device WireGuard binding, connectivity for a grant, and lease renewal.
 * The coordinator uses only IAccessOperationsApi. Grant-scoped calls take the expected resource ID
 * alongside the grant ID, and the connectivity and renewal calls take a maximum expiry.
 */
using System.Text.Json;

namespace Lanlato.Access.Core;

public interface IAccessOperationsApi
{
    Task<IReadOnlyList<AccessCatalogueResourceResponse>> GetCatalogueAsync(
        AccessCatalogueRequest request, CancellationToken cancellationToken = default);
    Task<AccessGrantResponse> RequestGrantAsync(AccessGrantRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Status and revoke both take a signed AccessGrantStateRequest; the coordinator builds the
    /// polling one with the verb status.
    /// </summary>
    Task<AccessGrantResponse> GetGrantStatusAsync(
        Guid grantId, Guid expectedResourceId, AccessGrantStateRequest request,
        CancellationToken cancellationToken = default);
    Task<AccessGrantResponse> RevokeGrantAsync(
        Guid grantId, Guid expectedResourceId, AccessGrantStateRequest request,
        CancellationToken cancellationToken = default);
}

public interface IAccessDeviceWireGuardApi
{
    Task<AccessDeviceWireGuardBindingResponse> BindDeviceWireGuardAsync(
        AccessDeviceWireGuardBindRequest request, CancellationToken cancellationToken = default);
}

public interface IAccessConnectivityApi
{
    Task<AccessConnectivityResponse> RequestConnectivityAsync(
        Guid grantId, AccessGrantStateRequest request, DateTimeOffset maximumSessionExpiry,
        CancellationToken cancellationToken = default);
}

public interface IAccessLeaseRenewalApi
{
    Task<AccessLeaseRenewalResponse> RequestLeaseRenewalAsync(
        Guid grantId, Guid resourceId, DateTimeOffset maximumGrantExpiry, AccessLeaseRenewalRequest request,
        bool statusOnly = false, CancellationToken cancellationToken = default);
}
