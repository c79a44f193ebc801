/*
 * Labels why a local ban was lifted by comparing UTC removal and expiry times; removal exactly at
 * expiry counts as local_expiry.
 */
namespace Lanlato.Agent.Core;

public static class BanTelemetry
{
    public static string LocalUnbanReason(
        DateTimeOffset removedUtc,
        DateTimeOffset expiresUtc) {
        if (removedUtc.Offset != TimeSpan.Zero ||
            expiresUtc.Offset != TimeSpan.Zero) {
            throw new ArgumentException("Unban telemetry timestamps must be UTC.");
        }
        return removedUtc < expiresUtc
            ? "server_allowlist"
            : "local_expiry";
    }
}
