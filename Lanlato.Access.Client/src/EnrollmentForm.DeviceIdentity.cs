/*
 * Handles the device-identity side of the enrollment form. It restores a missing tunnel for an
 * approved device and rotates the per-user CNG device key. It rolls back failed rotations and
 * enrollments, removes the local registration, and refreshes summary and catalogue UI. Rotation is
 * written to the state store in stages: rotation_prepared, then rotation_unknown, then the
 * committed state. This lets a crash or failure be resolved from what was saved. The handlers
 * share the activeConnections map, the operation token source, stateStore and the status label,
 * and refuse to start while connections are open or another operation runs. Runtime configuration
 * comes from a config folder beside the application's own folder.
 */
using System.Drawing;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    /// <summary>
    /// Returns false when there is nothing to do: tunnelling or user isolation is off, the state is
    /// not an approved schema-4 record, connections are open, or a ready tunnel already exists.
    /// Throws when the SID is missing or the installation id does not match. Otherwise it confirms
    /// approval with the server using the active key, provisions the WireGuard binding and returns
    /// true.
    /// </summary>
    private async Task<bool> RecoverOwnedTunnelIfMissingAsync(
        AccessClientRuntimeConfiguration runtime,
        AccessClientState current,
        CancellationToken cancellationToken
    )
    {
        // Any active connection means a tunnel is already in use, so recovery is skipped rather
        // than rebuilding underneath it.
        if (
            !runtime.Enabled
            || !runtime.UserIsolationEnabled
            || current.Schema != 4
            || current.Status != "approved"
            || activeConnections.Count != 0
        )
        {
            return false;
        }
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent(
            System.Security.Principal.TokenAccessLevels.Query
        );
        var ownerSid =
            identity.User?.Value
            ?? throw new UnauthorizedAccessException(
                UiText.Get("TheCurrentUserSSIDIsUnavailable")
            );
        // The runtime derives an installation id from the caller's SID, and it must equal the
        // stored one, so state written under another Windows account cannot build a tunnel here.
        if (runtime.DeviceInstallationId(ownerSid) != current.InstallationId)
        {
            throw new UnauthorizedAccessException(
                UiText.Get("ClientTunnellingIsNotAllowedByTheConfiguration")
            );
        }
        NetworkInterface[] interfaces;
        // A failure to enumerate interfaces is rethrown as IOException with the
        // configuration-unavailable text, keeping the original as the inner exception.
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException error)
        {
            throw new IOException(
                UiText.Get("AccessConfigurationIsUnavailable"),
                error
            );
        }
        // Each interface is reduced to a (name, is-up) pair, and HasReadyTunnel judges readiness
        // for this installation id from those pairs alone.
        if (
            AccessClientUserIdentity.HasReadyTunnel(
                current.InstallationId,
                [
                    .. interfaces.Select(value =>
                        (
                            value.Name,
                            value.OperationalStatus
                                == OperationalStatus.Up
                        ))
                ]
            )
        )
        {
            return false;
        }
        status.Text = UiText.Get("CreatingTheSecureTunnel");
        // The status proof is signed with the currently active key generation, not a pending one.
        var signer = new AccessCngIdentitySigner(
            current.InstallationId,
            current.DeviceId,
            ownerSid,
            current.ActiveKeyGeneration
        );
        using var api = new AccessApiClient(runtime.PortalOrigin);
        var device = await api.GetDeviceStatusAsync(
            DeviceStatusProof.Prepare(signer),
            current.IdentityKeySha256,
            cancellationToken
        );
        // Any server status other than approved stops recovery before the broker is asked to
        // provision anything.
        if (device.Status != "approved")
        {
            throw new UnauthorizedAccessException(
                UiText.Get("StatusAccessRevoked")
            );
        }
        // Provisioning runs only after the server has confirmed approval with a fresh signed
        // proof.
        await SaveWireGuardBindingAsync(
            runtime,
            current,
            device,
            signer,
            cancellationToken
        );
        status.Text = UiText.Get(
            "SecureTunnelPreparedAndBoundToThisDevice"
        );
        return true;
    }

    /// <summary>
    /// The broker pipe is addressed by the runtime installation id, the broker peer and the state's
    /// installation id. The coordinator's returned state is saved only when provisioning completes;
    /// an exception leaves the stored state untouched.
    /// </summary>
    private async Task SaveWireGuardBindingAsync(
        AccessClientRuntimeConfiguration runtime,
        AccessClientState current,
        DeviceStatusResponse device,
        IAccessIdentitySigner signer,
        CancellationToken cancellationToken
    )
    {
        var pipe = new AccessBrokerWireGuardPipeClient(
            runtime.InstallationId,
            runtime.BrokerPeer,
            current.InstallationId
        );
        var nextState = await new AccessClientWireGuardBootstrapCoordinator(pipe)
            .ProvisionAsync(
                current,
                device,
                signer,
                cancellationToken
            );
        stateStore.Save(nextState);
    }

    /// <summary>
    /// Returns null when the runtime configuration is absent or disabled, when the application
    /// folder has no parent, or when IsAccessFailure accepts the thrown error.
    /// </summary>
    private static AccessClientSetupEnrollment? LoadSetupEnrollment()
    {
        try
        {
            var runtime = TryLoadRuntimeConfiguration();
            if (runtime is null || !runtime.Enabled)
            {
                return null;
            }
            // The trailing separator is trimmed so GetParent yields the folder above the
            // application folder. For example, …\Client\bin\ becomes …\Client\bin and then
            // …\Client, giving …\Client\config\access-client-setup.json.
            var directory = Directory.GetParent(
                AppContext.BaseDirectory.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                )
            );
            return directory is null
                ? null
                : AccessClientSetupEnrollment.Load(
                    Path.Combine(
                        directory.FullName,
                        "config",
                        "access-client-setup.json"
                    ),
                    runtime.InstallationId
                );
        }
        catch (Exception error) when (IsAccessFailure(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the parent folder or the config file is missing. Exceptions from Load are
    /// not caught here, so each caller decides how to handle them.
    /// </summary>
    private static AccessClientRuntimeConfiguration? TryLoadRuntimeConfiguration()
    {
        var directory = Directory.GetParent(
            AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            )
        );
        if (directory is null)
        {
            return null;
        }
        var configurationPath = Path.Combine(
            directory.FullName,
            "config",
            "access-client.json"
        );
        return File.Exists(configurationPath)
            ? AccessClientRuntimeConfiguration.Load(configurationPath)
            : null;
    }

    /// <summary>
    /// This async void handler only checks status; it never moves on to preparing access.
    /// </summary>
    private async void CheckStateClick(object? sender, EventArgs eventArgs) =>
        await CheckDeviceStatusAsync(prepareIfApproved: false);

    /// <summary>
    /// The key is rotated in three saved stages so that a failure at any point can be reconciled.
    /// Clicks are ignored while a connection is open or another operation is running.
    /// </summary>
    private async void RotateIdentityClick(object? sender, EventArgs eventArgs)
    {
        if (activeConnections.Count > 0)
        {
            return;
        }
        if (operation is not null)
        {
            return;
        }
        backgroundCatalogueRefresh?.Cancel();
        // These are declared outside the try block so the catch handlers can hand whatever
        // progress was made to RollbackPreparedRotation.
        AccessClientState? original = null;
        AccessClientState? prepared = null;
        var replacementGeneration = 0;
        var replacementFingerprint = "";
        var ambiguityBoundaryPersisted = false;
        operation = new CancellationTokenSource();
        SetBusy(true, UiText.Get("CreatingANewProtectedKey"));
        try
        {
            original =
                stateStore.Load()
                ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing"));
            // Rotation requires an approved, fully identified record with no rotation already
            // pending.
            if (
                original.Status != "approved"
                || original.OrganizationId < 1
                || original.UserId < 1
                || original.IdentityEpoch < 1
                || original.PendingKeyGeneration != 0
            )
            {
                throw new InvalidOperationException(UiText.Get("TheKeyCanOnlyBeUpdatedForAnApproved"));
            }
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent(
                System.Security.Principal.TokenAccessLevels.Query
            );
            var ownerSid = windowsIdentity.User?.Value
                ?? throw new UnauthorizedAccessException(UiText.Get("UnableToDetermineTheCurrentUserSSID"));
            // The new generation must exceed both the active generation and the identity epoch.
            // For example, active 2 with epoch 5 gives 6.
            var nextGeneration = Math.Max(
                original.ActiveKeyGeneration + 1,
                original.IdentityEpoch + 1
            );
            replacementGeneration = nextGeneration;
            // Creating the key and hashing its exported SPKI public key run off the UI thread. The
            // fingerprint is lowercase hex SHA-256, which is always 64 characters.
            replacementFingerprint = await Task.Run(() =>
            {
                AccessCngIdentity.Create(
                    original.InstallationId,
                    original.DeviceId,
                    ownerSid,
                    nextGeneration
                );
                return Convert.ToHexStringLower(
                    SHA256.HashData(
                        AccessCngIdentity.ExportPublicKeySpki(
                            original.InstallationId,
                            original.DeviceId,
                            ownerSid,
                            nextGeneration
                        )
                    )
                );
            });
            // The first save records the pending generation and fingerprint before any server
            // call, so the new key is traceable if the process stops here. The schema is raised to
            // at least 3.
            prepared = original with
            {
                Schema = Math.Max(original.Schema, 3),
                Status = "rotation_prepared",
                PendingKeyGeneration = nextGeneration,
                PendingIdentityKeySha256 = replacementFingerprint,
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            stateStore.Save(prepared);
            var currentSigner = new AccessCngIdentitySigner(
                original.InstallationId,
                original.DeviceId,
                ownerSid,
                original.ActiveKeyGeneration
            );
            var replacementSigner = new AccessCngIdentitySigner(
                original.InstallationId,
                original.DeviceId,
                ownerSid,
                nextGeneration
            );
            // The request is built with both the current and the replacement signer, so it carries
            // proof from the old and the new key.
            var request = await Task.Run(() => IdentityRotation.Prepare(
                currentSigner,
                replacementSigner,
                original.OrganizationId,
                original.UserId,
                original.IdentityEpoch
            ));
            // rotation_unknown is saved before the request is sent, because the server may accept
            // it even if no reply arrives. From this point rollback keeps both keys and the stored
            // state instead of restoring the original.
            prepared = prepared with
            {
                Status = "rotation_unknown",
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            stateStore.Save(prepared);
            ambiguityBoundaryPersisted = true;
            using var api = new AccessApiClient(ResolvePortalOrigin());
            var activated = await api.RotateIdentityAsync(request, operation.Token);
            // The committed state takes its status and epoch from the server's reply, makes the
            // replacement generation active and clears the pending fields.
            var committed = prepared with
            {
                Status = activated.Status,
                IdentityKeySha256 = replacementFingerprint,
                IdentityEpoch = activated.IdentityEpoch,
                ActiveKeyGeneration = nextGeneration,
                PendingKeyGeneration = 0,
                PendingIdentityKeySha256 = "",
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            stateStore.Save(committed);
            // The committed state is saved before it is adopted, so a failure during adoption
            // still leaves the new key recorded as active.
            await AdoptRotatedIdentityAsync(committed, ownerSid);
            // Failing to delete the previous key does not undo the rotation; it only changes the
            // status message.
            try
            {
                AccessCngIdentity.DeleteExactIfPresent(
                    original.InstallationId,
                    original.DeviceId,
                    ownerSid,
                    Convert.FromHexString(original.IdentityKeySha256),
                    original.ActiveKeyGeneration
                );
                status.Text = UiText.Get("DeviceKeyUpdatedSecurely");
            }
            catch (Exception error) when (
                error is System.Security.Cryptography.CryptographicException
                    or IOException
                    or UnauthorizedAccessException
            )
            {
                status.Text = UiText.Format(
                    "KeyUpdatedThePreviousKeyCouldNotBeRemoved",
                    error.Message
                );
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is handled exactly like the listed failures. Exceptions not covered by
            // the filter below escape this async void handler.
            RollbackPreparedRotation(original, prepared, replacementGeneration, replacementFingerprint, ambiguityBoundaryPersisted, UiText.Get("KeyUpdateCancelled"));
        }
        catch (Exception error) when (
            error is AccessApiException
                or HttpRequestException
                or TimeoutException
                or IOException
                or InvalidDataException
                or InvalidOperationException
                or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException
                or ArgumentException
        )
        {
            RollbackPreparedRotation(original, prepared, replacementGeneration, replacementFingerprint, ambiguityBoundaryPersisted, UiText.Format("KeyNotUpdated", UiText.DescribeFailure(error)));
        }
        finally
        {
            FinishOperation();
        }
    }

    /// <summary>
    /// Signs a status proof with the given key generation and sends it together with the given
    /// fingerprint. This lets a caller test either the active or the pending key.
    /// </summary>
    private async Task<DeviceStatusResponse> QueryDeviceStatusAsync(
        AccessApiClient api,
        AccessClientState state,
        string ownerSid,
        int keyGeneration,
        string fingerprint,
        CancellationToken cancellationToken
    )
    {
        var signer = new AccessCngIdentitySigner(
            state.InstallationId,
            state.DeviceId,
            ownerSid,
            keyGeneration
        );
        return await api.GetDeviceStatusAsync(
            DeviceStatusProof.Prepare(signer),
            fingerprint,
            cancellationToken
        );
    }

    /// <summary>
    /// True only for HTTP 401 carrying the device_authentication_failed code. Other 401 responses
    /// do not count.
    /// </summary>
    private static bool IsDeviceAuthenticationFailure(AccessApiException error) =>
        error.StatusCode == System.Net.HttpStatusCode.Unauthorized
        && error.ErrorCode == "device_authentication_failed";

    /// <summary>
    /// Once the server has shown which generation it accepts, the other key of a pending rotation
    /// is deleted. For example, active 3, pending 4 and accepted 4 deletes generation 3 by
    /// IdentityKeySha256. Nothing happens when no rotation is pending or the accepted generation
    /// matches neither key.
    /// </summary>
    private static void CleanupInactiveKey(
        AccessClientState state,
        int acceptedGeneration,
        string ownerSid
    )
    {
        if (
            state.PendingKeyGeneration > 0
            && acceptedGeneration == state.ActiveKeyGeneration
        )
        {
            AccessCngIdentity.DeleteExactIfPresent(
                state.InstallationId,
                state.DeviceId,
                ownerSid,
                Convert.FromHexString(state.PendingIdentityKeySha256),
                state.PendingKeyGeneration
            );
            return;
        }
        if (
            state.PendingKeyGeneration > 0
            && acceptedGeneration == state.PendingKeyGeneration
        )
        {
            AccessCngIdentity.DeleteExactIfPresent(
                state.InstallationId,
                state.DeviceId,
                ownerSid,
                Convert.FromHexString(state.IdentityKeySha256),
                state.ActiveKeyGeneration
            );
        }
    }

    /// <summary>
    /// Restores the pre-rotation state only when the original was loaded and rotation_unknown was
    /// never saved. After that boundary it only reports, and notes that both keys are kept.
    /// </summary>
    private void RollbackPreparedRotation(AccessClientState? original, AccessClientState? prepared, int replacementGeneration, string replacementFingerprint, bool ambiguityBoundaryPersisted, string message)
    {
        if (original is null || ambiguityBoundaryPersisted)
        {
            status.Text = ambiguityBoundaryPersisted ? message + UiText.Get("BothKeysAreRetainedUntilStatusIsVerified") : message;
            return;
        }
        try
        {
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent(
                System.Security.Principal.TokenAccessLevels.Query
            );
            var ownerSid = windowsIdentity.User?.Value
                ?? throw new UnauthorizedAccessException();
            // A generation of 0 means no replacement key was requested, so there is nothing to
            // delete.
            if (replacementGeneration > 0)
            {
                // A 64-character fingerprint means hashing finished. Otherwise the hash is
                // recomputed from the exported key; if that key does not exist, the failure is
                // reported as an incomplete rollback.
                var replacementHash = replacementFingerprint.Length == 64
                    ? Convert.FromHexString(replacementFingerprint)
                    : SHA256.HashData(
                        AccessCngIdentity.ExportPublicKeySpki(
                            original.InstallationId,
                            original.DeviceId,
                            ownerSid,
                            replacementGeneration
                        )
                    );
                AccessCngIdentity.DeleteExactIfPresent(
                    original.InstallationId,
                    original.DeviceId,
                    ownerSid,
                    replacementHash,
                    replacementGeneration
                );
            }
            // The original state is restored only after the replacement key has been deleted. If
            // deletion throws, the rotation_prepared record stays in place.
            stateStore.Save(original);
            status.Text = message;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.Cryptography.CryptographicException or FormatException
        )
        {
            status.Text = message + UiText.Format("SecureRollbackIncomplete", error.Message);
        }
    }

    /// <summary>
    /// Allowed only once the stored status is not_registered. The confirmation dialog defaults to
    /// No.
    /// </summary>
    private void ResetRegistrationClick(object? sender, EventArgs eventArgs)
    {
        if (activeConnections.Count > 0)
        {
            return;
        }
        if (operation is not null)
        {
            return;
        }
        try
        {
            var local = stateStore.Load();
            if (local is null || local.Status != "not_registered")
            {
                throw new InvalidOperationException(UiText.Get(
                    "RemovalIsOnlyAllowedAfterTheServerConfirmsThe"
                ));
            }
            if (System.Windows.Forms.MessageBox.Show(
                UiText.Get("RemoveTheLocalKeyAndAllowRegistrationAgainThis"), "Lanlato Access", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2
            ) != DialogResult.Yes)
            {
                return;
            }
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent(
                System.Security.Principal.TokenAccessLevels.Query
            );
            var ownerSid = windowsIdentity.User?.Value
                ?? throw new UnauthorizedAccessException();
            // The pending key is removed first, then the active key, and the state record is
            // deleted last. A failure partway through therefore leaves the record in place to
            // describe the keys that remain.
            if (local.PendingKeyGeneration > 0)
            {
                AccessCngIdentity.DeleteExactIfPresent(
                    local.InstallationId,
                    local.DeviceId,
                    ownerSid,
                    Convert.FromHexString(local.PendingIdentityKeySha256),
                    local.PendingKeyGeneration
                );
            }
            AccessCngIdentity.DeleteCreatedDuringRollback(
                local.InstallationId,
                local.DeviceId,
                ownerSid,
                Convert.FromHexString(local.IdentityKeySha256),
                local.ActiveKeyGeneration
            );
            // DeleteExact receives the loaded record itself, not just an id.
            stateStore.DeleteExact(local);
            status.Text = UiText.Get(
                "LocalRegistrationRemovedYouCanRegisterThisDeviceAgain"
            );
            ShowCurrentState(false, false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or
            InvalidDataException or InvalidOperationException or
            System.Security.Cryptography.CryptographicException or
            FormatException
        )
        {
            status.Text = UiText.Format("LocalRegistrationNotRemoved", UiText.DescribeFailure(error));
        }
    }

/// <summary>
/// Works synchronously and always returns a completed task. With no local state it only shows the
/// message.
/// </summary>
private Task HandleFailureAsync(AccessClientState? localState, bool redeemWasSent, string message)
    {
        if (localState is null)
        {
            status.Text = message;
            return Task.CompletedTask;
        }
        // Once the redeem request was sent, the server may hold the key. The state is therefore
        // marked redeem_unknown and the key is kept rather than deleted.
        if (redeemWasSent)
        {
            stateStore.Save(localState with
            {
                Status = "redeem_unknown",
                UpdatedAt = DateTimeOffset.UtcNow,
            });
            status.Text = message + UiText.Get(
                "KeyRetainedTheServerMayHaveAcceptedTheRequest"
            );
            return Task.CompletedTask;
        }
        // When the request was never sent, the key and then the state record are deleted, so
        // enrollment can start again cleanly.
        try
        {
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent(
                System.Security.Principal.TokenAccessLevels.Query
            );
            var ownerSid = windowsIdentity.User?.Value
                ?? throw new UnauthorizedAccessException();
            AccessCngIdentity.DeleteCreatedDuringRollback(
                localState.InstallationId,
                localState.DeviceId,
                ownerSid,
                Convert.FromHexString(localState.IdentityKeySha256),
                localState.ActiveKeyGeneration
            );
            stateStore.DeleteExact(localState);
        }
        catch (Exception error) when (
            error is IOException
                or UnauthorizedAccessException
                or InvalidOperationException
                or System.Security.Cryptography.CryptographicException
        )
        {
            status.Text = message + UiText.Format("AutomaticRollbackWasNotCompleted", error.Message);
            return Task.CompletedTask;
        }
        status.Text = message;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to DefaultPortalOrigin when the configuration is missing or disabled. Errors from
    /// loading it are not caught here.
    /// </summary>
    private Uri ResolvePortalOrigin()
    {
        var runtime = TryLoadRuntimeConfiguration();
        return runtime?.Enabled == true
            ? runtime.PortalOrigin
            : DefaultPortalOrigin;
    }

    /// <summary>
    /// Chooses the status and next-step texts from the observed status, open connections and
    /// catalogue flags, and recolours the badge.
    /// </summary>
    private void UpdateNetworkSummary()
    {
        var selectedId = selectedServer?.Item.Value.ResourceId;
        var selectedConnected =
            selectedId.HasValue && activeConnections.ContainsKey(selectedId.Value);
        var connected = activeConnections.Count != 0;
        // The arms are tried in order, so open connections take priority over catalogue state. For
        // example, approved with no connections, a ready and loaded catalogue and zero items gives
        // StatusNoServers with StepConfirmServer.
        var (statusKey, stepKey) = observedState?.Status switch
        {
            null => ("StatusUnregistered", "StepEnterKey"),
            "pending_approval" => ("StatusApprovalPending", "StepCheckApproval"),
            "revoked" => ("StatusAccessRevoked", "StepContactAdmin"),
            "approved" when connected => (
                "StatusTunnelActive",
                selectedConnected ? "StepUseRemoteDesktop" : "StepChooseServer"
            ),
            "approved" when accessCatalogueReady && catalogueItems.Length != 0 =>
                ("StatusReady", "StepChooseServer"),
            "approved" when accessCatalogueReady && catalogueLoaded =>
                ("StatusNoServers", "StepConfirmServer"),
            "approved" when accessCatalogueReady => ("StatusReady", "StepRefresh"),
            "approved" => ("StatusNotPrepared", "StepPrepareAccess"),
            _ => ("StatusCheckRequired", "StepRefresh"),
        };
        networkStatus.Text = UiText.Get(statusKey);
        connectionCount.Visible = accessCatalogueReady;
        connectionCount.Text = UiText.Format(
            "ConnectionCount",
            activeConnections.Count,
            catalogueItems.Length
        );
        networkStatus.ForeColor = networkIcon.ForeColor = connected
            ? LanlatoBrand.Success
            : LanlatoBrand.Neutral;
        // The light green fill is dropped in high-contrast mode, so system colours are kept.
        networkBadge.BackColor = connected && !SystemInformation.HighContrast
            ? Color.FromArgb(232, 246, 236)
            : LanlatoBrand.Background;
        nextStep.Text = UiText.Get(stepKey);
        // The next step is hidden only when the catalogue is ready and lists at least one server.
        nextStep.Visible = !accessCatalogueReady || catalogueItems.Length == 0;
    }

    /// <summary>
    /// Uses binary units, with the first threshold the scale does not reach selecting the unit. For
    /// example, 1536 gives 1.5 in the kibibyte text, and 1023 stays in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return UiText.Format("TrafficBytes", bytes);
        }
        if (bytes < 1024 * 1024)
        {
            return UiText.Format("TrafficKibibytes", bytes / 1024d);
        }
        if (bytes < 1024L * 1024 * 1024)
        {
            return UiText.Format("TrafficMebibytes", bytes / (1024d * 1024));
        }
        return UiText.Format("TrafficGibibytes", bytes / (1024d * 1024 * 1024));
    }

    private void SetBusy(bool busy, string text)
    {
        // The enrollment inputs are enabled only when no local state is observed and nothing is
        // running.
        enroll.Enabled = connectionCode.Enabled = displayName.Enabled =
            !busy && observedState is null;
        checkState.Enabled = checkPairing.Enabled = !busy;
        // Key and registration actions also stay disabled while any connection is open, matching
        // the early returns in their handlers.
        rotateIdentity.Enabled = prepareAccess.Enabled = resetRegistration.Enabled =
            !busy && activeConnections.Count == 0;
        status.Text = text;
        UpdateServerCards();
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Builds the group list from portal groups (ids prefixed portal:), personal names and a fixed
    /// ungrouped entry. DistinctBy keeps the first entry for each id, so a portal group wins over a
    /// personal name with the same id.
    /// </summary>
    private CatalogueGroup[] CatalogueGroups(PersonalGroupLayout layout)
    {
        // Duplicates are removed before indexing, so each id keeps the position of its first
        // appearance. For example, order b, a, b gives b:0 and a:1.
        var order = layout.Order
            .Distinct(StringComparer.Ordinal)
            .Select((id, index) => (Id: id, Index: index))
            .ToDictionary(item => item.Id, item => item.Index);
        return catalogueItems
            .Select(item => item.Value.Group)
            .OfType<AccessCatalogueGroupResponse>()
            .Select(group => new CatalogueGroup($"portal:{group.Id}", group.Name))
            .Concat(layout.Names.Select(pair => new CatalogueGroup(pair.Key, pair.Value)))
            .Append(new CatalogueGroup("ungrouped", UiText.Get("UngroupedServers")))
            .DistinctBy(group => group.Id)
            .OrderBy(group => order.GetValueOrDefault(group.Id, int.MaxValue))
            .ThenBy(group => group.Id == "ungrouped")
            .ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(group => group.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A personal placement is used only if it names a known group. Otherwise the item's portal
    /// group is used, and ungrouped is the last resort.
    /// </summary>
    private CatalogueGroup GroupFor(
        ResourceItem item,
        IReadOnlyDictionary<string, CatalogueGroup> groups
    )
    {
        if (
            personalGroups.Placements.TryGetValue(item.Value.ResourceId, out var placement)
            && placement is not null
            && groups.TryGetValue(placement, out var personal)
        )
        {
            return personal;
        }
        var group = item.Value.Group;
        // The indexer requires an ungrouped entry, which CatalogueGroups always appends.
        return group is null || !groups.TryGetValue($"portal:{group.Id}", out var portal)
            ? groups["ungrouped"]
            : portal;
    }
}
