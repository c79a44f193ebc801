/*
 * Renders the access catalogue as a filtered, grouped list of server cards and lets the user keep
 * a personal group layout for it. The search text selects resources by display text or group name,
 * and SetServerCards lays them out under the groups of personalGroups, adding draggable headers
 * only when there is more than one group. Creating a group, moving a server through the context
 * menu and dragging servers or headers all go through UpdatePersonalGroups, which stores the
 * changed layout and then re-renders. While a drag is in progress, catalogueDrag is set and
 * rebuilding is put off until the drag ends. Two timers drive catalogue refreshes and traffic
 * polling for active connections, and each traffic result updates its card's state and tooltip.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;
namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    private static readonly Uri DefaultPortalOrigin = new("https://lanlato.albelio.com/");

    /// <summary>
    /// State of one live connection, looked up by resource id in activeConnections. Relay can be
    /// replaced, so traffic polling compares the relay reference before and after its await to drop
    /// results that belong to an older relay. CleanupAttempted stops any further polling.
    /// </summary>
    private sealed class ActiveConnection
    {
        public AccessBrokerRelayConnection? Relay { get; set; }
        public required AccessBrokerWireGuardPipeClient TrafficSource { get; init; }
        public DateTimeOffset ExpiresAt { get; set; }
        public required AccessConnectionSession Session { get; init; }
        public bool RenewalEnabled { get; init; }
        public int RenewalAttemptEpoch { get; set; }
        public CancellationTokenSource? RenewalCancellation { get; set; }
        public int ProcessId { get; init; }
        public DateTime? RdpStartedAt { get; init; }
        public required string RdpHostname { get; init; }
        public bool CleanupAttempted { get; set; }
        public TrafficHistory Traffic { get; } = new();
    }

    private sealed partial record ResourceItem(AccessCatalogueResourceResponse Value, string? PersonalName = null);

    private void UpdatePersonalGroups(Action<PersonalGroupLayout> change)
    {
        // Changes are dropped without a message unless the catalogue is ready, the device is
        // approved with a non-empty id and the form is still live. Errors of the listed types
        // leave personalGroups as it was and show a status line. This includes the
        // ArgumentException that CreatePersonalGroup throws for a duplicate name.
        if (!accessCatalogueReady || observedState is not { Status: "approved", DeviceId: var deviceId } || deviceId == Guid.Empty || exitRequested || IsDisposed) return;
        try
        {
            // SetServerCards compares this reference with the last rendered layout, so assigning
            // the returned layout is what makes it rebuild.
            personalGroups = PersonalServerGroups.Update(deviceId, change);
            ShowMatchingServers();
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            status.Text = UiText.Get("PersonalGroupsSaveFailed");
        }
    }

    private void CreatePersonalGroup()
    {
        if (!accessCatalogueReady) return;
        using var dialog = new Form { Text = UiText.Get("CreateServerGroup"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16), Font = Font, BackColor = LanlatoBrand.Background };
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var name = new TextBox { Width = 350, MaxLength = PersonalServerNames.MaximumLength, AccessibleName = UiText.Get("ServerGroupName"), PlaceholderText = UiText.Get("ServerGroupName") };
        var error = new Label { ForeColor = Color.Firebrick, AutoSize = true, Visible = false, MaximumSize = new Size(350, 0) };
        var accept = new Button { Text = UiText.Get("SavePersonalServerName") };
        var cancel = new Button { Text = UiText.Get("CancelPersonalServerName"), DialogResult = DialogResult.Cancel };
        LanlatoBrand.StyleButton(accept, true, false); LanlatoBrand.StyleButton(cancel, false, false);
        layout.Controls.AddRange([name, error, ActionRow(accept, cancel)]);
        dialog.Controls.Add(layout); dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        // If DialogResult is left unset, the dialog stays open with the error shown. Names must be
        // non-empty, pass PersonalServerNames.IsValid and differ from every existing group name,
        // ignoring case in the current culture.
        accept.Click += (_, _) =>
        {
            var label = name.Text.Trim();
            if (label.Length == 0 || !PersonalServerNames.IsValid(label) || CatalogueGroups(personalGroups).Any(group => string.Equals(group.Name, label, StringComparison.CurrentCultureIgnoreCase)))
            {
                error.Text = UiText.Get("PersonalGroupNameInvalid"); error.Visible = true; return;
            }
            dialog.DialogResult = DialogResult.OK;
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var title = name.Text.Trim();
        // The duplicate check runs again against the layout that Update passes in, not only the
        // in-memory one the dialog validated. The exception is turned into the save-failed status.
        UpdatePersonalGroups(layout => {
            if (CatalogueGroups(layout).Any(group => string.Equals(group.Name, title, StringComparison.CurrentCultureIgnoreCase))) throw new ArgumentException("Duplicate group name.");
            // A new group id is "personal:" followed by a Guid in "N" format (32 hex digits, no
            // hyphens), and Names maps it to the title.
            layout.Names.Add($"personal:{Guid.NewGuid():N}", title);
        });
    }

    /// <summary>
    /// The drop-down is rebuilt each time it is populated, and the old items are disposed. Picking
    /// a group stores an explicit placement for the resource. "Use portal group" is offered only
    /// when such a placement exists, and choosing it removes the placement.
    /// </summary>
    private void PopulateGroupChoices(ToolStripMenuItem menu, Guid resourceId)
    {
        var oldItems = menu.DropDownItems.Cast<ToolStripItem>().ToArray();
        menu.DropDownItems.Clear();
        foreach (var item in oldItems) item.Dispose();
        menu.Enabled = resourceId != Guid.Empty && accessCatalogueReady;
        if (!menu.Enabled) return;
        foreach (var group in CatalogueGroups(personalGroups))
            menu.DropDownItems.Add(group.Name, null, (_, _) =>
                UpdatePersonalGroups(layout => layout.Placements[resourceId] = group.Id));
        if (!personalGroups.Placements.ContainsKey(resourceId)) return;
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(UiText.Get("UsePortalServerGroup"), null, (_, _) =>
            UpdatePersonalGroups(layout => layout.Placements.Remove(resourceId)));
    }

    private void ConfigureGroupDrag(Control control, CatalogueDrag source)
    {
        // The press point is kept only for the left button. A drag starts once the pointer leaves
        // a box of half the system drag size around it. For example, with a 4×4 DragSize a 2-pixel
        // move on either axis starts the drag.
        Point? start = null;
        control.MouseDown += (_, e) => start = e.Button == MouseButtons.Left ? e.Location : null;
        control.MouseUp += (_, _) => start = null;
        control.MouseMove += (_, e) =>
        {
            if (!accessCatalogueReady || catalogueDrag is not null || start is not { } origin || e.Button != MouseButtons.Left) return;
            var box = SystemInformation.DragSize;
            if (Math.Abs(e.X - origin.X) < box.Width / 2 && Math.Abs(e.Y - origin.Y) < box.Height / 2) return;
            start = null;
            catalogueDrag = source;
            // DoDragDrop blocks until the drop ends. During that time catalogueDrag tells
            // DragEnter and DragDrop on other controls where the drag came from, and stops
            // SetServerCards from disposing the source control. The finally block clears it and
            // re-renders so that any rebuild skipped meanwhile takes effect.
            try { control.DoDragDrop("Albelio.LanlatoAccess.GroupLayout", DragDropEffects.Move); }
            finally { catalogueDrag = null; if (!exitRequested && !IsDisposed) ShowMatchingServers(); }
        };
        control.AllowDrop = true;
        // The move effect is offered only for a drag started in this list that targets a different
        // group.
        control.DragEnter += (_, e) => e.Effect = catalogueDrag is not null && catalogueDrag.GroupId != source.GroupId ? DragDropEffects.Move : DragDropEffects.None;
        control.DragDrop += (_, _) =>
        {
            // The drag is read into a local because the finally above clears catalogueDrag once
            // DoDragDrop returns, which happens before the posted update runs.
            var drag = catalogueDrag;
            if (drag is null || drag.GroupId == source.GroupId) return;
            BeginInvoke(() => UpdatePersonalGroups(layout =>
            {
                // A dragged server is placed in the target group only if it is still in the
                // catalogue. A dragged header reorders the groups instead.
                if (drag.ServerId is { } serverId)
                {
                    if (catalogueItems.Any(item => item.Value.ResourceId == serverId)) layout.Placements[serverId] = source.GroupId;
                    return;
                }
                // With groups [A,B,C], dropping C on A gives index 0, then [A,B], then [C,A,B].
                // Dropping A on C gives index 2, then [B,C], then [B,C,A]. A group moved upward
                // lands before its target and one moved downward lands after it. The full order is
                // then written back.
                var groups = CatalogueGroups(layout).Select(group => group.Id).ToList();
                var targetIndex = groups.IndexOf(source.GroupId);
                if (targetIndex < 0 || !groups.Remove(drag.GroupId)) return;
                groups.Insert(targetIndex, drag.GroupId);
                layout.Order.Clear(); layout.Order.AddRange(groups);
            }));
        };
    }

    private void ShowMatchingServers(bool selectFirst = false)
    {
        // An empty filter keeps every item. Otherwise an item matches on its display text or on
        // the name of its group, ignoring case.
        var filter = serverSearch.Text.Trim();
        var groups = CatalogueGroups(personalGroups).ToDictionary(group => group.Id);
        SetServerCards(catalogueItems.Where(item => filter.Length == 0
            || item.ToString().Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || GroupFor(item, groups).Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToArray(), selectFirst);
    }

    private void SetServerCards(ResourceItem[] matches, bool selectFirst)
    {
        // While a drag is active, the cards and headers are left in place because one of them is
        // the drag source.
        if (catalogueDrag is not null) return;
        var orderedGroups = CatalogueGroups(personalGroups);
        var groups = orderedGroups.ToDictionary(group => group.Id);
        var cardsByGroup = matches.ToLookup(item => GroupFor(item, groups).Id);
        var filter = serverSearch.Text.Trim();
        // With no filter, every group is shown, including empty ones. With a filter, a group is
        // shown if it has matching cards or its own name matches.
        var renderedGroups = orderedGroups.Where(group => filter.Length == 0 || cardsByGroup.Contains(group.Id) || group.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        // Headers, and with them any drag and drop, appear only when the layout has more than one
        // group.
        var showHeaders = orderedGroups.Length > 1;
        // The rebuild is skipped when the layout reference, the rendered groups and the sequence
        // of card items are all unchanged. Passing selectFirst always forces a rebuild.
        if (!selectFirst && ReferenceEquals(renderedGroupLayout, personalGroups) && renderedGroups.AsSpan().SequenceEqual(this.renderedGroups!)
            && serverCards.Select(card => card.Item).SequenceEqual(renderedGroups.SelectMany(group => cardsByGroup[group.Id])))
            return;
        // Selection, focus and scroll are captured before the controls are disposed.
        // AutoScrollPosition reads back negative, so it is negated here before being restored.
        var selectedId = selectedServer?.Item.Value.ResourceId;
        var containsFocus = resources.ContainsFocus;
        var scrollY = -resources.AutoScrollPosition.Y;
        resources.SuspendLayout(); resourceRows.SuspendLayout();
        try
        {
            selectedServer = null;
            var old = resourceRows.Controls.Cast<Control>().ToArray();
            resourceRows.Controls.Clear(); resourceRows.RowStyles.Clear();
            foreach (var control in old) control.Dispose(); resourceTip.RemoveAll(); serverCards.Clear();
            this.renderedGroupLayout = personalGroups; this.renderedGroups = renderedGroups;
            // The row count is one row per matching card, plus one per rendered group when headers
            // are shown.
            resourceRows.RowCount = matches.Length + (showHeaders ? renderedGroups.Length : 0);
            var row = 0;
            foreach (var group in renderedGroups)
            {
                if (showHeaders)
                {
                    var header = new Label { Text = group.Name, AccessibleName = group.Name, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = LanlatoBrand.Muted, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.SizeAll };
                    ConfigureGroupDrag(header, new CatalogueDrag(null, group.Id));
                    resourceTip.SetToolTip(header, $"{group.Name}{Environment.NewLine}{UiText.Get("MoveGroupHint")}");
                    resourceRows.RowStyles.Add(new RowStyle(SizeType.AutoSize)); resourceRows.Controls.Add(header, 0, row++);
                }
                foreach (var item in cardsByGroup[group.Id])
                {
                    var card = new ServerCard(item) { ContextMenuStrip = resourceMenu };
                    card.Enter += (_, _) => SelectServer(card);
                    card.ConnectRequested += async (_, _) => await ConnectResourceAsync(card.Item, promptForCredentials: false);
                    card.DisconnectRequested += async (_, _) => await DisconnectResourceAsync(card.Item.Value.ResourceId);
                    if (showHeaders) ConfigureGroupDrag(card, new CatalogueDrag(item.Value.ResourceId, group.Id));
                    resourceRows.RowStyles.Add(new RowStyle(SizeType.AutoSize)); resourceRows.Controls.Add(card, 0, row++); serverCards.Add(card);
                }
            }
            // Selection is restored by resource id. If that resource is gone, the first card is
            // selected only when selectFirst asks for it.
            var preserved = serverCards.Find(card => card.Item.Value.ResourceId == selectedId);
            preserved ??= selectFirst ? serverCards.FirstOrDefault() : null;
            if (preserved is not null) SelectServer(preserved);
        }
        finally { resourceRows.ResumeLayout(); resources.ResumeLayout(); }
        // Focus and scroll are restored after ResumeLayout so that they act on the laid-out rows.
        if (containsFocus && selectedServer is not null) selectedServer.Focus();
        resources.AutoScrollPosition = new Point(0, scrollY);
        UpdateServerCards();
        UpdateNetworkSummary();
    }

    private void SelectServer(ServerCard card)
    {
        // Reselecting the current card does nothing, so the summary is not updated twice.
        if (ReferenceEquals(selectedServer, card)) return;
        selectedServer?.SetSelected(false); selectedServer = card; card.SetSelected(true);
        UpdateNetworkSummary();
    }

    private void UpdateServerCards()
    {
        foreach (var card in serverCards) UpdateServerCard(card);
    }

    private void UpdateServerCard(ServerCard card)
    {
        var resourceId = card.Item.Value.ResourceId;
        activeConnections.TryGetValue(resourceId, out var active);
        // A card can connect only when the catalogue is ready, no operation is running and no exit
        // is pending.
        card.UpdateState(active?.Traffic, resourceProblems.Contains(resourceId), accessCatalogueReady && operation is null && !exitRequested);
        var sample = active?.Traffic.Sample;
        var details = card.Item.PersonalName ?? card.Item.Hostname;
        // Inactive cards show only the name. Active ones add the connection type, left out when it
        // is null, and the sent and received totals, with "—" when no sample has arrived yet. The
        // tooltip is reset only when its text changes.
        var tooltip = active is null ? details
            : string.Join(Environment.NewLine, new[] { details, active.Traffic.ConnectionType,
                UiText.Format("TrafficTotals", sample is null ? "—" : FormatBytes(sample.SentBytes), sample is null ? "—" : FormatBytes(sample.ReceivedBytes)) }.Where(line => line is not null));
        if (resourceTip.GetToolTip(card) != tooltip) resourceTip.SetToolTip(card, tooltip);
    }

    private async Task RefreshTrafficAsync()
    {
        // trafficPending keeps timer ticks from overlapping. Only connected resources that
        // currently have a card are polled.
        if (!Visible || exitRequested || trafficPending || !accessCatalogueReady) return;
        var resourceIds = serverCards.Select(card => card.Item.Value.ResourceId).Where(activeConnections.ContainsKey).ToArray();
        if (resourceIds.Length == 0) return;
        trafficPending = true;
        try
        {
            // Resources are polled four at a time in parallel, so ten ids run as batches of 4, 4
            // and 2. Polling stops between batches if the form is hidden, disposed or exiting.
            foreach (var batch in resourceIds.Chunk(4))
            {
                if (IsDisposed || exitRequested || !Visible) break;
                await Task.WhenAll(batch.Select(RefreshServerTrafficAsync));
            }
        }
        finally { trafficPending = false; }
    }

    private async Task RefreshServerTrafficAsync(Guid resourceId)
    {
        // Connections without a relay, or already in cleanup, are not polled.
        if (!activeConnections.TryGetValue(resourceId, out var active) || active.CleanupAttempted || active.Relay is not { } relay) return;
        AccessClientTrafficResult? observation = null;
        try
        {
            // Each read has a 3-second limit. Access failures and cancellations leave the
            // observation null, and that null is still passed on to Traffic.Observe.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            observation = await active.TrafficSource.ReadConnectionStatusAsync(relay.Receipt.CorrelationId, relay.Receipt.LeaseId, timeout.Token);
        }
        catch (Exception exception) when (IsAccessFailure(exception) || exception is OperationCanceledException) { }
        // The result is discarded if, during the await, the connection was replaced or removed,
        // its relay changed, or cleanup began.
        if (IsDisposed || exitRequested || active.CleanupAttempted || !activeConnections.TryGetValue(resourceId, out var current) || !ReferenceEquals(active, current) || !ReferenceEquals(active.Relay, relay)) return;
        active.Traffic.Observe(observation?.Sample, observation?.Path);
        var card = serverCards.Find(card => card.Item.Value.ResourceId == resourceId);
        if (card is not null) UpdateServerCard(card);
    }

    private void ManageAgentClick(object? _, EventArgs e) => OpenAgentManagement();
    private void AboutClick(object? _, EventArgs e) => ShowAbout();
    private void ExitClick(object? _, EventArgs e) => RequestExit();
    private void TrayReopenClick(object? _, EventArgs e) => RestoreFromTray();
    private void TrayHelpClick(object? _, EventArgs e) => ShowAbout();
    private void TrayExitClick(object? _, EventArgs e) => RequestExit();
    private void TrayIconDoubleClick(object? _, EventArgs e) => RestoreFromTray();
    /// <summary>
    /// Minimizing hides the window, leaving the tray icon, unless an exit is pending.
    /// </summary>
    private void FormResize(object? _, EventArgs e) { if (WindowState == FormWindowState.Minimized && !exitRequested) Hide(); }
    private void CreateGroupClick(object? _, EventArgs e) => CreatePersonalGroup();
    private void CopyCodeClick(object? _, EventArgs e)
    {
        // If the clipboard is unavailable, the code is selected so the user can copy it by hand.
        try { Clipboard.SetText(deviceCode.Text); }
        catch (ExternalException) { deviceCode.Select(); deviceCode.SelectAll(); }
    }
    private void ServerSearchChanged(object? _, EventArgs e) => ShowMatchingServers();

    private void FormShown(object? _, EventArgs e)
    {
        // The first state is shown and the tray icon, timers and initial resource refresh are
        // started before any pending enrollment is considered.
        ShowCurrentState(true, true);
        trayIcon.Visible = true;
        UpdateTrayStatus();
        catalogueRefreshTimer.Start();
        trafficTimer.Start();
        if (resources.Visible) RefreshResourcesClick(this, EventArgs.Empty);
        if (setupEnrollment is not null && connectionCode.Enabled && operation is null)
        {
            try
            {
                // A code left by setup is enrolled automatically only when no saved state exists.
                // Access failures while loading it are ignored.
                if (stateStore.Load() is null && setupEnrollment.TakePendingCode() is { } pendingCode)
                {
                    connectionCode.Text = pendingCode;
                    EnrollClick(this, EventArgs.Empty);
                }
            }
            catch (Exception exception) when (IsAccessFailure(exception)) { }
        }
    }

    private async void CatalogueRefreshTick(object? _, EventArgs e)
    {
        // Periodic refreshes are skipped while another operation is running or the form is
        // exiting.
        if (accessCatalogueReady && operation is null && !exitRequested) await RefreshResourcesAsync(false);
    }

    private async void TrafficTick(object? _, EventArgs e) => await RefreshTrafficAsync();
}
