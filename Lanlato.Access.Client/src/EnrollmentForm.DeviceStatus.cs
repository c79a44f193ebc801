/*
 * Checks this device's registration with the access server and brings the locally stored client
 * state in line with the server's answer. When a pending identity key exists, it is tried first.
 * If the server rejects it, the active key is used, and for an approved device with a matching
 * epoch the key rotation is submitted. The confirmed generation, fingerprint, epoch and status are
 * saved before the rotated identity is adopted and the unused key removed. An approved device can
 * then get its tunnel binding. The shared operation field blocks overlapping checks and supplies
 * the cancellation token for every server call.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;
#pragma warning disable CA1416 // This client is installed only on Windows.

/// <summary>Desktop enrollment flow. Private keys stay in this user's Windows key store.</summary>
sealed partial class EnrollmentForm : Form
{
    /// <summary>
    /// prepareIfApproved asks for the tunnel binding step after the check. That step still runs
    /// only for an approved device whose confirmed schema is below 4.
    /// </summary>
    async Task CheckDeviceStatusAsync(bool prepareIfApproved)
    {
        // A check already in progress makes this call return at once; the finally block below
        // clears operation when that check ends.
        if (operation != null) return;
        AccessClientState state;
        // A missing record is raised as InvalidOperationException so it lands in the same catch as
        // load failures.
        try { state = stateStore.Load() ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            // This return happens before operation is created, so busy state, the finally block
            // and the resource refresh are all skipped.
            status.Text = UiText.Format("StatusCheckNotStarted", UiText.DescribeFailure(ex)); return;
        }
        operation = new(); SetBusy(true, UiText.Get("CheckingDeviceStatus"));
        try
        {
            // The user SID selects the per-user key containers for every signer and the runtime
            // installation id.
            using var windowsIdentity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            var userSid = windowsIdentity.User?.Value ?? throw new UnauthorizedAccessException(UiText.Get("UnableToDetermineTheCurrentUserSSID"));
            using var api = new AccessApiClient(ResolvePortalOrigin());
            DeviceStatusResponse response;
            // These defaults assume the server knows the active key; they change only once the
            // pending key is proven.
            int identityGeneration = state.ActiveKeyGeneration; string identityFingerprint = state.IdentityKeySha256;
            if (state.PendingKeyGeneration > 0)
            {
                try
                {
                    // If the pending key authenticates, the server already holds the rotated key
                    // and no rotation request is needed.
                    response = await QueryDeviceStatusAsync(api, state, userSid, state.PendingKeyGeneration, state.PendingIdentityKeySha256, operation.Token);
                    identityGeneration = state.PendingKeyGeneration; identityFingerprint = state.PendingIdentityKeySha256;
                }
                catch (AccessApiException ex) when (IsDeviceAuthenticationFailure(ex))
                {
                    response = await QueryDeviceStatusAsync(api, state, userSid, state.ActiveKeyGeneration, state.IdentityKeySha256, operation.Token);
                    // Rotation is attempted only when the old key is approved at the same epoch.
                    // Otherwise nothing is saved, both keys stay recorded, and the finally block
                    // still runs.
                    if (response.Status != "approved" || response.IdentityEpoch != state.IdentityEpoch)
                    {
                        status.Text = UiText.Get("TheServerUsesThePreviousKeyButRotationIs");
                        return;
                    }
                    var currentSigner = new AccessCngIdentitySigner(state.InstallationId, state.DeviceId, userSid, state.ActiveKeyGeneration);
                    var pendingSigner = new AccessCngIdentitySigner(state.InstallationId, state.DeviceId, userSid, state.PendingKeyGeneration);
                    // The rotation request is prepared from both the current and the pending
                    // signer, bound to the stored organization, user and epoch.
                    var rotation = IdentityRotation.Prepare(currentSigner, pendingSigner, state.OrganizationId, state.UserId, state.IdentityEpoch);
                    AccessDeviceResponse accepted;
                    try
                    {
                        accepted = await api.RotateIdentityAsync(rotation, operation.Token);
                        // The rotation reply carries only device fields, so organization and user
                        // come from local state and the remaining status fields are null or zero.
                        response = new(accepted.DeviceId, accepted.InstallationId, accepted.DisplayName, accepted.Platform, accepted.IdentityKeySha256, accepted.IdentityEpoch, accepted.Status, state.OrganizationId, state.UserId, null, 0, null, null);
                        identityGeneration = state.PendingKeyGeneration; identityFingerprint = state.PendingIdentityKeySha256;
                    }
                    catch (AccessApiException rotationEx) when (IsDeviceAuthenticationFailure(rotationEx))
                    {
                        try
                        {
                            // A rejected rotation may mean an earlier attempt already took effect,
                            // so the pending key is queried once more to tell.
                            response = await QueryDeviceStatusAsync(api, state, userSid, state.PendingKeyGeneration, state.PendingIdentityKeySha256, operation.Token);
                            identityGeneration = state.PendingKeyGeneration; identityFingerprint = state.PendingIdentityKeySha256;
                        }
                        catch (AccessApiException pendingEx) when (IsDeviceAuthenticationFailure(pendingEx))
                        {
                            // Neither key is proven, so the method returns without saving and
                            // keeps the pending generation for a later check.
                            status.Text = UiText.Get("KeyRotationIsUnconfirmedBothKeysAreRetainedCheck");
                            return;
                        }
                    }
                }
            }
            else
                response = await QueryDeviceStatusAsync(api, state, userSid, state.ActiveKeyGeneration, state.IdentityKeySha256, operation.Token);

            // The pending key is cleared and schema is raised to at least 3: schema 2 becomes 3,
            // while schema 4 stays 4.
            var confirmed = state with
            {
                Schema = Math.Max(state.Schema, 3), OrganizationId = response.OrganizationId, UserId = response.UserId,
                IdentityEpoch = response.IdentityEpoch, IdentityKeySha256 = identityFingerprint,
                ActiveKeyGeneration = identityGeneration, PendingKeyGeneration = 0,
                PendingIdentityKeySha256 = "", Status = response.Status, UpdatedAt = DateTimeOffset.UtcNow
            };
            // Atomically retain and persist BOTH keys before removing the inactive one. A crash or
            // rollback between signing and the server confirmation can then always fall back safely.
            stateStore.Save(confirmed);
            // Adoption runs only when the pending generation was confirmed, and only after the
            // saved record already names it.
            if (identityGeneration != state.ActiveKeyGeneration)
                await AdoptRotatedIdentityAsync(confirmed, userSid);
            // Cleanup gets the original state and the chosen generation. A cleanup failure changes
            // only the message, since the confirmed record is already saved.
            try { CleanupInactiveKey(state, identityGeneration, userSid); status.Text = UiText.Get("DeviceStatusConfirmedByTheServer"); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
            {
                status.Text = UiText.Format("StatusConfirmedTheInactiveKeyCouldNotBeRemoved", ex.Message);
            }

            if (prepareIfApproved && response.Status == "approved" && confirmed.Schema < 4)
            {
                var runtime = TryLoadRuntimeConfiguration() ?? throw new InvalidOperationException(UiText.Get("AccessConfigurationIsUnavailable"));
                // The runtime configuration must be enabled and derive the same installation id
                // for this user as the confirmed record.
                if (!runtime.Enabled || runtime.DeviceInstallationId(userSid) != confirmed.InstallationId)
                    throw new InvalidOperationException(UiText.Get("ClientTunnellingIsNotAllowedByTheConfiguration"));
                SetBusy(true, UiText.Get("CreatingTheSecureTunnel"));
                // The binding is signed with the generation that is now active.
                var signer = new AccessCngIdentitySigner(confirmed.InstallationId, confirmed.DeviceId, userSid, confirmed.ActiveKeyGeneration);
                await SaveWireGuardBindingAsync(runtime, confirmed, response, signer, operation.Token);
                status.Text = UiText.Get("SecureTunnelPreparedAndBoundToThisDevice");
            }
        }
        catch (AccessApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound && ex.ErrorCode == "device_not_found")
        {
            // Schema 3 or above, or any sign of a rotation, keeps the record at schema 3 or above
            // with its epoch. Otherwise it is stored as schema 2 with epoch 0, e.g. schema 2,
            // active generation 1, no pending key.
            var archivedAsV3 = state.Schema >= 3 || state.ActiveKeyGeneration > 1 || state.PendingKeyGeneration > 0;
            // Only schema, epoch, status and time change here; key generations and fingerprints
            // are kept, so the local keys remain usable.
            stateStore.Save(state with
            {
                Schema = archivedAsV3 ? Math.Max(state.Schema, 3) : 2,
                IdentityEpoch = archivedAsV3 ? state.IdentityEpoch : 0,
                Status = "not_registered",
                UpdatedAt = DateTimeOffset.UtcNow
            });
            status.Text = UiText.Get("TheServerConfirmedTheDeviceIsAbsentTheKey");
        }
        catch (OperationCanceledException) { status.Text = UiText.Get("StatusCheckCancelled"); }
        catch (Exception ex) when (ex is AccessApiException or HttpRequestException or TimeoutException or IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException)
        {
            // A failure after the confirmed record was saved, such as during tunnel setup, leaves
            // that saved record in place.
            status.Text = UiText.Format("StatusUnconfirmedTheLocalKeyIsRetained", UiText.DescribeFailure(ex));
        }
        finally
        {
            // This runs on every exit after operation was created, including the early returns
            // during rotation. It clears busy state using the final status text.
            operation.Dispose(); operation = null; SetBusy(false, status.Text);
            ShowCurrentState(false, false);
            // Resources are refreshed only when the access catalogue was already loaded.
            if (accessCatalogueReady) RefreshResourcesClick(this, EventArgs.Empty);
        }
    }
}
