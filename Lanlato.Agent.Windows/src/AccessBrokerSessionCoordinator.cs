/*
 * Runs one brokered access session from lease consumption to teardown. It consumes a lease,
 * optionally projects the grant, records the WFP plan in the journal as prepared, and activates
 * it. It then launches the client process and waits for process exit, transport completion, expiry
 * or caller cancellation. Teardown deactivates the permit, ends the process, stops the projection
 * and rethrows any failure. Only after all of that does it deactivate the block and clear the
 * journal entry.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Lanlato.Access.Core;

namespace Lanlato.Agent.Windows;

/// <summary>
/// Owns one complete Windows authority generation from consumption through process, transport, and WFP teardown.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccessBrokerSessionCoordinator
{
    private readonly AccessBrokerLeaseRegistry registry;
    private readonly AccessWfpBrokerCoordinator wfp;
    private readonly IAccessBrokerPlanJournal journal;
    private readonly IAccessInteractiveProcessLauncher launcher;
    private readonly string windowsDirectory;
    private readonly string expectedClientImagePath;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Optional projection. When set, it rewrites the grant, is started after WFP activation, races
    /// its Completion against process exit, and is stopped during teardown.
    /// </summary>
    private readonly IAccessBrokerEndpointProjection? afterAuthorize;
    /// <summary>
    /// When present, this token ends the session by time in place of the fixed timer based on the
    /// plan's expiry.
    /// </summary>
    private readonly RenewableLeaseDeadline? authorityDeadline;

    public AccessBrokerSessionCoordinator(
        AccessBrokerLeaseRegistry registry,
        AccessWfpBrokerCoordinator wfp,
        IAccessBrokerPlanJournal journal,
        IAccessInteractiveProcessLauncher launcher,
        string windowsDirectory,
        string expectedClientImagePath,
        Func<DateTimeOffset>? utcNow = null,
        IAccessBrokerEndpointProjection? projection = null,
        RenewableLeaseDeadline? authority = null)
    {
        this.registry = registry;
        this.wfp = wfp;
        this.journal = journal;
        this.launcher = launcher;
        this.windowsDirectory = windowsDirectory;
        this.expectedClientImagePath = expectedClientImagePath;
        this.clock = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.afterAuthorize = projection;
        this.authorityDeadline = authority;
    }

    /// <summary>
    /// Consumes one exclusive lease, activates the WFP plan, launches the user transport, and waits for the process
    /// to exit, the transport to stop, the authority to expire, or a stop request. The lease is consumed up front, so
    /// another user attempt requires a new lease.
    /// </summary>
    public async Task<AccessBrokerSessionOutcome> RunAsync(
        AccessBrokerConnectRequest request,
        VerifiedInteractivePipePeer peer,
        CancellationToken cancellationToken = default,
        Action<AccessInteractiveProcessReceipt>? onStarted = null)
    {
        // The lease is consumed before any other step, so a later failure does not give it back.
        AccessBrokerAuthorizedRequest grant = this.registry.AuthorizeAndConsume(request, peer);
        if (this.afterAuthorize is not null)
            grant = this.afterAuthorize.Project(grant);

        DateTimeOffset requestedAt = this.clock();
        // A clock returning, for example, a +02:00 offset throws here, before the journal or WFP
        // are touched.
        if (requestedAt.Offset != TimeSpan.Zero)
            throw new InvalidOperationException("Access broker clock must be UTC.");
        AccessWfpBrokerPlan plan = AccessWfpBrokerPlan.Create(grant.Binding, this.windowsDirectory, requestedAt);
        IAccessInteractiveProcess? process = null;
        bool permitDeactivated = false;
        // This runs before the try, so the plan is journaled before any WFP change. Only
        // ClearExact at the very end removes it.
        this.journal.SavePrepared(plan);
        try
        {
            await this.wfp.ActivateAsync(plan, cancellationToken).ConfigureAwait(false);
            if (this.afterAuthorize is not null)
                await this.afterAuthorize.StartAsync(cancellationToken).ConfigureAwait(false);
            process = this.launcher.Launch(grant, plan, this.expectedClientImagePath);
            onStarted?.Invoke(process.Receipt);

            // Example: ExpiresAt 12:00:10 and now 12:00:04 gives a 6-second limit. Zero or less
            // returns AuthorityExpired, and the outer finally still tears everything down.
            TimeSpan remaining = plan.ExpiresAt - this.clock();
            if (remaining <= TimeSpan.Zero)
                return new AccessBrokerSessionOutcome(process.Receipt, AccessBrokerSessionEndReason.AuthorityExpired);

            using CancellationTokenSource sessionStop = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                this.authorityDeadline?.Token ?? CancellationToken.None);
            // Without a renewable deadline, the remaining time becomes a one-shot timeout on the
            // linked source.
            if (this.authorityDeadline is null)
                sessionStop.CancelAfter(remaining);
            try
            {
                Task<uint> exitTask = process.WaitForExitAsync(sessionStop.Token);
                // If the transport completes first, awaiting its Completion surfaces its own
                // exception. If it completed cleanly, the IOException is thrown instead.
                if (this.afterAuthorize is not null &&
                    await Task.WhenAny(exitTask, this.afterAuthorize.Completion).ConfigureAwait(false) != exitTask)
                {
                    await this.afterAuthorize.Completion.ConfigureAwait(false);
                    throw new IOException("Access user transport stopped unexpectedly.");
                }

                uint exitCode = await exitTask.ConfigureAwait(false);
                return new AccessBrokerSessionOutcome(
                    process.Receipt,
                    AccessBrokerSessionEndReason.ProcessExited,
                    exitCode);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new AccessBrokerSessionOutcome(
                    process.Receipt,
                    AccessBrokerSessionEndReason.AuthorityExpired);
            }
            catch (OperationCanceledException)
            {
                return new AccessBrokerSessionOutcome(
                    process.Receipt,
                    AccessBrokerSessionEndReason.StopRequested);
            }
            finally
            {
                // Cancelling here ends any wait still pending on the process before teardown
                // starts.
                sessionStop.Cancel();
            }
        }
        finally
        {
            // Teardown passes CancellationToken.None so a cancelled caller cannot interrupt
            // cleanup.
            Exception? permitFailure = null;
            try
            {
                await this.wfp.DeactivatePermitAsync(plan, CancellationToken.None).ConfigureAwait(false);
                permitDeactivated = true;
            }
            catch (Exception ex)
            {
                permitFailure = ex;
            }

            Exception? cleanupFailure = null;
            Exception? processFailure = null;
            // Process stays null when activation, projection start or launch threw, so there is
            // nothing to terminate.
            if (process is not null)
            {
                try
                {
                    try
                    {
                        await process.TerminateAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        processFailure = ex;
                    }

                    // Disposal runs even if termination failed. The termination error is rethrown
                    // afterwards and recorded as the cleanup failure.
                    await process.DisposeAsync().ConfigureAwait(false);
                    if (processFailure is not null)
                        ExceptionDispatchInfo.Capture(processFailure).Throw();
                }
                catch (Exception ex)
                {
                    cleanupFailure = ex;
                }
            }

            // StopAsync is not wrapped. If it throws, the remaining steps below are skipped.
            if (this.afterAuthorize is not null)
                await this.afterAuthorize.StopAsync().ConfigureAwait(false);

            // A process cleanup failure takes precedence over a permit failure. Either one thrown
            // here replaces the try block's return value or exception.
            if (cleanupFailure is not null)
                ExceptionDispatchInfo.Capture(cleanupFailure).Throw();

            if (permitFailure is not null)
                ExceptionDispatchInfo.Capture(permitFailure).Throw();

            // The block is removed and the journal cleared only when the permit was deactivated
            // and no earlier failure was thrown. Otherwise the plan remains journaled.
            if (permitDeactivated)
            {
                await this.wfp.DeactivateBlockAsync(plan, CancellationToken.None).ConfigureAwait(false);
                this.journal.ClearExact(plan);
            }
        }
    }
}
