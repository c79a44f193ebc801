namespace Lanlato.Agent.Windows;

/// <summary>
/// The journal stores these as numbers, so members are only ever appended.
/// </summary>
public enum AccessWfpConditionKind { Protocol, RemoteAddress, RemotePort, LocalAddress, AppId, BrokerAppId, UserSid }

public enum AccessWfpAddressFamily { Ipv4, Ipv6 }

/// <summary>
/// The engine maps these to its own FWP action constants.
/// </summary>
public enum AccessWfpAction { Block, Permit }

/// <summary>
/// Conflict covers any filter under the key that differs from the spec or its ownership tag.
/// </summary>
public enum AccessWfpFilterState { Missing, Exact, Conflict }

/// <summary>
/// The native FWP_DATA_TYPE numbers: the engine writes them into FWP_VALUE0.type as they are and
/// compares them on read-back.
/// </summary>
public enum AccessWfpNativeDataType
{
    UInt8 = 1,
    UInt16 = 2,
    UInt32 = 3,
    UInt64 = 4,
    ByteArray16 = 11,
    ByteBlob = 12,
    SecurityDescriptor = 14,
    Ipv6AddressAndMask = 0x101
}

public interface IAccessWfpFilterEngine
{
    Task<AccessWfpFilterState> ObserveAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken);
    Task AddAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken);
    Task RemoveExactAsync(AccessWfpFilterSpec filter, string ownershipTag, CancellationToken cancellationToken);
}
