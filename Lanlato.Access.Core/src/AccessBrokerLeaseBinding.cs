/*
 * Immutable record binding lease ids to a Windows session, RDP endpoint and expiry.
 */
namespace Lanlato.Access.Core;

public sealed record AccessBrokerLeaseBinding(Guid ResourceId, Guid RequestId, Guid GrantId, Guid LeaseId,
    int WindowsSessionId, string SubjectSid, AccessRdpEndpoint RdpEndpoint, DateTimeOffset ExpiresAt);
