/*
 * Turns a privileged recovery IPC request into a verified submission. The request must name the
 * recovery operation, and its embedded signed command must pass verification against separately
 * loaded credentials. That command must also match the request id and the current boot.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanlato.Agent.Core;

public sealed record VerifiedGapRecoverySubmission(Guid RequestId,CollectorGapRecoveryAuthorization Authorization,string SignedEnvelopeSha256);

public static class GapRecoverySubmissionVerifier {
    public static VerifiedGapRecoverySubmission Verify(AuthorizedIpcCommand command,AgentV3Credentials independentlyLoadedCredentials,DateTimeOffset nowUtc,Guid expectedBootId){
        ArgumentNullException.ThrowIfNull(command);ArgumentNullException.ThrowIfNull(independentlyLoadedCredentials);
        if(command.Type!="recovery.submit"||command.Operation!="collector.gap_recover"||command.RequestId==Guid.Empty)throw new UnauthorizedAccessException("Privileged recovery IPC command rejected.");
        var signed=command.Payload.GetProperty("signed_command").GetRawText();
        // The bound counts UTF-16 characters of the raw JSON: 2 admits the smallest object "{}",
        // and 48*1024 gives 49,152.
        if(signed.Length is<2 or>48*1024)throw new InvalidDataException("Signed recovery envelope bounds rejected.");
        byte[] encoded=Encoding.UTF8.GetBytes(signed);
        var verified=AgentV3CommandVerifier.Verify(encoded,independentlyLoadedCredentials,nowUtc);
        if(verified.CommandId!=command.RequestId||verified is null||verified.Type!="collector.gap_recover"||verified.GapRecovery is null)throw new UnauthorizedAccessException("Recovery IPC request is not bound to the signed command.");
        if(expectedBootId==Guid.Empty||verified.GapRecovery.BootId!=expectedBootId)throw new UnauthorizedAccessException("Recovery command is not bound to the current Windows boot.");
        // The returned hash is lowercase hex SHA-256 over the exact UTF-8 bytes that were
        // verified.
        return new(command.RequestId,verified.GapRecovery,Convert.ToHexString(SHA256.HashData(encoded)).ToLowerInvariant());
    }
}
