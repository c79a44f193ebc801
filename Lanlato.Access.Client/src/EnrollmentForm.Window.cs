/*
 * Runs the main window's keyboard shortcuts, the server context menu, local renaming of servers,
 * tray restore and exit requests, the brand header, the About box and server-list refreshes. Most
 * members share a few fields: `selectedServer`, `activeConnections` keyed by resource id,
 * `catalogueItems`, and `operation`, which holds the cancellation source of the user action in
 * progress and blocks other actions while set. An interactive refresh claims `operation` and shows
 * a busy state, while a background refresh runs under `backgroundCatalogueRefresh` with a short
 * deadline and drops its result if the window's state moved on. A loaded catalogue rebuilds the
 * list with personal names and disconnects any active connection whose resource is no longer
 * listed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text.Json;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    /// <summary>
    /// Returning true marks a key as handled so child controls never see it; anything not matched
    /// falls through to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.F) && this.searchRow.Visible)
        {
            this.serverSearch.Focus();
            this.serverSearch.SelectAll();
            return true;
        }
        if (keyData == Keys.F5 && this.refreshResources.Visible)
        {
            this.refreshResources.PerformClick();
            return true;
        }
        // Enter connects only while a server card itself has focus, so Enter in other controls
        // keeps its normal meaning.
        if (keyData == Keys.Enter && this.selectedServer?.Focused == true)
        {
            this.ConnectResourceAsync(this.selectedServer.Item, promptForCredentials: false);
            return true;
        }
        if (keyData == Keys.F2 && this.resources.ContainsFocus && this.selectedServer != null)
        {
            this.RenameSelectedServer();
            return true;
        }
        // From the search box, or with nothing selected, Down jumps to the first card and Up to
        // the last; otherwise the selection moves one step and is clamped at the ends, e.g. with 3
        // cards and index 2 selected, Down gives Clamp(3, 0, 2) = 2 and stays put.
        if ((keyData == Keys.Up || keyData == Keys.Down) &&
            (this.serverSearch.Focused || this.resources.ContainsFocus) &&
            this.serverCards.Count > 0)
        {
            int delta = keyData == Keys.Down ? 1 : -1;
            int next = this.serverSearch.Focused || this.selectedServer == null
                ? (delta > 0 ? 0 : this.serverCards.Count - 1)
                : Math.Clamp(this.serverCards.IndexOf(this.selectedServer) + delta, 0, this.serverCards.Count - 1);
            this.serverCards[next].Focus();
            this.resources.ScrollControlIntoView(this.serverCards[next]);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void ConfigureServerList()
    {
        // The items are created once; their Enabled states are recomputed every time the menu
        // opens.
        ToolStripItem connect = this.resourceMenu.Items.Add(UiText.Get("Connect"), null,
            (_, _) => { if (this.selectedServer is ServerCard server) this.ConnectResourceAsync(server.Item, promptForCredentials: false); });
        ToolStripItem connectAs = this.resourceMenu.Items.Add(UiText.Get("ConnectAsAnotherUser"), null, async (_, _) =>
        {
            if (this.selectedServer is not ServerCard server) return;
            ResourceItem resource = server.Item;
            // An existing connection to the same resource is closed first, so the new credentials
            // replace it rather than running beside it.
            if (this.activeConnections.ContainsKey(resource.Value.ResourceId))
                await this.DisconnectResourceAsync(resource.Value.ResourceId);
            await this.ConnectResourceAsync(resource, promptForCredentials: true);
        });
        ToolStripItem disconnect = this.resourceMenu.Items.Add(UiText.Get("Disconnect"), null,
            (_, _) => { if (this.selectedServer is ServerCard active) this.DisconnectResourceAsync(active.Item.Value.ResourceId); });
        this.resourceMenu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem moveToGroup = new(UiText.Get("MoveServerToGroup"));
        this.resourceMenu.Items.Add(moveToGroup);
        this.resourceMenu.Items.Add(UiText.Get("RenameServerLocally"), null, (_, _) => this.RenameSelectedServer());
        this.resourceMenu.Items.Add(UiText.Get("CopyServerName"), null, (_, _) =>
        {
            if (this.selectedServer is not ServerCard active) return;
            // The clipboard can be held by another process and throw ExternalException; the copy
            // is then silently dropped.
            try { Clipboard.SetText(active.Item.Hostname); }
            catch (ExternalException) { }
        });
        this.resourceMenu.Opening += (_, e) =>
        {
            // Right-clicking a card selects it first, so the menu acts on the card under the
            // pointer; with no selection the menu does not open.
            if (this.resourceMenu.SourceControl is ServerCard card) this.SelectServer(card);
            e.Cancel = this.selectedServer == null;
            bool active = this.selectedServer is ServerCard server && this.activeConnections.ContainsKey(server.Item.Value.ResourceId);
            // Connect needs an inactive server, while Connect As works on an active one too
            // because it disconnects first; all three require no running operation and a ready
            // catalogue.
            connect.Enabled = !active && this.operation == null && this.accessCatalogueReady;
            connectAs.Enabled = this.operation == null && this.accessCatalogueReady;
            disconnect.Enabled = active && this.operation == null && this.accessCatalogueReady;
            // Guid.Empty is passed when no server is selected.
            this.PopulateGroupChoices(moveToGroup, this.selectedServer?.Item.Value.ResourceId ?? Guid.Empty);
        };
    }

    private void RenameSelectedServer()
    {
        if (this.selectedServer is not ServerCard card) return;
        ResourceItem selected = card.Item;
        using Form dialog = new()
        {
            Text = UiText.Get("RenameServerLocally"), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16), Font = this.Font, BackColor = LanlatoBrand.Background
        };
        FlowLayoutPanel panel = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        TextBox name = new()
        {
            Name = "personalServerName", Width = 370, MaxLength = PersonalServerNames.MaximumLength,
            Text = selected.PersonalName ?? selected.Hostname,
            AccessibleName = UiText.Get("RenameServerLocally")
        };
        Label help = new() { Text = UiText.Get("ResetPersonalServerName"), AutoSize = true, MaximumSize = new Size(370, 0) };
        Button save = new() { Text = UiText.Get("SavePersonalServerName"), AutoSize = true };
        Button cancel = new() { Text = UiText.Get("CancelPersonalServerName"), AutoSize = true, DialogResult = DialogResult.Cancel };
        Label error = new() { ForeColor = Color.Firebrick, AutoSize = true, MaximumSize = new Size(370, 0), Visible = false };
        LanlatoBrand.StyleButton(save, primary: true);
        LanlatoBrand.StyleButton(cancel);
        panel.Controls.AddRange([name, help, error, ActionRow(save, cancel)]);
        dialog.Controls.Add(panel);
        // Save sets DialogResult only after a successful write, so a failed save keeps the dialog
        // open with the error label shown.
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => { name.Focus(); name.SelectAll(); };
        save.Click += (_, _) =>
        {
            string personalName = name.Text.Trim();
            // A name equal to the hostname (ordinal, after trimming) is stored as an empty string
            // rather than as a copy of the hostname.
            if (string.Equals(personalName, selected.Hostname, StringComparison.Ordinal)) personalName = string.Empty;
            try
            {
                PersonalServerNames.Save(selected.Value.ResourceId, personalName);
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException)
            {
                error.Text = UiText.Get("PersonalServerNameSaveFailed");
                error.Visible = true;
            }
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The name is read back from storage instead of taken from the text box, and only the
        // matching record is replaced through `with`; the others are kept as they were.
        string updated = PersonalServerNames.Load(selected.Value.ResourceId);
        this.catalogueItems = [.. this.catalogueItems.Select(item =>
            item.Value.ResourceId == selected.Value.ResourceId ? item with { PersonalName = updated } : item)];
        // Passes false, the same value a refresh passes when it is not the first load.
        this.ShowMatchingServers(false);
    }

    internal void RestoreFromTray()
    {
        // Once exit has been requested the window is not shown again.
        if (this.exitRequested) return;
        this.Show();
        this.WindowState = FormWindowState.Normal;
        this.Activate();
        // Cards and traffic figures are refreshed on every restore.
        this.UpdateServerCards();
        this.RefreshTrafficAsync();
    }

    internal void RequestUpdateExitIfIdle()
    {
        // AccessClientUpdateExit decides from the connection count, whether an operation runs, and
        // whether exit or closing has already begun.
        if (AccessClientUpdateExit.CanExit(
            this.activeConnections.Count,
            this.operation != null,
            this.exitRequested || this.closingInProgress))
            this.RequestExit();
    }

    private void RequestExit()
    {
        if (this.exitRequested) return;
        // The flag is set before Close, so repeated calls do nothing and RestoreFromTray will not
        // reopen the window.
        this.exitRequested = true;
        this.Close();
    }

    private void UpdateTrayStatus()
    {
        this.trayIcon.Text = this.activeConnections.Count == 0
            ? UiText.Get("LanlatoAccessNoActiveConnections")
            : UiText.Format("LanlatoAccessConnections", this.activeConnections.Count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the renewal cancellation sources are signalled here, before the timers and tray
            // components are disposed.
            foreach (ActiveConnection connection in this.activeConnections.Values)
                connection.RenewalCancellation?.Cancel();
            // The tray icon is hidden before disposal so it does not remain in the notification
            // area.
            if (this.trayIcon != null) this.trayIcon.Visible = false;
            this.trayComponents.Dispose();
            this.leaseExpiryTimer.Dispose();
            this.leaseRenewalTimer.Dispose();
            this.catalogueRefreshTimer.Dispose();
            this.trafficTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a wrapping, auto-sized row that fills its cell, used for dialog button rows.
    /// </summary>
    private static FlowLayoutPanel ActionRow(params Control[] controls)
    {
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            WrapContents = true,
            Margin = Padding.Empty
        };
        row.Controls.AddRange(controls);
        return row;
    }

    private Control CreateBrandHeader()
    {
        TableLayoutPanel header = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 14),
            Padding = Padding.Empty
        };
        // Columns are a fixed 46-pixel logo slot, a title column that takes the spare width, then
        // the version label and the menu button at their natural sizes.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        PictureBox brandMark = new()
        {
            Image = LanlatoBrand.LoadMark(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(36, 36),
            Margin = Padding.Empty,
            AccessibleName = UiText.Get("LanlatoLogo")
        };
        brandMark.TabStop = false;
        // A PictureBox does not dispose its Image, so the image from LoadMark is disposed along
        // with the control.
        brandMark.Disposed += (_, _) => brandMark.Image?.Dispose();
        header.Controls.Add(brandMark, 0, 0);
        header.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Lanlato Access",
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = LanlatoBrand.Ink,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty
        }, 1, 0);
        header.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "v" + LanlatoBrand.Version,
            Font = new Font("Segoe UI", 8f),
            ForeColor = LanlatoBrand.Muted,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(8, 0, 10, 0)
        }, 2, 0);
        LanlatoRoundedButton menu = new()
        {
            Text = "⚙  " + UiText.Get("SettingsMenu"),
            AccessibleName = UiText.Get("ApplicationMenu"),
            Margin = Padding.Empty
        };
        LanlatoBrand.StyleButton(menu);
        menu.MinimumSize = new Size(0, 34);
        menu.Padding = new Padding(10, 4, 10, 4);
        menu.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        menu.FlatAppearance.BorderSize = 0;
        menu.BackColor = LanlatoBrand.Background;
        // The menu opens under the button with its right edge aligned to the button's, e.g. a
        // 120-wide button and a 200-wide menu give x = -80.
        menu.Click += (_, _) => this.applicationMenu.Show(menu,
            new Point(menu.Width - this.applicationMenu.PreferredSize.Width, menu.Height));
        header.Controls.Add(menu, 3, 0);
        return header;
    }

    private void OpenAgentManagement()
    {
        try
        {
            // Starts this same executable with `--server-admin` through the shell, which lets an
            // elevation prompt appear.
            string path = Path.Combine(AppContext.BaseDirectory, "Lanlato.Access.Client.exe");
            // If the executable is not found, nothing happens and no status is shown.
            if (!File.Exists(path)) return;
            ProcessStartInfo startInfo = new(path, "--server-admin") { UseShellExecute = true };
            using Process _ = Process.Start(startInfo)!;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The user cancelled elevation in Windows UAC.
        }
        catch (Win32Exception)
        {
            // Any other start failure is reported in the status line.
            this.status.Text = UiText.Get("HostServiceUnavailable");
        }
    }

    private void ShowAbout()
    {
        using Form about = new()
        {
            Text = UiText.Get("About"), Icon = LanlatoBrand.LoadIcon(), ClientSize = new Size(400, 230),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            BackColor = LanlatoBrand.Card, ForeColor = LanlatoBrand.Ink, Font = new Font("Segoe UI", 10f),
            AutoScaleMode = AutoScaleMode.Dpi
        };
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 1,
            RowCount = 5
        };
        content.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Lanlato Access",
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = LanlatoBrand.GoldDeep
        });
        content.Controls.Add(new Label
        {
            AutoSize = true,
            Text = UiText.Get("Version") + LanlatoBrand.Version,
            Margin = new Padding(0, 5, 0, 14)
        });
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(350, 0),
            Text = UiText.Get("SecureAccessToServersInYourWorkspace"),
            Margin = new Padding(0, 0, 0, 10)
        });
        content.Controls.Add(new Label
        {
            AutoSize = true,
            Text = UiText.Get("PublisherAlbelio"),
            ForeColor = LanlatoBrand.Muted
        });
        Button close = new()
        {
            Text = UiText.Get("Close"),
            DialogResult = DialogResult.OK,
            Anchor = AnchorStyles.Right
        };
        LanlatoBrand.StyleButton(close);
        content.Controls.Add(close);
        // One button is both accept and cancel, so Enter and Escape both close the box.
        about.AcceptButton = about.CancelButton = close;
        about.Controls.Add(content);
        about.ShowDialog(this);
    }

    private void ShowCatalogueLayout(bool visible)
    {
        // AcceptButton changes only when visibility actually flips; while the catalogue is hidden,
        // Enter triggers enrollment.
        if (this.catalogueLayoutVisible != visible)
        {
            this.catalogueLayoutVisible = visible;
            this.AcceptButton = visible ? null : this.enroll;
        }

        // The two rows swap the 100% share: the catalogue row fills the space when visible,
        // otherwise the empty spacer row does and the catalogue row collapses to zero.
        this.catalogueRow.SizeType = visible ? SizeType.Percent : SizeType.Absolute;
        this.catalogueRow.Height = visible ? 100 : 0F;
        this.emptySpaceRow.SizeType = visible ? SizeType.Absolute : SizeType.Percent;
        this.emptySpaceRow.Height = visible ? 0F : 100F;
    }

    private async void RefreshClick(object? sender, EventArgs e)
    {
        // With the catalogue ready it refreshes the server list; with a known state it rechecks
        // device status and prepares access if approved; with no state yet it reshows the current
        // state as busy and asks for a catalogue refresh.
        if (this.operation != null) return;
        if (this.accessCatalogueReady) this.RefreshResourcesClick(sender, e);
        else if (this.observedState != null) await CheckDeviceStatusAsync(prepareIfApproved: true);
        else ShowCurrentState(busy: true, refreshCatalogue: true);
    }

    private async void RefreshResourcesClick(object? sender, EventArgs eventArgs)
        => await this.RefreshResourcesAsync(interactive: true);

    private async Task RefreshResourcesAsync(bool interactive)
    {
        // Any running operation blocks both kinds of refresh, and a background refresh also skips
        // while another background refresh is pending.
        if (this.operation != null || (!interactive && this.backgroundCatalogueRefresh != null)) return;
        // The state is saved before the fetch so a background refresh can tell whether it changed
        // while waiting.
        AccessClientState? previousState = this.observedState;
        CancellationTokenSource resourceRefresh = new();
        if (interactive)
        {
            // An interactive refresh cancels a pending background one and takes over `operation`,
            // so other actions stay disabled until it finishes.
            this.backgroundCatalogueRefresh?.Cancel();
            this.operation = resourceRefresh;
            SetBusy(true, UiText.Get("LoadingAvailableServers"));
            this.refreshResources.SetSpinning(true);
        }
        else
        {
            this.backgroundCatalogueRefresh = resourceRefresh;
            // Background refreshes give up after 4 seconds.
            resourceRefresh.CancelAfter(TimeSpan.FromSeconds(4));
        }
        try
        {
            IReadOnlyList<AccessCatalogueResourceResponse> resources =
                await this.EnsureAccessCoordinator().GetCatalogueAsync(resourceRefresh.Token);
            // A background result is dropped if it was cancelled, a user operation started, the
            // observed state changed, exit was requested or the form was disposed; the finally
            // block still runs.
            if (!interactive && (resourceRefresh.IsCancellationRequested || this.operation != null ||
                !Equals(previousState, this.observedState) || this.exitRequested || this.IsDisposed))
                return;
            // Each resource is paired with its locally stored personal name, which replaces any
            // earlier in-memory names.
            this.catalogueItems = [.. resources.Select(resource =>
                new ResourceItem(resource, PersonalServerNames.Load(resource.ResourceId)))];
            bool firstLoad = !this.catalogueLoaded;
            this.catalogueLoaded = true;
            this.searchRow.Visible = this.catalogueItems.Length > 0;
            // With fewer than 6 servers the filter is cleared, so no server stays hidden by an
            // earlier search.
            if (this.catalogueItems.Length < 6) this.serverSearch.Clear();
            this.ShowMatchingServers(firstLoad);
            HashSet<Guid> allowed = [.. resources.Select(item => item.ResourceId)];
            // Problem marks for resources no longer listed are dropped.
            this.resourceProblems.RemoveWhere(id => !allowed.Contains(id));
            int cleanupFailures = 0;
            Guid[] removedResources = [.. this.activeConnections.Keys.Where(id => !allowed.Contains(id))];
            // Cleanup claims `operation` so no other action starts during disconnects; for a
            // background refresh this also means the finally block finishes the operation instead
            // of just disposing the source.
            if (removedResources.Length > 0) this.operation = resourceRefresh;
            foreach (Guid id in removedResources)
            {
                using CancellationTokenSource cleanupDeadline = new(TimeSpan.FromSeconds(6));
                try { await this.DisconnectActiveAsync(id, cleanupDeadline.Token); }
                catch (Exception ex) when (IsAccessFailure(ex) || ex is OperationCanceledException)
                { cleanupFailures++; }
            }
            // If any cleanup failed, that warning stays in the status line and the usual status
            // update below is skipped.
            if (cleanupFailures > 0)
            {
                this.status.Text = UiText.Get(
                    "PermissionsChangedLocalSessionsClosedAccessRevocationIsUnconfirmed"
                );
                return;
            }
            if (interactive)
            {
                // Only an interactive refresh touches the status line: an empty list gets a hint,
                // otherwise the status is cleared.
                this.status.Text = this.catalogueItems.Length == 0
                    ? UiText.Get(
                        "NoServersAvailableAskYourAdministratorToCheckYour"
                    )
                    : string.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation and access failures are reported only for interactive refreshes;
            // background failures are silent.
            if (interactive) this.status.Text = UiText.Get("ServerListRefreshCancelled");
        }
        catch (Exception ex) when (IsAccessFailure(ex))
        {
            if (interactive)
                this.status.Text = UiText.Format(
                    "ServerListNotLoaded",
                    UiText.DescribeFailure(ex)
                );
        }
        finally
        {
            // Only the refresh that set `backgroundCatalogueRefresh` clears it here, which lets
            // the next background refresh run.
            if (interactive)
                this.refreshResources.SetSpinning(false);
            else
                this.backgroundCatalogueRefresh = null;
            // If this refresh still owns `operation`, FinishOperation handles that state and its
            // source; otherwise the source is disposed here.
            if (ReferenceEquals(this.operation, resourceRefresh)) this.FinishOperation();
            else resourceRefresh.Dispose();
        }
    }
}
