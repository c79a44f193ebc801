/*
 * One record pairs an event with an outbox ID; a receipt carries only that ID.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Core;

public sealed record TransportSpoolEvent(Guid OutboxId, AgentV3Event Event);

public sealed record TransportEventReceipt(Guid OutboxId);
