/*
 * Immutable records model local users, events with JSON payloads, and an event batch request and
 * response; a null LastLogon is left out when serializing.
 */
using System;
using System.Text.Json.Serialization;
namespace Lanlato.Agent.Core;public sealed record AgentV3LocalUser(string Name,string Sid,bool Enabled,string? FullName=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]DateTimeOffset? LastLogon=null);
/// <summary>
/// Payload stays a JsonElement, so its shape isn't fixed by this record.
/// </summary>
public sealed record AgentV3Event(Guid EventId,string Type,DateTimeOffset OccurredAt,System.Text.Json.JsonElement Payload);
public sealed record AgentV3EventsRequest(Guid MessageId,long Sequence,long AgentEpoch,Guid InstallationId,AgentV3Event[] Events);
public sealed record AgentV3EventsResponse(int SchemaVersion,int Accepted,int Duplicates,bool Replayed);
