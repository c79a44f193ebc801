/*
 * Connects, renews and tears down remote-desktop access sessions for the enrollment form, and
 * every await resumes on the captured UI context. A connect builds the cached coordinator if
 * needed, obtains a grant, signs proofs, asks the broker pipe to launch a relay, and records the
 * session in activeConnections keyed by resource id. Two timers then drive each session: the
 * renewal tick starts background lease renewals shortly before expiry, and the expiry tick revokes
 * sessions whose lease lapsed or whose mstsc process ended. User-driven work is serialized through
 * the single operation token source, which handlers check on entry and FinishOperation clears.
 * Closing hides the form unless exit was requested, and otherwise revokes all sessions under a
 * six-second deadline before closing for real.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Principal;
using Lanlato.Access.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
	/// <summary>
	/// Runs as the form's one operation: any in-flight operation, a pending exit, an unready
	/// catalogue or an already connected resource makes it return without doing anything.
	/// </summary>
	private async Task ConnectResourceAsync(ResourceItem selected, bool promptForCredentials = false)
	{
		if (operation is not null || exitRequested || !accessCatalogueReady || activeConnections.ContainsKey(selected.Value.ResourceId))
			return;
		// A background catalogue refresh is cancelled before connecting begins.
		backgroundCatalogueRefresh?.Cancel();
		operation = new CancellationTokenSource();
		SetBusy(true, UiText.Get("RequestingAndApplyingSecureAccess"));
		AccessConnectionSession? connection = null;
		try
		{
			var current = stateStore.Load() ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing"));
			// Only registration state with schema 4 is accepted for tunnelling.
			if (current.Schema != 4)
				throw new InvalidOperationException(UiText.Get("TheSecureTunnelIsNotReadyYet"));
			var runtime = TryLoadRuntimeConfiguration() ?? throw new InvalidOperationException(UiText.Get("AccessConfigurationIsUnavailable"));
			// A true result means recovery ran, so the stored state is read again rather than
			// reusing the earlier copy.
			if (await RecoverOwnedTunnelIfMissingAsync(runtime, current, operation.Token).ConfigureAwait(true))
				current = stateStore.Load() ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing"));
			var coordinator = EnsureAccessCoordinator();
			// The duration argument is 0 when continuous access is enabled and 1800 otherwise,
			// with a 650 ms timing argument and the operation token.
			connection = await coordinator.ConnectAsync(selected.Value, runtime.ContinuousAccessEnabled ? 0 : 1800, null, TimeSpan.FromMilliseconds(650), operation.Token).ConfigureAwait(true);
			// The pattern both checks and binds the four grant values and requires the signer, so
			// every later step can use them as non-null.
			if (connection.GrantId is not { } grantId || connection.LeaseId is not { } leaseId || accessIdentity is null || connection.GrantExpiresAt is not { } grantExpiry || connection.EnforcementExpiresAt is not { } enforcementExpiry)
				throw new InvalidDataException(UiText.Get("TheActiveGrantIsMissingRequiredIdentifiers"));
			// Two connectivity proofs are produced by identical calls and sent together as the
			// request's state proofs.
			var stateProofs = new[] {
			AccessOperationProof.PrepareGrantState(accessIdentity, "connectivity", grantId, leaseId),
			AccessOperationProof.PrepareGrantState(accessIdentity, "connectivity", grantId, leaseId)
			};
			var statusEvidence = AccessOperationProof.PrepareGrantState(accessIdentity, "status", grantId, leaseId);
			const int schemaVersion = 1;
			// Each relay request carries a fresh Guid alongside the grant, lease and resource
			// identifiers.
			var relayRequest = new AccessClientRelayConnectRequest(
				schemaVersion,
				Guid.NewGuid(), connection.ResourceId, connection.RequestId, grantId, leaseId,
				statusEvidence,
				stateProofs,
				ReportPath: true,
				PromptForCredentials: promptForCredentials);
			// The broker pipe client is keyed by the configured installation id, the broker peer
			// and the stored installation id.
			var broker = new AccessBrokerWireGuardPipeClient(runtime.InstallationId, runtime.BrokerPeer, current.InstallationId);
			var relay = await broker.ConnectRelayAsync(relayRequest, operation.Token).ConfigureAwait(true);
			// The session expires at the earlier of the two expiries: a grant ending 10:30 with
			// enforcement ending 10:05 gives 10:05.
			var active = new ActiveConnection
			{
				Relay = relay,
				TrafficSource = broker,
				Session = connection,
				RenewalEnabled = runtime.LeaseRenewalEnabled,
				ExpiresAt = grantExpiry < enforcementExpiry ? grantExpiry : enforcementExpiry,
				ProcessId = relay.Receipt.ProcessId,
				RdpStartedAt = RdpWindowTitle.ReadProcessStart(relay.Receipt.ProcessId),
				RdpHostname = RdpWindowTitle.DisplayName(selected.PersonalName, selected.Hostname)
			};
			// Traffic tracking is seeded with the path the relay receipt reports.
			active.Traffic.Observe(null, relay.Receipt.Path);
			// The entry is added only after the relay exists; if a later step throws, the cleanup
			// below still finds and removes it.
			activeConnections.Add(connection.ResourceId, active);
			await coordinator.MarkRdpProcessLaunchedAsync(connection.ResourceId, operation.Token).ConfigureAwait(true);
			// The expiry timer always runs for a live session, while renewal ticks start only when
			// the configuration enables lease renewal.
			leaseExpiryTimer.Start();
			if (runtime.LeaseRenewalEnabled)
				leaseRenewalTimer.Start();
			resourceProblems.Remove(selected.Value.ResourceId);
			status.Text = UiText.Format("RDPLaunchedThroughASecureChannel", selected.Value.DisplayName);
			UpdateRdpTitle(active);
			// Both the direct-path report and the traffic refresh are fire-and-forget, so their
			// outcome never changes this connect's status.
			if (relay.Receipt.Path == "direct")
			_ = ReportDirectConnectionAsync(connection);
			_ = RefreshTrafficAsync();
		}
		catch (OperationCanceledException)
		{
			// Cancellation still triggers cleanup, which uses no token so the grant is revoked
			// even though the operation was cancelled.
			await CleanupFailedConnectionAsync(connection).ConfigureAwait(true);
			status.Text = UiText.Get("ConnectionCancelled");
		}
		catch (Exception error) when (IsAccessFailure(error))
		{
			await CleanupFailedConnectionAsync(connection).ConfigureAwait(true);
			// Failures covered by IsAccessFailure mark the resource as problematic; any other
			// exception propagates after FinishOperation runs.
			resourceProblems.Add(selected.Value.ResourceId);
			status.Text = UiText.Format("ConnectionNotEstablished", UiText.DescribeFailure(error));
		}
		finally { FinishOperation(); }
	}

	/// <summary>
	/// Returns silently when the API client, signer or grant identifiers are absent, and swallows
	/// access failures so a failed report leaves the session untouched.
	/// </summary>
	private async Task ReportDirectConnectionAsync(AccessConnectionSession connection)
	{
		if (accessApi is null || accessIdentity is not { } identity || connection.GrantId is not { } grantId || connection.LeaseId is not { } leaseId)
			return;
		try
		{
			var proof = AccessOperationProof.PrepareGrantState(identity, "direct-report", grantId, leaseId);
			await accessApi.ReportDirectConnectionAsync(grantId, connection.ResourceId, proof).ConfigureAwait(true);
		}
		catch (Exception error) when (IsAccessFailure(error)) { }
	}

	/// <summary>
	/// Needs the cached coordinator and an existing session entry; otherwise it does nothing.
	/// </summary>
	private async Task DisconnectResourceAsync(Guid resourceId)
	{
		if (operation is not null || exitRequested || !accessCatalogueReady || !activeConnections.ContainsKey(resourceId) || accessConnections is null)
			return;
		operation = new CancellationTokenSource();
		SetBusy(true, UiText.Get("RevokingAccess"));
		try
		{
			// DisconnectActiveAsync throws if either the local close or the remote revoke fails,
			// which selects the status text below.
			await DisconnectActiveAsync(resourceId, operation.Token).ConfigureAwait(true);
			status.Text = UiText.Get("AccessRevokedClosingTheLocalChannel");
		}
		catch (OperationCanceledException) { status.Text = UiText.Get("AccessRevocationIsUnconfirmed"); }
		catch (Exception error) when (IsAccessFailure(error)) { status.Text = CleanupFailureMessage(resourceId, error); }
		finally { FinishOperation(); }
	}

	/// <summary>
	/// Builds the coordinator once and caches it; as side effects it also sets accessIdentity and
	/// accessApi, which direct reporting and lease renewal depend on.
	/// </summary>
	private AccessConnectionCoordinator EnsureAccessCoordinator()
	{
		if (accessConnections is not null)
			return accessConnections;
		var state = stateStore.Load() ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing"));
		var runtime = TryLoadRuntimeConfiguration() ?? throw new InvalidOperationException(UiText.Get("AccessConfigurationIsUnavailable"));
		using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
		var ownerSid = identity.User?.Value ?? throw new UnauthorizedAccessException(UiText.Get("TheCurrentUserSSIDIsUnavailable"));
		// Registration must be approved, schema 4, and bound to the installation id derived from
		// the current user's SID.
		if (!runtime.Enabled || runtime.DeviceInstallationId(ownerSid) != state.InstallationId || state.Schema != 4 || state.Status != "approved")
			throw new InvalidOperationException(UiText.Get("LanlatoAccessIsNotReadyToConnect"));
		accessIdentity = new AccessCngIdentitySigner(state.InstallationId, state.DeviceId, ownerSid, state.ActiveKeyGeneration);
		accessApi = new AccessApiClient(runtime.PortalOrigin);
		accessConnections = new AccessConnectionCoordinator(accessApi, accessIdentity, Process.GetCurrentProcess().SessionId, ownerSid);
		return accessConnections;
	}

	/// <summary>
	/// Does nothing before a coordinator exists; the field is replaced only after the coordinator
	/// accepts the new signer, so a throwing update leaves the old signer in place.
	/// </summary>
	private async Task AdoptRotatedIdentityAsync(AccessClientState current, string ownerSid)
	{
		if (accessConnections is null)
			return;
		var replacement = new AccessCngIdentitySigner(current.InstallationId, current.DeviceId, ownerSid, current.ActiveKeyGeneration);
		await accessConnections.UpdateIdentityAsync(replacement).ConfigureAwait(true);
		accessIdentity = replacement;
	}

	/// <summary>
	/// Passes no cancellation token so cleanup completes after a cancelled connect, and swallows
	/// access failures so the original error decides the status text.
	/// </summary>
	private async Task CleanupFailedConnectionAsync(AccessConnectionSession? connection)
	{
		if (connection is null || accessConnections is null)
			return;
		try { await DisconnectActiveAsync(connection.ResourceId, CancellationToken.None).ConfigureAwait(true); }
		catch (Exception error) when (IsAccessFailure(error)) { }
	}

	/// <summary>
	/// A user close without an exit request hides the window instead; a real exit cancels timers
	/// and renewals, then revokes outstanding sessions before closing again.
	/// </summary>
	private async void FormClosingAsync(object? sender, FormClosingEventArgs eventArgs)
	{
		if (!exitRequested && eventArgs.CloseReason == CloseReason.UserClosing)
		{
			eventArgs.Cancel = true;
			Hide();
			return;
		}
		// Set in the finally block below, this flag lets the second Close call go through.
		if (closingAfterRevoke)
			return;
		// Further close requests while revocation is running are cancelled.
		if (closingInProgress)
		{
			eventArgs.Cancel = true;
			return;
		}
		exitRequested = true;
		catalogueRefreshTimer.Stop();
		leaseExpiryTimer.Stop();
		leaseRenewalTimer.Stop();
		foreach (var active in activeConnections.Values)
			active.RenewalCancellation?.Cancel();
		operation?.Cancel();
		// The operation field stays set until its handler's FinishOperation runs, so a cancelled
		// but unfinished operation still forces the slow path.
		if (activeConnections.Count == 0 && operation is null)
		{
			accessApi?.Dispose();
			return;
		}
		eventArgs.Cancel = true;
		closingInProgress = true;
		Enabled = false;
		try
		{
			// One six-second budget covers both waiting for the running operation and revoking
			// every session.
			using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(6));
			// Polls every 50 ms until the running handler clears operation; reaching the deadline
			// throws a cancellation exception, which is swallowed below.
			while (operation is not null)
				await Task.Delay(50, deadline.Token).ConfigureAwait(true);
			// Keys are copied first because each disconnect removes its entry; all disconnects run
			// concurrently.
			if (accessConnections is not null)
				await Task.WhenAll(activeConnections.Keys.ToArray().Select(id => DisconnectActiveAsync(id, deadline.Token))).ConfigureAwait(true);
		}
		catch (Exception error) when (IsAccessFailure(error) || error is OperationCanceledException) { }
		finally
		{
			// Whatever the outcome, the flag is set and the form closes, so a failed revocation
			// cannot block exit.
			closingAfterRevoke = true;
			accessApi?.Dispose();
			Close();
		}
	}

	/// <summary>
	/// Disposes and clears the operation source, keeps the current status text, and refreshes view
	/// and tray.
	/// </summary>
	private void FinishOperation()
	{
		operation?.Dispose();
		operation = null;
		SetBusy(false, status.Text);
		ShowCurrentState(false, false);
		UpdateTrayStatus();
	}

	private void LeaseRenewalTick(object? sender, EventArgs eventArgs)
	{
		if (exitRequested || closingInProgress)
			return;
		// Iterates a snapshot because renewals started here can change the dictionary.
		foreach (var item in activeConnections.ToArray())
		{
			var active = item.Value;
			// Renews only sessions with renewal enabled, not being cleaned up, with a relay, no
			// renewal in flight and no attempt yet for this lease epoch, expiring within 90
			// seconds but not yet expired, whose grant outlasts the current expiry, and whose
			// mstsc is still running. At 10:00:00 an expiry of 10:01:00 qualifies; 10:02:00 waits
			// for a later tick.
			if (!active.RenewalEnabled || active.CleanupAttempted || active.Relay is null || active.RenewalCancellation is not null || active.RenewalAttemptEpoch == active.Session.LeaseEpoch || active.ExpiresAt <= DateTimeOffset.UtcNow || active.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(90) || active.Session.GrantExpiresAt <= active.ExpiresAt || !IsOwnedRdpProcessRunning(active.ProcessId))
				continue;
			// Recording the epoch limits attempts to one per lease epoch, so a failed renewal is
			// not retried until the epoch changes.
			active.RenewalAttemptEpoch = active.Session.LeaseEpoch;
			// Each renewal is capped at 45 seconds.
			active.RenewalCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45));
			_ = RenewActiveAsync(item.Key, active, active.RenewalCancellation);
		}
	}

	/// <summary>
	/// Proposes a renewal to the portal, polls each second while it is pending, then applies it
	/// through the relay and adopts the new expiry only when broker and portal agree.
	/// </summary>
	private async Task RenewActiveAsync(Guid resourceId, ActiveConnection active, CancellationTokenSource cancellation)
	{
		try
		{
			var identity = accessIdentity ?? throw new InvalidOperationException("Device identity missing.");
			var api = accessApi ?? throw new InvalidOperationException("Portal client missing.");
			var relay = active.Relay ?? throw new InvalidOperationException("Relay missing.");
			var connection = active.Session;
			// The null-forgiving reads rely on the identifiers the connect step already required.
			var grantId = connection.GrantId!.Value;
			var leaseId = connection.LeaseId!.Value;
			var grantExpiry = connection.GrantExpiresAt!.Value;
			var epoch = connection.LeaseEpoch;
			// One request id links the propose proof and every later status proof.
			var requestId = Guid.NewGuid();
			var proof = AccessOperationProof.PrepareLeaseRenewal(identity, "propose", grantId, leaseId, requestId, epoch);
			var confirmed = await api.RequestLeaseRenewalAsync(grantId, resourceId, grantExpiry, proof, false, cancellation.Token).ConfigureAwait(true);
			while (!confirmed.Ready)
			{
				// Any status other than pending on a not-ready answer is treated as a rejection.
				if (confirmed.Status != "pending")
					throw new UnauthorizedAccessException("Lease renewal was rejected.");
				await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token).ConfigureAwait(true);
				proof = AccessOperationProof.PrepareLeaseRenewal(identity, "status", grantId, leaseId, requestId, epoch);
				confirmed = await api.RequestLeaseRenewalAsync(grantId, resourceId, grantExpiry, proof, true, cancellation.Token).ConfigureAwait(true);
			}
			cancellation.Token.ThrowIfCancellationRequested();
			// After the awaits the session may have been disconnected or replaced, so the renewal
			// is dropped unless the same entry is still live and its mstsc still runs.
			if (!activeConnections.TryGetValue(resourceId, out var current) || current != active || active.CleanupAttempted || !IsOwnedRdpProcessRunning(active.ProcessId))
				return;
			proof = AccessOperationProof.PrepareLeaseRenewal(identity, "status", grantId, leaseId, requestId, epoch);
			var result = await relay.RenewAsync(proof, confirmed.ProposedEpoch, cancellation.Token).ConfigureAwait(true);
			cancellation.Token.ThrowIfCancellationRequested();
			if (!activeConnections.TryGetValue(resourceId, out current) || current != active || active.CleanupAttempted)
				return;
			// The relay's new expiry must equal the portal's enforcement expiry before either is
			// trusted.
			if (result.ExpiresAt != confirmed.EnforcementExpiresAt) throw new InvalidDataException("Broker and portal renewal expiries differ.");
			using var identityValue = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
			// The confirmed renewal is applied with the current session id, user SID and time.
			connection.ApplyConfirmedRenewal(confirmed, Process.GetCurrentProcess().SessionId, identityValue.User!.Value, DateTimeOffset.UtcNow);
			active.ExpiresAt = result.ExpiresAt;
		}
		catch (OperationCanceledException) { }
		catch (ObjectDisposedException) when (exitRequested || IsDisposed) { }
		catch (Exception error) when (IsAccessFailure(error)) { }
		finally
		{
			// The field is cleared only if it still holds this attempt's source.
			if (ReferenceEquals(active.RenewalCancellation, cancellation))
				active.RenewalCancellation = null;
			cancellation.Dispose();
		}
	}

	/// <summary>
	/// Handles at most one session per tick, and not while another operation runs.
	/// </summary>
	private async void LeaseExpiryTick(object? sender, EventArgs eventArgs)
	{
		if (operation is not null)
			return;
		// A session counts as ended when its expiry has passed or its mstsc process is no longer
		// running.
		var expired = activeConnections.FirstOrDefault(item => !item.Value.CleanupAttempted && (DateTimeOffset.UtcNow >= item.Value.ExpiresAt || !IsOwnedRdpProcessRunning(item.Value.ProcessId)));
		// With no match, FirstOrDefault yields a default pair whose Value is null; live sessions
		// then only get their window titles refreshed.
		if (expired.Value is null)
		{
			foreach (var item in activeConnections.Values)
				if (!item.CleanupAttempted)
					UpdateRdpTitle(item);
			return;
		}
		// Marking before any await makes renewal and later ticks skip this session, including when
		// its cleanup fails.
		expired.Value.CleanupAttempted = true;
		var resourceId = expired.Key;
		var accessExpired = DateTimeOffset.UtcNow >= expired.Value.ExpiresAt;
		// The timer pauses during cleanup and restarts in finally only if uncleaned sessions
		// remain.
		leaseExpiryTimer.Stop();
		// Cleanup triggered by expiry is capped at 20 seconds.
		operation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
		SetBusy(true, accessExpired ? UiText.Get("SecureAccessExpiredClosingTheSession") : UiText.Get("RDPSessionEndedClosingAccess"));
		try
		{
			await DisconnectActiveAsync(resourceId, operation.Token).ConfigureAwait(true);
			status.Text = accessExpired ? UiText.Get("SecureAccessExpiredSessionClosed") : UiText.Get("RDPSessionEndedAccessClosed");
		}
		catch (OperationCanceledException) { status.Text = UiText.Get("SessionCleanupIsUnconfirmedTryDisconnectAgain"); }
		catch (Exception error) when (IsAccessFailure(error)) { status.Text = CleanupFailureMessage(resourceId, error); }
		finally
		{
			FinishOperation();
			if (activeConnections.Values.Any(item => !item.CleanupAttempted))
				leaseExpiryTimer.Start();
		}
	}

	/// <summary>
	/// True only for a running process named mstsc in this process's session whose image is
	/// mstsc.exe in the system folder; a process that has gone or cannot be inspected counts as not
	/// running.
	/// </summary>
	private static bool IsOwnedRdpProcessRunning(int processId)
	{
		try
		{
			using var process = Process.GetProcessById(processId);
			return !process.HasExited &&
				process.SessionId == Process.GetCurrentProcess().SessionId &&
				string.Equals(process.ProcessName, "mstsc", StringComparison.OrdinalIgnoreCase) &&
				string.Equals(process.MainModule?.FileName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe"), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
		{ return false; }
	}
	private static void UpdateRdpTitle(ActiveConnection active) => RdpWindowTitle.Update(active.ProcessId, active.RdpStartedAt, active.RdpHostname, active.Session.RdpEndpoint);

	/// <summary>
	/// A remaining entry means the remote revoke failed; a removed entry means revoke succeeded but
	/// the local close did not, which picks the message.
	/// </summary>
	private string CleanupFailureMessage(Guid resourceId, Exception error)
	{
		Trace.TraceWarning("Lanlato Access cleanup unconfirmed ({0}, HResult 0x{1:X8}).", error.GetType().Name, error.HResult);
		return UiText.Get(activeConnections.ContainsKey(resourceId) ? "SessionCleanupIsUnconfirmedTryDisconnectAgain" : "AccessRevokedLocalClosureUnconfirmed");
	}

	/// <summary>
	/// Closes the local relay first, then revokes remotely; both steps are attempted regardless,
	/// and any failures are rethrown afterwards.
	/// </summary>
	private async Task DisconnectActiveAsync(Guid resourceId, CancellationToken cancellation)
	{
		Exception? localFailure = null;
		activeConnections.TryGetValue(resourceId, out var activeConnection);
		if (activeConnection is not null)
		{
			// Marking cleanup and cancelling renewal first stops a concurrent renewal from
			// applying to a closing session.
			activeConnection.CleanupAttempted = true;
			activeConnection.RenewalCancellation?.Cancel();
		}
		var relay = activeConnection?.Relay;
		if (relay is not null)
		{
			try
			{
				await relay.DisconnectAsync(cancellation).ConfigureAwait(true);
			}
			catch (Exception error) when (IsAccessFailure(error))
			{
				localFailure = error;
			}
			finally
			{
				// The relay reference is cleared before disposal so no other path reuses it; a
				// dispose failure is kept only when disconnect succeeded.
				activeConnection!.Relay = null;
				try { await relay.DisposeAsync().ConfigureAwait(true); }
				catch (Exception error) when (IsAccessFailure(error)) { localFailure ??= error; }
			}
		}
		Exception? revokeFailure = null;
		try
		{
			// Callers ensure the coordinator exists; the entry is removed as soon as the revoke
			// succeeds, even if the local close failed.
			await accessConnections!.DisconnectAsync(resourceId, cancellation).ConfigureAwait(true);
			activeConnections.Remove(resourceId);
			if (activeConnections.Count == 0)
				leaseExpiryTimer.Stop();
		}
		catch (Exception error) when (IsAccessFailure(error))
		{
			revokeFailure = error;
		}
		if (localFailure is null && revokeFailure is null)
		{
			activeConnections.Remove(resourceId);
			return;
		}
		// Both failures together become one AggregateException; a single failure is rethrown as
		// is.
		if (localFailure is not null && revokeFailure is not null)
			throw new AggregateException("Local close and remote revoke failed.", localFailure, revokeFailure);
		throw localFailure ?? revokeFailure!;
	}

	/// <summary>
	/// Exceptions outside this list are not handled by the callers' filters and propagate;
	/// AggregateException is included so combined disconnect failures are handled.
	/// </summary>
	private static bool IsAccessFailure(Exception error) => error is AccessApiException or HttpRequestException or TimeoutException or IOException or InvalidDataException
		or InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException
		or AccessConnectionException or AggregateException;

	/// <summary>
	/// Refused while any session is active, since it rebuilds the tunnel binding.
	/// </summary>
	private async void PrepareAccessClick(object? sender, EventArgs eventArgs)
	{
		if (operation is not null || activeConnections.Count > 0)
			return;
		operation = new CancellationTokenSource();
		SetBusy(true, UiText.Get("CreatingTheSecureTunnel"));
		try
		{
			var current = stateStore.Load() ?? throw new InvalidOperationException(UiText.Get("LocalRegistrationIsMissing"));
			var runtime = TryLoadRuntimeConfiguration() ?? throw new InvalidOperationException(UiText.Get("AccessConfigurationIsUnavailable"));
			using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
			var ownerSid = identity.User?.Value ?? throw new UnauthorizedAccessException(UiText.Get("TheCurrentUserSSIDIsUnavailable"));
			if (!runtime.Enabled || runtime.DeviceInstallationId(ownerSid) != current.InstallationId)
				throw new InvalidOperationException(UiText.Get("ClientTunnellingIsNotAllowedByTheConfiguration"));
			// Uses its own signer and short-lived API client rather than the cached coordinator's.
			var signer = new AccessCngIdentitySigner(current.InstallationId, current.DeviceId, ownerSid, current.ActiveKeyGeneration);
			using var api = new AccessApiClient(runtime.PortalOrigin);
			var deviceStatus = await api.GetDeviceStatusAsync(DeviceStatusProof.Prepare(signer), current.IdentityKeySha256, operation.Token).ConfigureAwait(true);
			// The device status from the portal feeds the tunnel binding saved for this device.
			await SaveWireGuardBindingAsync(runtime, current, deviceStatus, signer, operation.Token).ConfigureAwait(true);
			status.Text = UiText.Get("SecureTunnelPreparedAndBoundToThisDevice");
		}
		catch (OperationCanceledException)
		{
			status.Text = UiText.Get("SecureAccessPreparationCancelled");
		}
		catch (Exception error) when (error is AccessApiException or HttpRequestException or TimeoutException or IOException or InvalidDataException
			or InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
		{
			status.Text = UiText.Format("SecureAccessNotPrepared", UiText.DescribeFailure(error));
		}
		finally
		{
			operation.Dispose();
			operation = null;
			SetBusy(false, status.Text);
			ShowCurrentState(false);
			// A ready catalogue is refreshed after preparation, whether it succeeded or not.
			if (accessCatalogueReady) RefreshResourcesClick(this, EventArgs.Empty);
		}
	}
}
