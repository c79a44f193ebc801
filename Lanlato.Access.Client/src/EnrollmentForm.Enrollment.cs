using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    /// <summary>
    /// Lays the window out for the stored registration: the enrolment fields without one, the
    /// device code and status check while it is not ready, and the server list once the device is
    /// approved and its tunnel bound (schema 4). A busy call comes ahead of a refresh, and with
    /// refreshCatalogue it starts the server list load itself.
    /// </summary>
    private void ShowCurrentState(bool busy, bool refreshCatalogue = false)
    {
        AccessClientState? state;
        var readable = true;
        try { state = stateStore.Load(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable record is not an unregistered device, so the enrolment fields stay
            // hidden and only Refresh is offered.
            state = null;
            readable = false;
            status.Text = UiText.Format("LocalRegistrationUnreadable", UiText.DescribeFailure(error));
        }
        var wasReady = accessCatalogueReady;
        observedState = state;
        accessCatalogueReady = state is { Schema: 4, Status: "approved" };
        // Personal groups are read once each time the list becomes available, not on every call.
        if (accessCatalogueReady && !wasReady) personalGroups = PersonalServerGroups.Load(state!.DeviceId);
        foreach (var control in registrationControls) control.Visible = readable && state is null;
        pairingPanel.Visible = state is not null && !accessCatalogueReady;
        cataloguePanel.Visible = accessCatalogueReady;
        ShowCatalogueLayout(accessCatalogueReady);
        deviceCode.Text = state is null ? string.Empty : AccessConnectionInvitation.FormatDeviceCode(state.IdentityKeySha256);
        heading.Text = UiText.Get(accessCatalogueReady ? "AvailableServers" : "RegisterLanlatoAccess");
        checkState.Visible = state is not null;
        prepareAccess.Visible = state is { Status: "approved" } && !accessCatalogueReady;
        rotateIdentity.Visible = state is { Status: "approved", PendingKeyGeneration: 0 };
        resetRegistration.Visible = state is { Status: "not_registered" };
        refreshResources.Visible = state is not null || !readable;
        createServerGroup.Visible = accessCatalogueReady;
        // Enabled states follow the record just read, e.g. the enrolment fields return after a
        // local registration is removed.
        SetBusy(operation is not null, status.Text);
        UpdateNetworkSummary();
        UpdateTrayStatus();
        if (busy && refreshCatalogue && accessCatalogueReady && operation is null) RefreshResourcesClick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Registers this device with the invitation in the connection code: a new CNG key is created
    /// and recorded first, then the portal redeems the invitation against a proof signed by that key.
    /// Until the redeem is sent a failure removes the key and the record; after it, both are kept as
    /// "redeem_unknown", since the portal may have registered the key.
    /// </summary>
    private async void EnrollClick(object? sender, EventArgs eventArgs)
    {
        if (operation is not null || exitRequested) return;
        backgroundCatalogueRefresh?.Cancel();
        AccessClientState? localState = null;
        var redeemWasSent = false;
        operation = new CancellationTokenSource();
        SetBusy(true, UiText.Get("CreatingANewProtectedKey"));
        try
        {
            if (!AccessConnectionInvitation.TryParse(connectionCode.Text, out var invitation))
                throw new InvalidDataException(UiText.Get("ConnectionCodeInvalid"));
            var runtime = TryLoadRuntimeConfiguration() ?? throw new InvalidOperationException(UiText.Get("AccessConfigurationIsUnavailable"));
            using var windowsIdentity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            var ownerSid = windowsIdentity.User?.Value ?? throw new UnauthorizedAccessException(UiText.Get("UnableToDetermineTheCurrentUserSSID"));
            // The installation id is the one the broker derives for this user, so the record can
            // later pass the checks in EnsureAccessCoordinator.
            var installationId = runtime.DeviceInstallationId(ownerSid);
            var deviceId = Guid.NewGuid();
            var name = displayName.Text.Trim();
            var spki = await Task.Run(() =>
            {
                AccessCngIdentity.Create(installationId, deviceId, ownerSid);
                return AccessCngIdentity.ExportPublicKeySpki(installationId, deviceId, ownerSid);
            });
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(spki));
            // Recorded before anything is sent, so the key is never unaccounted for.
            localState = new AccessClientState(2, installationId, deviceId, fingerprint, "redeem_prepared", DateTimeOffset.UtcNow,
                invitation.OrganizationId, invitation.UserId);
            stateStore.Save(localState);
            var signer = new AccessCngIdentitySigner(installationId, deviceId, ownerSid);
            // Same form as the other device proofs: a versioned label, the fields on their own
            // lines, the nonce last.
            var nonce = Base64Url.RandomToken32();
            var signature = await Task.Run(() => signer.Sign(Encoding.ASCII.GetBytes("lanlato-access-enrollment-redeem-v1\n" +
                invitation.InvitationId.ToString("D") + "\n" + deviceId.ToString("D") + "\n" + installationId.ToString("D") + "\n" +
                fingerprint + "\n" + nonce + "\n")));
            var request = new EnrollmentRedeemRequest(invitation.InvitationId, invitation.Secret, deviceId, installationId, name,
                "windows", "ecdsa-p256-sha256", Base64Url.Encode(spki), nonce, Base64Url.Encode(signature));
            SetBusy(true, UiText.Get("RegisteringThisDevice"));
            using var api = new AccessApiClient(ResolvePortalOrigin());
            redeemWasSent = true;
            var device = await api.RedeemEnrollmentAsync(request, operation.Token).ConfigureAwait(true);
            stateStore.Save(localState with { Status = device.Status, UpdatedAt = DateTimeOffset.UtcNow });
            connectionCode.Clear();
            status.Text = UiText.Get("DeviceRegisteredShareTheDeviceCode");
        }
        catch (OperationCanceledException)
        {
            await HandleFailureAsync(localState, redeemWasSent, UiText.Get("RegistrationCancelled"));
        }
        catch (Exception error) when (IsAccessFailure(error))
        {
            // A refusal is the portal's answer, so nothing was registered and the key can go.
            await HandleFailureAsync(localState, redeemWasSent && error is not AccessApiException,
                UiText.Format("RegistrationNotCompleted", UiText.DescribeFailure(error)));
        }
        finally { FinishOperation(); }
    }
}
