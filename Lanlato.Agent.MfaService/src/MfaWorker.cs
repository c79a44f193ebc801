/*
 * Runs the MFA service: it opens the machine key, state store and optional policy key, derives a
 * boot identity, then starts a logon-request pipe listener and, when a policy key exists, a
 * provisioning listener, while writing a heartbeat file every five seconds. Both listeners share
 * one ServerClockTrust, which provisioning requests update and logon requests read. Each listener
 * serves one request per pipe instance: it verifies the peer, reads one frame, replies and appends
 * an audit line. A host stop or a failed heartbeat write cancels both listeners.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlato.Agent.Core;
using Lanlato.Agent.Mfa;
using Lanlato.Agent.Windows;

namespace Lanlato.Agent.MfaService;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class MfaWorker(
    MfaServiceConfiguration config,
    ILogger<MfaWorker> logger
) : BackgroundService
{
    /// <summary>
    /// Appends one JSON line per IPC outcome beside the heartbeat file; only type names and enum
    /// values are recorded, never message text or request contents.
    /// </summary>
    private static void WriteIpcAudit(MfaServiceConfiguration config, string stage, MfaWireRequestKind? requestKind = null, string? outcome = null, Exception? error = null, MfaProcessingDiagnostic diagnostic = MfaProcessingDiagnostic.None, MfaBeginDenial beginDenial = MfaBeginDenial.None)
    {
        try
        {
            // A heartbeat path with no directory throws here and is swallowed below, so no audit
            // line is written.
            string path = Path.Combine(Path.GetDirectoryName(config.HeartbeatPath) ?? throw new InvalidDataException("MFA heartbeat directory is unavailable."), "ipc-audit.jsonl");
            string previous = path + ".previous";
            // At 262,144 bytes (256 KiB) the log is moved over ".previous", so this code keeps at
            // most the current log and one older one.
            if (File.Exists(path) && new FileInfo(path).Length >= 262_144)
            {
                File.Move(path, previous, true);
            }
            string content = JsonSerializer.Serialize(new
            {
                schema_version = 1,
                timestamp_utc = DateTimeOffset.UtcNow.ToString("O"),
                stage,
                request_kind = requestKind?.ToString().ToLowerInvariant(),
                outcome,
                diagnostic = diagnostic == MfaProcessingDiagnostic.None ? null : diagnostic.ToString().ToLowerInvariant(),
                begin_denial = beginDenial == MfaBeginDenial.None ? null : beginDenial.ToString().ToLowerInvariant(),
                error_type = error?.GetType().Name
            });
            // UTF-8 without a byte order mark keeps every line a standalone JSON object.
            File.AppendAllText(path, content + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // Logon latency is time-bounded; audit loss must not add IPC work.
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // These resources live until ExecuteAsync returns, which happens only after both listeners
        // have finished in the finally block.
        using var machineKey = MfaCngKey.Open(config.KeyName);
        using var store = MfaStateStore.Open(
            config.DatabasePath,
            config.Binding
        );
        using var policyKey = LoadPolicyKey();
        var bootId = MfaBootIdentity.Derive(
            config.InstallationId,
            WindowsBootCounter.Read()
        );
        var clockTrust = new ServerClockTrust();
        // With activation allowed, a missing policy key throws and the service stops; with
        // activation off, processor stays null and ListenAsync answers every request Unavailable.
        MfaRequestProcessor? processor = config.ActivationAllowed
            ? new MfaRequestProcessor(
                store,
                machineKey,
                policyKey ?? throw new InvalidDataException("Active MFA requires a policy authority."),
                config.Binding,
                bootId
            )
            : null;

        // The listeners stop with the host, or when a failed heartbeat write ends this method.
        using var listeners = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        Task listener = ListenAsync(
            processor!,
            clockTrust,
            listeners.Token
        );
        // Without a policy key there is no provisioning pipe, and clock trust is never updated.
        Task provisioning = policyKey is null
            ? Task.CompletedTask
            : ListenProvisioningAsync(
                store,
                machineKey,
                policyKey,
                clockTrust,
                listeners.Token
            );
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            // The do-while writes the first heartbeat before the first five-second wait.
            do
            {
                var observedAt = DateTimeOffset.UtcNow;
                // Example line:
                // "2024-…Z|pid=1234|mfa=active|clock=trusted|boot=<guid>|db=<integrity>"; a write
                // failure leaves the loop through the finally block.
                await AtomicTextFile.WriteAsync(
                    config.HeartbeatPath,
                    $"{observedAt:O}|pid={Environment.ProcessId}|mfa={(processor is null ? "inactive-safe" : "active")}|clock={(clockTrust.IsTrusted(observedAt) ? "trusted" : "untrusted")}|boot={bootId:D}|db={store.Integrity()}{Environment.NewLine}",
                    stoppingToken
                );
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        finally
        {
            // Only cancellation this method requested is swallowed. Any other listener fault
            // propagates out of ExecuteAsync.
            listeners.Cancel();
            // Each listener is awaited separately so a fault in the first cannot skip waiting for
            // the second.
            try
            {
                await listener;
            }
            catch (OperationCanceledException)
                when (listeners.IsCancellationRequested)
            {
            }
            try
            {
                await provisioning;
            }
            catch (OperationCanceledException)
                when (listeners.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Returns null when no key is configured; otherwise the base64 SPKI must be consumed exactly
    /// and hold a 3072-bit RSA key, or the key is disposed and the error ends the service.
    /// </summary>
    private RSA? LoadPolicyKey()
    {
        if (config.PolicyPublicKeySpki is null)
        {
            return null;
        }
        RSA key = RSA.Create();
        try
        {
            byte[] spki = Convert.FromBase64String(
                config.PolicyPublicKeySpki
            );
            key.ImportSubjectPublicKeyInfo(spki, out int read);
            if (read != spki.Length || key.KeySize != 3072)
            {
                throw new CryptographicException();
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private async Task ListenAsync(
        MfaRequestProcessor processor,
        ServerClockTrust clockTrust,
        CancellationToken cancellation
    )
    {
        // The client must resolve to LogonUI.exe in the system directory and run as LocalSystem;
        // both are passed to the peer check.
        string exactAuthority = Path.Combine(
            Environment.SystemDirectory,
            "LogonUI.exe"
        );
        // A new pipe instance per request; the using disposes it when the iteration ends, whether
        // the reply succeeded or not.
        while (!cancellation.IsCancellationRequested)
        {
            // These locals record how far the request got, so a failure audit names the last stage
            // reached and any diagnostic already set.
            string stage = "listener_created";
            MfaWireRequestKind? requestKind = null;
            MfaProcessingDiagnostic diagnostic = MfaProcessingDiagnostic.None;
            MfaBeginDenial beginDenial = MfaBeginDenial.None;
            try
            {
                using NamedPipeServerStream pipe =
                    LocalPipeListener.Create(
                        config.InstallationId,
                        "mfa",
                        config.OwnerSid
                    );
                await pipe.WaitForConnectionAsync(cancellation);
                stage = "client_connected";
                VerifiedPipePeer verified =
                    PipePeerIdentity.VerifyRuntimeClient(
                        pipe,
                        exactAuthority,
                        new SecurityIdentifier(
                            WellKnownSidType.LocalSystemSid,
                            null
                        )
                            .Value
                    );
                // A request frame is limited to 8192 bytes and 750 ms, bounding logon latency.
                stage = "peer_verified";
                using JsonDocument frame = await IpcFrame.ReadAsync(
                    pipe,
                    TimeSpan.FromMilliseconds(750),
                    8192,
                    cancellation
                );
                MfaWireRequest request = MfaWireProtocol.ParseRequest(
                    frame.RootElement
                );
                requestKind = request.Kind;
                stage = "request_parsed";
                var peer = new MfaPeer(
                    verified.ProcessId,
                    verified.CreationTimeUtcTicks,
                    verified.WindowsSessionId
                );
                DateTimeOffset now = DateTimeOffset.UtcNow;
                byte[] response =
                    processor is null
                        ? MfaWireProtocol.Decision(
                            request.AttemptId,
                            request.ConnectionNonce,
                            MfaDecisionKind.Unavailable,
                            config.PolicyVersion
                        )
                        : processor.Process(
                            request,
                            peer,
                            now,
                            clockTrust.IsTrusted(now)
                        );
                // With no processor, the audit reports ActivationInactive rather than None.
                diagnostic = processor?.LastDiagnostic ?? MfaProcessingDiagnostic.ActivationInactive;
                beginDenial = processor?.LastBeginDenial ?? MfaBeginDenial.None;
                stage = "request_processed";
                using JsonDocument replyDocument = JsonDocument.Parse(response);
                JsonElement reply = replyDocument.RootElement;
                // The reply is parsed back only for the audit: a decision reply audits its
                // decision string, e.g. "allow", while any other type audits the type name.
                string replyType = reply.GetProperty("type").GetString() ??
                    "invalid";
                string? outcome = replyType == "decision" &&
                    reply.TryGetProperty("decision", out JsonElement decision)
                    ? decision.GetString()
                    : replyType;
                stage = "reply_ready";
                await IpcFrame.WriteAsync(
                    pipe,
                    response,
                    TimeSpan.FromMilliseconds(750),
                    8192,
                    cancellation
                );
                // Auditing happens only after the reply is fully written, so "reply_written" means
                // the client could read it.
                WriteIpcAudit(
                    config,
                    "reply_written",
                    requestKind,
                    outcome,
                    diagnostic: diagnostic,
                    beginDenial: beginDenial
                );
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Any failure gets no reply; the pipe is disposed and the loop opens a fresh
                // instance for the next client.
                WriteIpcAudit(
                    config,
                    stage,
                    requestKind,
                    error: exception,
                    diagnostic: diagnostic,
                    beginDenial: beginDenial
                );
                // Only the exception type is logged, keeping request data out of the service log.
                logger.LogWarning(
                    "MFA IPC connection quarantined: {Type}",
                    exception.GetType().Name
                );
            }
        }
    }
}
