/*
 * Pairs an interactive process receipt with its session end reason and optional exit code.
 */
using Lanlato.Agent.Core;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;
public sealed record AccessBrokerSessionOutcome(AccessInteractiveProcessReceipt Process, AccessBrokerSessionEndReason Reason, uint? ExitCode = null);
