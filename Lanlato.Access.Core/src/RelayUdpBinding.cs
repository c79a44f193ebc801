using System.Net;

namespace Lanlato.Access.Core;

/// <summary>
/// The result of an authenticated relay UDP bind: the role the relay confirmed, the session's end,
/// and the relay endpoint the datagrams go to.
/// </summary>
public sealed record RelayUdpBinding(
    string Role,
    DateTimeOffset SessionExpiresAt,
    IPEndPoint Endpoint);
