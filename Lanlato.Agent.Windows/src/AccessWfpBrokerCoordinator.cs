/*
 * Installs and removes a block filter and a permit filter through an injected filter engine. A
 * one-slot semaphore lets only one activation or removal run at a time. Activation first checks
 * that the clock reads UTC and is before both the activation deadline and the expiry. It then
 * makes sure the block filter is in place and adds the permit. After every add or remove, an
 * observe must report Exact or Missing. If permit setup fails after the permit may have been
 * installed, the permit is removed before the error propagates.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Lanlato.Access.Core;
using Microsoft.Win32.SafeHandles;

namespace Lanlato.Agent.Windows;

public sealed class AccessWfpBrokerCoordinator
{
    private readonly IAccessWfpFilterEngine engine;
    /// <summary>
    /// The same gate is taken by activation and by every removal path, so their
    /// observe-change-observe sequences never interleave on the engine.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Injected so a caller can supply the time; it defaults to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    public AccessWfpBrokerCoordinator(IAccessWfpFilterEngine engine,
        Func<DateTimeOffset>? utcNow = null)
    {
        this.engine = engine;
        clock = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<AccessWfpActivationReceipt> ActivateAsync(
        AccessWfpBrokerPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var permitMayExist = false;
        try
        {
            var now = clock();
            // A non-zero offset is rejected outright. Both bounds are exclusive, so a now equal to
            // ActivationDeadline already fails.
            if (now.Offset != TimeSpan.Zero || now >= plan.ActivationDeadline ||
                now >= plan.ExpiresAt)
                throw new InvalidOperationException(
                    "WFP broker activation window expired.");
            // The block filter must report Exact before the permit is touched. A conflict or
            // failed verification throws here, before any permit is added.
            await EnsureExactAsync(plan.BlockFilter, plan.OwnershipTag,
                cancellationToken).ConfigureAwait(false);
            try
            {
                var observed = await engine.ObserveAsync(plan.PermitFilter,
                    plan.OwnershipTag, cancellationToken).ConfigureAwait(false);
                if (observed == AccessWfpFilterState.Conflict)
                    throw new InvalidDataException(
                        "Conflicting WFP permit filter exists.");
                // A permit already observed as Exact is treated as belonging to this plan, so a
                // later failure removes it as well.
                permitMayExist = observed == AccessWfpFilterState.Exact;
                if (!permitMayExist)
                {
                    // Set before AddAsync, since an add that fails or is cancelled may already
                    // have installed the permit.
                    permitMayExist = true;
                    await engine.AddAsync(plan.PermitFilter, plan.OwnershipTag,
                        cancellationToken).ConfigureAwait(false);
                }
                // The permit is re-observed even after a successful add, and anything but Exact
                // throws into the cleanup below.
                if (await engine.ObserveAsync(plan.PermitFilter,
                        plan.OwnershipTag, cancellationToken)
                        .ConfigureAwait(false) != AccessWfpFilterState.Exact)
                    throw new IOException("WFP permit filter verification failed.");
            }
            catch
            {
                // CancellationToken.None lets cleanup run even when activation was cancelled. The
                // block filter is left installed. If cleanup throws, its exception replaces the
                // original one.
                if (permitMayExist)
                    await RemoveAndVerifyAsync(plan.PermitFilter, plan.OwnershipTag,
                        CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            // The receipt carries the time checked on entry, not the time activation finished.
            return new AccessWfpActivationReceipt(plan.LeaseId, plan.GrantId, now,
                plan.ExpiresAt);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task DeactivateAsync(AccessWfpBrokerPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The permit is removed before the block. If permit removal throws, the block removal
            // is not attempted.
            await RemoveAndVerifyAsync(plan.PermitFilter, plan.OwnershipTag,
                cancellationToken).ConfigureAwait(false);
            await RemoveAndVerifyAsync(plan.BlockFilter, plan.OwnershipTag,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Single-filter removals take the same gate, so they wait for any activation in progress.
    /// </summary>
    public Task DeactivatePermitAsync(AccessWfpBrokerPlan plan,
        CancellationToken cancellationToken = default) =>
        RemoveSerializedAsync(plan.PermitFilter, plan.OwnershipTag,
            cancellationToken);

    public Task DeactivateBlockAsync(AccessWfpBrokerPlan plan,
        CancellationToken cancellationToken = default) =>
        RemoveSerializedAsync(plan.BlockFilter, plan.OwnershipTag, cancellationToken);

    private async Task RemoveSerializedAsync(AccessWfpFilterSpec filter,
        string ownershipTag, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RemoveAndVerifyAsync(filter, ownershipTag, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The filter is added only when Missing, and an Exact filter is left as is. Either way it must
    /// then observe as Exact. The error texts name the block filter whatever filter is passed.
    /// </summary>
    private async Task EnsureExactAsync(AccessWfpFilterSpec filter,
        string ownershipTag, CancellationToken cancellationToken)
    {
        var state = await engine.ObserveAsync(filter, ownershipTag, cancellationToken)
            .ConfigureAwait(false);
        if (state == AccessWfpFilterState.Conflict)
            throw new InvalidDataException("Conflicting WFP block filter exists.");
        if (state == AccessWfpFilterState.Missing)
            await engine.AddAsync(filter, ownershipTag, cancellationToken)
                .ConfigureAwait(false);
        if (await engine.ObserveAsync(filter, ownershipTag, cancellationToken)
                .ConfigureAwait(false) != AccessWfpFilterState.Exact)
            throw new IOException("WFP block filter verification failed.");
    }

    private async Task RemoveAndVerifyAsync(AccessWfpFilterSpec filter,
        string ownershipTag, CancellationToken cancellationToken)
    {
        // Only Conflict stops the removal. Missing still goes on to RemoveExactAsync.
        if (await engine.ObserveAsync(filter, ownershipTag, cancellationToken)
                .ConfigureAwait(false) == AccessWfpFilterState.Conflict)
            throw new InvalidDataException(
                "WFP filter ownership changed during cleanup.");
        await engine.RemoveExactAsync(filter, ownershipTag, cancellationToken)
            .ConfigureAwait(false);
        // Removal counts as done only when the engine then reports Missing.
        if (await engine.ObserveAsync(filter, ownershipTag, cancellationToken)
                .ConfigureAwait(false) != AccessWfpFilterState.Missing)
            throw new IOException("WFP filter removal verification failed.");
    }
}
