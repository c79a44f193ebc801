/*
 * Pairs a correlation id with a lease id; the JSON omits ReportPath when it is null, which is its
 * default.
 */
using System.Text.Json.Serialization;

namespace Lanlato.Agent.Windows;

public sealed record AccessClientTrafficRequest(
    Guid CorrelationId,
    Guid LeaseId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ReportPath = null);
