/*
 * An immutable record with one flag, Recorded, for a reboot attempt.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;

namespace Lanlato.Agent.Supervisor;

internal sealed record WindowsRebootAttempt(bool Recorded);
