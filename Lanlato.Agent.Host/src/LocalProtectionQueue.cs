/*
 * Drives a file handshake between the state store and outside processes, using per-ban request
 * files in the queue directory and event and policy files in the outbox directory. Each Step runs
 * in a fixed order: it takes in a policy snapshot, acknowledges transport receipts, consumes
 * firewall receipts, stages apply and remove requests, and then spools pending events as ready
 * files. A request moves from prepared to ready only after the store grants its fence, so a
 * leftover prepared file is reused on a later pass rather than rebuilt. RecoverStaged promotes
 * prepared apply files for bans that are already fenced. Every file is bounded JSON.
 */
using Lanlato.Agent.Core;
using Lanlato.Agent.Store;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class LocalProtectionQueue
{
    /// <summary>
    /// A single byte budget bounds both reads and writes of queue and outbox files.
    /// </summary>
    private const int MaxFileBytes = 32 * 1024;
    /// <summary>
    /// Deserialization fails on JSON members that do not map to the target type, and it enforces
    /// required constructor parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true };
    private readonly StateStore store;
    private readonly string directory;
    private readonly string outboxDirectory;
    private readonly StoreBinding binding;

    public LocalProtectionQueue(StateStore store, string directory, string outboxDirectory, StoreBinding binding)
    {
        this.store = store;
        // Paths are made absolute and have any trailing separator removed. They are then used
        // directly with Path.Combine and EnumerateFiles.
        this.directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        this.outboxDirectory = Path.GetFullPath(outboxDirectory).TrimEnd(Path.DirectorySeparatorChar);
        this.binding = binding;
        // The constructor never creates either directory, so both must already exist.
        if (!Directory.Exists(this.directory)) throw new DirectoryNotFoundException("Protection queue is not provisioned.");
        if (!Directory.Exists(this.outboxDirectory)) throw new DirectoryNotFoundException("Transport outbox is not provisioned.");
    }

    /// <summary>
    /// Returns true if an apply request exists at any stage: prepared, ready or receipt.
    /// </summary>
    public bool HasDurableApply(Guid banId) => File.Exists(PathFor(banId, "apply", "prepared")) || File.Exists(PathFor(banId, "apply", "ready")) || File.Exists(PathFor(banId, "apply", "receipt"));

    public void RecoverStaged()
    {
        // Only up to 100 dispatch_fenced bans are scanned. For each, a prepared apply file with no
        // ready file gets the final move from EnsureApply that never happened.
        foreach (var banId in store.GetBansByStatus("dispatch_fenced", DateTimeOffset.UtcNow, 100))
        {
            var prepared = PathFor(banId, "apply", "prepared");
            var ready = PathFor(banId, "apply", "ready");
            // The existence check comes first because File.Move without overwrite would throw if
            // ready already existed.
            if (File.Exists(prepared) && !File.Exists(ready)) File.Move(prepared, ready);
        }
    }

    public void Step(DateTimeOffset now)
    {
        // The policy is applied before any ban lists are read in this step.
        ProcessPolicy(now);
        ProcessOutboxReceipts(now);
        ProcessReceipts(now, "apply");
        ProcessReceipts(now, "remove");
        // Each status list is capped at 16 bans per step. Active bans go through EnsureRemove, the
        // same as pending_remove bans.
        foreach (var banId in store.GetBansByStatus("pending_apply", now, 16)) EnsureApply(banId, now);
        foreach (var banId in store.GetBansByStatus("active", now, 16)) EnsureRemove(banId, now);
        foreach (var banId in store.GetBansByStatus("pending_remove", now, 16)) EnsureRemove(banId, now);
        PublishOutbox();
    }

    private void ProcessPolicy(DateTimeOffset now)
    {
        var ready = Path.Combine(outboxDirectory, "policy.ready");
        if (!File.Exists(ready)) return;
        // The policy file is allowed up to 64 KiB, which is more than the queue file budget.
        var policy = AgentV3Wire.DeserializeBounded<AgentPolicySnapshot>(File.ReadAllBytes(ready), 64 * 1024);
        // A mismatch throws before the store changes or the file is deleted, so the same file
        // fails again on the next Step.
        if (policy.OrganizationId != binding.Scope.OrganizationId || policy.ServerId != binding.Scope.ServerId) throw new UnauthorizedAccessException("Policy snapshot scope mismatch.");
        store.ApplyPolicy(policy.PolicyVersion, policy.Allowlist, now, policy.ManualUnbans, policy.ManualBlocks);
        File.Delete(ready);
    }

    private void ProcessOutboxReceipts(DateTimeOffset now)
    {
        // At most 64 receipts are handled per step. An exception ends the loop and leaves the
        // remaining receipts in place.
        foreach (var path in Directory.EnumerateFiles(outboxDirectory, "*.event.receipt").Take(64))
        {
            var receipt = Read<TransportEventReceipt>(path);
            // The file name must equal the OutboxId inside the receipt. A receipt naming one id
            // that sits in another id's file is rejected.
            if (Path.GetFileName(path) != $"{receipt.OutboxId:D}.event.receipt") throw new InvalidDataException("Transport receipt name mismatch.");
            store.AcknowledgeOutbox(receipt.OutboxId, now);
            File.Delete(path);
        }
    }

    private void PublishOutbox()
    {
        foreach (var item in store.ReadPendingOutbox(32))
        {
            var ready = Path.Combine(outboxDirectory, $"{item.Id:D}.event.ready");
            // The item is skipped while its ready file is pending or its receipt is not yet
            // acknowledged, so it is never spooled twice.
            if (File.Exists(ready) || File.Exists(Path.Combine(outboxDirectory, $"{item.Id:D}.event.receipt"))) continue;
            // local_rule_verified maps to local_ban and rules_absent_verified maps to local_unban.
            // Any other kind becomes component_state, with the kind carried as state.
            var type = item.Kind is "local_rule_verified" ? "local_ban" : item.Kind is "rules_absent_verified" ? "local_unban" : "component_state";
            // An AttemptCount of 0 is reported as portal_manual, and any other count as
            // local_threshold.
            var payload = type is "local_ban"
                ? JsonSerializer.SerializeToElement(new { source_ip = item.SourceIp, expires_at = item.ExpiresUtc, attempt_count = item.AttemptCount, target_server_id = binding.Scope.ServerId, reason = item.AttemptCount == 0 ? "portal_manual" : "local_threshold" })
                : type is "local_unban"
                    ? JsonSerializer.SerializeToElement(new { source_ip = item.SourceIp, expires_at = item.ExpiresUtc, target_server_id = binding.Scope.ServerId, reason = item.ManualUnban ? "manual" : BanTelemetry.LocalUnbanReason(item.CreatedUtc, item.ExpiresUtc) })
                    : JsonSerializer.SerializeToElement(new { state = item.Kind, ban_id = item.BanId, source_ip = item.SourceIp, target_server_id = binding.Scope.ServerId });
            WriteNew(ready, new TransportSpoolEvent(item.Id, new AgentV3Event(item.Id, type, item.CreatedUtc, payload)));
        }

        // Agent events use the same ready and receipt naming, and they are skipped under the same
        // rule.
        foreach (var item in store.ReadPendingAgentEvents(32))
        {
            var ready = Path.Combine(outboxDirectory, $"{item.Id:D}.event.ready");
            if (File.Exists(ready) || File.Exists(Path.Combine(outboxDirectory, $"{item.Id:D}.event.receipt"))) continue;
            WriteNew(ready, new TransportSpoolEvent(item.Id, new AgentV3Event(item.Id, item.Type, item.OccurredAt, item.Payload)));
        }
    }

    private void EnsureApply(Guid banId, DateTimeOffset now)
    {
        var ready = PathFor(banId, "apply", "ready");
        if (File.Exists(ready)) return;
        var prepared = PathFor(banId, "apply", "prepared");
        // Reusing a prepared file keeps both transaction ids stable across retries. Otherwise
        // fresh ids are minted and the leases come from the store.
        var request = File.Exists(prepared) ? Read<FirewallDispatchRequest>(prepared) : new FirewallDispatchRequest(Guid.NewGuid(), Guid.NewGuid(), "apply", banId, store.GetFirewallLeases(banId));
        Validate(request, "apply", banId);
        // The request is written durably before the fence is requested, so the fence transaction
        // id is already on disk when the store records it.
        if (!File.Exists(prepared)) WriteNew(prepared, request);
        var grant = store.FenceBan(request.FenceTransactionId, banId, now);
        var ban = store.GetBan(banId) ?? throw new InvalidDataException("Fenced ban disappeared.");
        // Dispatch proceeds if the fence was granted now or the ban is already dispatch_fenced
        // from an earlier grant.
        if (!grant.DispatchAllowed && ban.Status != "dispatch_fenced") throw new InvalidOperationException("Apply fence was not granted.");
        File.Move(prepared, ready, false);
    }

    private void EnsureRemove(Guid banId, DateTimeOffset now)
    {
        var ready = PathFor(banId, "remove", "ready");
        if (File.Exists(ready)) return;
        var prepared = PathFor(banId, "remove", "prepared");
        var request = File.Exists(prepared) ? Read<FirewallDispatchRequest>(prepared) : new FirewallDispatchRequest(Guid.NewGuid(), Guid.NewGuid(), "remove", banId, store.GetFirewallLeases(banId));
        Validate(request, "remove", banId);
        if (!File.Exists(prepared)) WriteNew(prepared, request);
        var transition = store.RequestRemoval(request.FenceTransactionId, banId, now);
        // Only pending_remove and removed are accepted as outcomes.
        if (transition.Status is not ("pending_remove" or "removed")) throw new InvalidOperationException("Removal fence was not granted.");
        // When the ban is already removed, no firewall dispatch is needed, so the prepared request
        // is discarded instead of being promoted.
        if (transition.Status == "removed") File.Delete(prepared);
        else File.Move(prepared, ready, false);
    }

    private void ProcessReceipts(DateTimeOffset now, string operation)
    {
        // At most 32 receipts are handled per operation per step.
        foreach (var receiptPath in Directory.EnumerateFiles(directory, "*." + operation + ".receipt").Take(32))
        {
            var receipt = Read<FirewallDispatchReceipt>(receiptPath);
            // The receipt is paired with the ready request for its ban. If that file is absent,
            // Read throws.
            var requestPath = PathFor(receipt.BanId, operation, "ready");
            var request = Read<FirewallDispatchRequest>(requestPath);
            Validate(request, operation, receipt.BanId);
            // The receipt must echo the request's ReceiptTransactionId, the operation and that
            // operation's verified status, and its completion time must have a zero offset.
            if (receipt.TransactionId != request.ReceiptTransactionId || receipt.Operation != operation ||
                receipt.Status != (operation == "apply" ? "local_rule_verified" : "rules_absent_verified") ||
                receipt.CompletedUtc.Offset != TimeSpan.Zero) throw new InvalidDataException("Protection receipt binding rejected.");
            if (operation == "apply") store.RecordLocalApplied(receipt.TransactionId, receipt.BanId, receipt.RuleIds, now);
            else store.RecordAbsent(receipt.TransactionId, receipt.BanId, receipt.RuleIds, now);
            // Both files are deleted only after the store has recorded the outcome.
            File.Delete(receiptPath);
            File.Delete(requestPath);
        }
    }

    private void Validate(FirewallDispatchRequest request, string operation, Guid banId)
    {
        // The request needs exactly two leases, each bound to this ban, this installation and this
        // scope, before any lease's own Validate runs.
        if (request.Operation != operation || request.BanId != banId || request.FenceTransactionId == Guid.Empty || request.ReceiptTransactionId == Guid.Empty ||
            request.Leases.Length != 2 || request.Leases.Any(lease => lease.BanId != banId || lease.InstallationId != binding.InstallationId || lease.Scope != binding.Scope)) throw new InvalidDataException("Protection request binding rejected.");
        foreach (var lease in request.Leases) lease.Validate();
    }

    /// <summary>
    /// For example, this gives "&lt;ban guid&gt;.apply.ready" inside the queue directory.
    /// </summary>
    private string PathFor(Guid banId, string operation, string suffix) => Path.Combine(directory, $"{banId:D}.{operation}.{suffix}");

    private static T Read<T>(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files of zero bytes or over the budget are rejected before parsing.
        if (stream.Length is < 1 or > MaxFileBytes) throw new InvalidDataException("Protection queue file bounds rejected.");
        // A JSON null literal deserializes to null and is treated as empty.
        return JsonSerializer.Deserialize<T>(stream, Options) ?? throw new InvalidDataException("Protection queue file is empty.");
    }

    private static void WriteNew<T>(string path, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        if (bytes.Length > MaxFileBytes) throw new InvalidDataException("Protection request exceeds file budget.");
        // CreateNew throws if the file already exists. WriteThrough together with Flush(true)
        // pushes the bytes to disk before the method returns.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.Flush(true);
    }
}
