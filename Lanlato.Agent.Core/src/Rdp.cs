/*
 * Decides how a logon-failure event is treated: counted as a credential failure, only monitored,
 * or raised as an operational alert, each with a reason string.
 */
using System.Text.Json;
namespace Lanlato.Agent.Core;
public enum FailureDisposition { MonitorOnly, CountCredentialFailure, OperationalAlert }
public sealed record FailureClassification(FailureDisposition Disposition, string Reason);

public static class RdpFailureClassifier
{
    public static FailureClassification Classify(int eventId,int logonType,uint status,uint subStatus,bool nlaFlowVerified=false)
    {
        if(eventId!=4625)return Monitor("not_primary_failure_event");
        // A nonzero sub-status takes precedence. For example, status 0xC000006D with sub-status
        // 0xC000006A gives bad_password.
        var sub=subStatus==0?status:subStatus;
        // Checked before the logon-type filter, so these codes raise an alert for any logon type.
        if(sub is 0xC000005E or 0xC0000133 or 0xC0000192)return new(FailureDisposition.OperationalAlert,"authentication_infrastructure");
        // Only logon type 10, or type 3 when the caller confirms the NLA flow, can be counted.
        // Type 3 without that confirmation gets its own reason.
        if(logonType!=10 && !(logonType==3 && nlaFlowVerified))return Monitor(logonType==3?"nla_flow_adapter_not_accepted":"not_remote_interactive");
        return sub switch
        {
            0xC000006A=>new(FailureDisposition.CountCredentialFailure,"bad_password"),
            0xC0000064=>new(FailureDisposition.CountCredentialFailure,"unknown_user"),
            0xC000006D when subStatus==0=>new(FailureDisposition.CountCredentialFailure,"invalid_credentials"),
            0xC0000072 or 0xC0000234 => Monitor("account_locked_or_disabled"),
            0xC000006F or 0xC000015B or 0xC0000070 => Monitor("logon_restriction"),
            0xC0000071 or 0xC0000224 or 0xC0000193 => Monitor("credential_expiry_or_change"),
            0xC000005E or 0xC0000133 or 0xC0000192 => new(FailureDisposition.OperationalAlert,"authentication_infrastructure"),
            _=>Monitor("unrecognized_status")
        };
    }
    private static FailureClassification Monitor(string reason)=>new(FailureDisposition.MonitorOnly,reason);
}
