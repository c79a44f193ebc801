/*
 * Declares records describing a local MFA begin request and the calling process and Windows
 * session.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Lanlato.Agent.Mfa;
public sealed record MfaPeer(int ProcessId, long ProcessCreationFileTimeUtc, int WindowsSessionId);
public sealed record MfaBeginRequest(Guid AttemptId, string ConnectionNonce, string SubjectSid,
    Guid BootId, MfaScenario Scenario, MfaPeer Peer);
