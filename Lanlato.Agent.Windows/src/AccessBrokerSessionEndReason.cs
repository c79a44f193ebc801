/*
 * Lists the reasons a broker session can end.
 */
namespace Lanlato.Agent.Windows;

public enum AccessBrokerSessionEndReason { ProcessExited, AuthorityExpired, StopRequested }
