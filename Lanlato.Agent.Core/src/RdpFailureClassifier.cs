/*
 * Maps an audit failure's status and substatus strings, plus its logon type, to a disposition and
 * a reason string that RdpAdmission.Evaluate uses to decide whether to count it. Arms are tried
 * top to bottom and the first match wins. eventId is part of the tuple but every arm ignores it.
 */
namespace Lanlato.Agent.Core;

/// <summary>
/// Only CountCredentialFailure leads to an admitted failure, and OperationalAlert sets the result's
/// alert flag.
/// </summary>
public enum FailureDisposition { CountCredentialFailure, NotRdpCredentialFailure, OperationalAlert }

public sealed record FailureClassification(FailureDisposition Disposition, string Reason);

public static class RdpFailureClassifier
{
    /// <summary>
    /// String matching is exact and case-sensitive, so a status written in another case or form
    /// falls through to the last two arms and is never counted.
    /// </summary>
    public static FailureClassification Classify(int eventId, int logonType, string status, string subStatus, bool nlaFlowEvidence) => (eventId, logonType, status, subStatus) switch
    {
        (_, _, "0xc000006d", "0xc0000064") => new(FailureDisposition.NotRdpCredentialFailure, "username_enumeration_or_unknown_user"),
        (_, _, "0xc000006d", "0xc000006a") => new(FailureDisposition.CountCredentialFailure, "credential_failure"),
        ( _, _, "0xc000006d", "0xc0000234") => new(FailureDisposition.CountCredentialFailure, "account_locked"),
        (_, _, "0xc000006d", "0xc0000072") => new(FailureDisposition.CountCredentialFailure, "account_disabled"),
        (_, _, "0xc000006d", "0xc000015b") => new(FailureDisposition.CountCredentialFailure, "logon_type_not_granted"),
        (_, _, "0xc000006d", "0xc0000070") => new(FailureDisposition.CountCredentialFailure, "workstation_restriction"),
        (_, _, "0xc000006d", "0xc0000193") => new(FailureDisposition.CountCredentialFailure, "account_expired"),
        (_, _, "0xc000006d", "0xc0000071") => new(FailureDisposition.CountCredentialFailure, "password_expired"),
        (_, _, "0xc000006d", "0xc0000133") => new(FailureDisposition.NotRdpCredentialFailure, "time_drift_not_credential_failure"),
        (_, _, "0xc000006d", "0xc00000dc") => new(FailureDisposition.NotRdpCredentialFailure, "service_policy_failure"),
        (_, _, "0xc000006d", "0xc000006e") => new(FailureDisposition.NotRdpCredentialFailure, "machine_or_constrained_account_failure"),
        (_, _, "0xc0000371", _) => new(FailureDisposition.OperationalAlert, "local_account_database_locked"),
        ( _, _, "0x80090302", "0x0") => new(FailureDisposition.OperationalAlert, "network_cryptographic_alert"),
        ( _, _, _, _) when logonType == 3 => new(FailureDisposition.NotRdpCredentialFailure, nlaFlowEvidence ? "network_logon_unmapped_reason" : "unqualified_logon_type_3"),
        _ => new(FailureDisposition.NotRdpCredentialFailure, "unmapped_reason")
    };
}
