/*
 * Names the states of an Access connection session, from grant request through RDP launch to end
 * and cleanup.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Access.Core;

public enum AccessConnectionPhase
{
    Requesting,
    PendingEnforcement,
    TransportReady,
    RdpProcessLaunched,
    Denied,
    Revoked,
    Expired,
    LocalTransportStopped,
    Failed,
    CleanupPending,
}
