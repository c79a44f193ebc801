/*
 * Two immutable records pair a source IP string with an expiry time.
 */
using System;
using System.Text.Json;

namespace Lanlato.Agent.Core;

public sealed record AgentManualUnban(string SourceIp, DateTimeOffset ExpiresAt);
public sealed record AgentManualBlock(string SourceIp, DateTimeOffset ExpiresAt);
