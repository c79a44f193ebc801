/*
 * Builds the Lanlato Access window: the fields hold the inputs, menus, catalogue panels, timers
 * and collections that the other parts of the partial class read and update. The constructor first
 * loads any setup enrollment and then builds the application menu and tray menu. It lays out the
 * window as a header, a scrolling content area and a status line. The content area holds the
 * access summary, the catalogue heading, the registration and pairing panels and the server
 * catalogue, and the constructor then wires the click handlers. Work that needs the window on
 * screen waits for the Shown event, and after that the timers drive the periodic updates.
 */
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Lanlato.Access.Core;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

/// <summary>Minimal enrollment and health surface for Lanlato Access.</summary>
internal sealed partial class EnrollmentForm : Form
{
    /// <summary>
    /// The connection code is masked like a password and limited to 128 typed characters; the Shown
    /// handler can also fill it with a pending setup code.
    /// </summary>
    private readonly TextBox connectionCode = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 128 };
    /// <summary>
    /// Read-only, so the code can be selected and copied but not edited; the copy button falls back
    /// to selecting it when the clipboard fails.
    /// </summary>
    private readonly TextBox deviceCode = new() { Dock = DockStyle.Fill, ReadOnly = true };
    /// <summary>
    /// Shares CheckStateClick with the checkState menu item, so both start the same status check.
    /// </summary>
    private readonly Button checkPairing = new() { AutoSize = true, Text = UiText.Get("CheckStatus") };
    /// <summary>
    /// Starts hidden; it holds the device-code instructions, the device code box and the copy and
    /// check buttons.
    /// </summary>
    private readonly TableLayoutPanel pairingPanel = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        Margin = Padding.Empty,
        Visible = false
    };
    /// <summary>
    /// Defaults to the machine name; the constructor replaces it with the setup enrollment's name
    /// and locks it when a setup enrollment is found.
    /// </summary>
    private readonly TextBox displayName = new() { Dock = DockStyle.Fill, Text = Environment.MachineName };
    private readonly LanlatoRoundedButton enroll = new() { Name = "enroll", AutoSize = true, Text = UiText.Get("ConnectDevice") };
    /// <summary>
    /// This item, rotateIdentity, prepareAccess and resetRegistration all start hidden and are the
    /// first four entries of the application menu.
    /// </summary>
    private readonly ToolStripMenuItem checkState = new() { Text = UiText.Get("CheckStatus"), Visible = false };
    private readonly ToolStripMenuItem rotateIdentity = new() { Text = UiText.Get("UpdateDeviceKey"), Visible = false };
    private readonly ToolStripMenuItem prepareAccess = new() { Text = UiText.Get("PrepareSecureAccess"), Visible = false };
    private readonly ServerRefreshButton refreshResources = new()
    {
        Name = "refreshResources",
        AutoSize = true,
        Text = UiText.Get("Refresh"),
        AccessibleName = UiText.Get("RefreshServerList"),
        Visible = false
    };
    /// <summary>
    /// Starts hidden; clicking it calls CreatePersonalGroup.
    /// </summary>
    private readonly LanlatoRoundedButton createServerGroup = new() { Name = "createServerGroup", Text = UiText.Get("CreateServerGroup"), Visible = false };
    private readonly Panel resources = new() { Name = "resources", Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Docked to the top and auto-sized inside the scrolling resources panel, so the panel shows a
    /// scroll bar once the rows grow taller than it.
    /// </summary>
    private readonly TableLayoutPanel resourceRows = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1,
        RowCount = 0,
        Margin = Padding.Empty
    };
    private readonly List<ServerCard> serverCards = new();
    private readonly TextBox serverSearch = new() { Name = "serverSearch", Dock = DockStyle.Fill };
    /// <summary>
    /// The search row and the catalogue panel both start hidden, so the catalogue stays out of view
    /// until other code shows it.
    /// </summary>
    private readonly TableLayoutPanel searchRow = new() { AutoSize = true, Dock = DockStyle.Top, RowCount = 1, ColumnCount = 2, Visible = false };
    private readonly TableLayoutPanel cataloguePanel = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty, Visible = false };
    private readonly ToolStripMenuItem resetRegistration = new() { Text = UiText.Get("RemoveLocalRegistration"), Visible = false };
    /// <summary>
    /// This 520-pixel maximum is later replaced in the constructor, which turns off auto-size and
    /// docks the label to fill the status row.
    /// </summary>
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(520, 0) };
    private readonly Label networkStatus = new() { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    private readonly FlowLayoutPanel networkBadge = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        Padding = new Padding(8, 4, 8, 4),
        Anchor = AnchorStyles.Left
    };
    private readonly VpnStatusIcon networkIcon = new() { Size = new Size(16, 18) };
    private readonly Label connectionCount = new() { AutoSize = true, Anchor = AnchorStyles.Right, ForeColor = LanlatoBrand.Muted, Font = new Font("Segoe UI", 9F), Visible = false };
    private readonly Label nextStep = new() { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = LanlatoBrand.Muted };
    /// <summary>
    /// Constructed with a null argument; in the Shown handler, a null result from Load means there
    /// is no saved registration.
    /// </summary>
    private readonly AccessClientStateStore stateStore = new(null);
    private readonly Label heading = new() { AutoSize = true, Text = UiText.Get("RegisterLanlatoAccess") };
    /// <summary>
    /// The fourth content row, which holds the catalogue panel; its zero absolute height keeps the
    /// catalogue collapsed while this style is unchanged.
    /// </summary>
    private readonly RowStyle catalogueRow = new(SizeType.Absolute, 0F);
    /// <summary>
    /// The fifth content row takes all remaining height, so the rows above keep their natural size.
    /// </summary>
    private readonly RowStyle emptySpaceRow = new(SizeType.Percent, 100F);
    private readonly Dictionary<Guid, ActiveConnection> activeConnections = new();
    /// <summary>
    /// Ticks every second; like the 5-second renewal timer, it gets its handler in the constructor
    /// but is not started there.
    /// </summary>
    private readonly System.Windows.Forms.Timer leaseExpiryTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer leaseRenewalTimer = new() { Interval = 5000 };
    /// <summary>
    /// Ticks every 30 seconds; it is started by the Shown handler together with the 4-second
    /// traffic timer.
    /// </summary>
    private readonly System.Windows.Forms.Timer catalogueRefreshTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer trafficTimer = new() { Interval = 4000 };
    /// <summary>
    /// Holds the tooltips, the context menus and the tray icon, which are created with it as their
    /// container.
    /// </summary>
    private readonly Container trayComponents = new();
    /// <summary>
    /// A set of resource ids, so adding the same id twice leaves a single entry.
    /// </summary>
    private readonly HashSet<Guid> resourceProblems = new();
    private PersonalGroupLayout personalGroups = PersonalGroupLayout.Empty();

    internal EnrollmentForm()
    {
        Text = "Lanlato Access";
        // Loaded before the layout is built so the device name box can take the setup name and
        // become read-only.
        setupEnrollment = LoadSetupEnrollment();
        if (setupEnrollment != null)
        {
            displayName.Text = setupEnrollment.DisplayName;
            displayName.ReadOnly = true;
        }
        Icon = LanlatoBrand.LoadIcon();
        resourceTip = new ToolTip(trayComponents);
        resourceMenu = new ContextMenuStrip(trayComponents);
        applicationMenu = new ContextMenuStrip(trayComponents) { Font = new Font("Segoe UI", 9F) };
        applicationMenu.Items.AddRange(
        [
            checkState,
            prepareAccess,
            rotateIdentity,
            resetRegistration,
            new ToolStripSeparator(),
            new ToolStripMenuItem(UiText.Get("ManageAgentMenu"), null, (_, _) => OpenAgentManagement()),
            new ToolStripMenuItem(UiText.Get("About"), null, (_, _) => ShowAbout()),
            new ToolStripSeparator(),
            new ToolStripMenuItem(UiText.Get("Exit"), null, (_, _) => RequestExit())
        ]);
        // The tray menu has its own items: open the window, About and Exit, which call the same
        // methods as the application menu.
        ContextMenuStrip trayMenu = new(trayComponents);
        trayMenu.Items.Add(UiText.Get("OpenLanlatoAccess"), null, (_, _) => RestoreFromTray());
        trayMenu.Items.Add(UiText.Get("About"), null, (_, _) => ShowAbout());
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(UiText.Get("Exit"), null, (_, _) => RequestExit());
        trayIcon = new NotifyIcon(trayComponents) { Icon = Icon, Text = "Lanlato Access", ContextMenuStrip = trayMenu };
        trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        // Minimizing the window hides it to the tray, except after an exit has been requested, so
        // minimizing during exit does not hide the form.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized && !exitRequested) Hide(); };

        Font = new Font("Segoe UI", 10F);
        BackColor = LanlatoBrand.Background;
        ForeColor = LanlatoBrand.Ink;
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(510, 410);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;

        // Three rows: the brand header sized to its content, the content viewport taking all spare
        // height, and a fixed 26-pixel status row.
        TableLayoutPanel outer = new() { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 3, BackColor = LanlatoBrand.Background, Margin = Padding.Empty };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        outer.Controls.Add(CreateBrandHeader(), 0, 0);

        Panel viewport = new() { Dock = DockStyle.Fill, Padding = Padding.Empty, Margin = Padding.Empty, BackColor = LanlatoBrand.Background };
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = LanlatoBrand.Background, Margin = Padding.Empty };
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(catalogueRow);
        content.RowStyles.Add(emptySpaceRow);

        TableLayoutPanel catalogueHeading = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8)
        };
        // The heading column takes all spare width, which pushes the create-group and refresh
        // buttons to the right edge.
        catalogueHeading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        catalogueHeading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        catalogueHeading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        heading.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        heading.ForeColor = LanlatoBrand.Ink;
        heading.Anchor = AnchorStyles.Left;
        heading.Margin = Padding.Empty;
        catalogueHeading.Controls.Add(heading, 0, 0);
        LanlatoBrand.StyleButton(refreshResources, false);
        refreshResources.FlatAppearance.BorderSize = 0;
        refreshResources.ForeColor = LanlatoBrand.GoldDeep;
        refreshResources.Margin = Padding.Empty;
        refreshResources.Padding = new Padding(26, 5, 9, 5);
        LanlatoBrand.StyleButton(createServerGroup, false);
        createServerGroup.Click += (_, _) => CreatePersonalGroup();
        catalogueHeading.Controls.Add(createServerGroup, 1, 0);
        catalogueHeading.Controls.Add(refreshResources, 2, 0);
        content.Controls.Add(catalogueHeading, 0, 1);

        TableLayoutPanel accessSummary = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 0, 0, 12) };
        networkIcon.Margin = new Padding(0, 0, 5, 0);
        networkStatus.Margin = Padding.Empty;
        networkBadge.Margin = Padding.Empty;
        networkBadge.Controls.AddRange([networkIcon, networkStatus]);
        TableLayoutPanel summaryLine = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = LanlatoBrand.Card,
            Padding = new Padding(8, 5, 8, 5)
        };
        summaryLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        summaryLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        summaryLine.Controls.Add(networkBadge, 0, 0);
        summaryLine.Controls.Add(connectionCount, 1, 0);
        accessSummary.Controls.Add(summaryLine);
        accessSummary.Controls.Add(nextStep);
        nextStep.Margin = new Padding(4, 5, 0, 0);
        // Keeps the next-step text wrapping inside the summary: a 400-pixel summary gives a
        // 392-pixel limit, while a 150-pixel summary is held at the 180-pixel floor.
        accessSummary.SizeChanged += (_, _) => nextStep.MaximumSize = new Size(Math.Max(180, accessSummary.ClientSize.Width - 8), 0);
        content.Controls.Add(accessSummary, 0, 0);

        TableLayoutPanel registrationPanel = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
        registrationPanel.Controls.Add(new Label { AutoSize = true, Text = UiText.Get("InvitationFromYourWorkspaceAdministrator"), ForeColor = LanlatoBrand.Muted, Margin = new Padding(0, 2, 0, 14) });
        // Gives both inputs the same label, style and spacing, and reuses each caption as the
        // input's accessible name.
        foreach ((string caption, TextBox input) in new[]
        {
            (UiText.Get("ConnectionCode"), connectionCode),
            (UiText.Get("DeviceName"), displayName)
        })
        {
            registrationPanel.Controls.Add(new Label { AutoSize = true, Text = caption, Margin = new Padding(0, 0, 0, 4) });
            input.AccessibleName = caption;
            input.Font = new Font("Segoe UI", 10F);
            input.BackColor = LanlatoBrand.Card;
            input.ForeColor = LanlatoBrand.Ink;
            input.BorderStyle = BorderStyle.FixedSingle;
            input.Margin = new Padding(0, 0, 0, 12);
            registrationPanel.Controls.Add(input);
        }
        LanlatoBrand.StyleButton(enroll);
        registrationPanel.Controls.Add(enroll);
        // The registration panel is kept in registrationControls so other code can find it; it is
        // also placed in statusPanel above the pairing panel.
        registrationControls = [registrationPanel];

        TableLayoutPanel statusPanel = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
        statusPanel.Controls.Add(registrationPanel);
        pairingPanel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(450, 0), Text = UiText.Get("ShareDeviceCodeWithAdministrator"), Margin = new Padding(0, 0, 0, 8) });
        deviceCode.AccessibleName = UiText.Get("DeviceCode");
        deviceCode.Margin = new Padding(0, 0, 0, 8);
        pairingPanel.Controls.Add(deviceCode);
        Button copyDeviceCode = new() { AutoSize = true, Text = UiText.Get("CopyDeviceCode") };
        LanlatoBrand.StyleButton(copyDeviceCode);
        LanlatoBrand.StyleButton(checkPairing, false);
        // If the clipboard cannot be written, the code is selected instead so the user can copy it
        // by hand.
        copyDeviceCode.Click += (_, _) =>
        {
            try { Clipboard.SetText(deviceCode.Text); }
            catch (ExternalException)
            {
                deviceCode.Select();
                deviceCode.SelectAll();
            }
        };
        checkPairing.Click += CheckStateClick;
        pairingPanel.Controls.Add(ActionRow(copyDeviceCode, checkPairing));
        statusPanel.Controls.Add(pairingPanel);
        content.Controls.Add(statusPanel, 0, 2);

        resources.BackColor = LanlatoBrand.Background;
        resources.AccessibleName = UiText.Get("AvailableServers");
        resources.AccessibleRole = AccessibleRole.List;
        resources.Margin = Padding.Empty;
        resourceRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        resources.Controls.Add(resourceRows);
        serverSearch.PlaceholderText = UiText.Get("SearchHint");
        serverSearch.AccessibleName = UiText.Get("SearchServers");
        serverSearch.Margin = new Padding(0, 5, 6, 5);
        serverSearch.BorderStyle = BorderStyle.None;
        serverSearch.BackColor = LanlatoBrand.Card;
        serverSearch.ForeColor = LanlatoBrand.Ink;
        serverSearch.TextChanged += (_, _) => ShowMatchingServers(selectFirst: false);
        searchRow.Margin = new Padding(0, 0, 0, 9);
        searchRow.BackColor = LanlatoBrand.Card;
        searchRow.Padding = new Padding(10, 4, 6, 4);
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        searchRow.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = LanlatoBrand.Muted, Font = new Font("Segoe UI", 9F), Margin = new Padding(0, 0, 8, 0), Text = UiText.Get("SearchServers") }, 0, 0);
        searchRow.Controls.Add(serverSearch, 1, 0);
        cataloguePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        cataloguePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        cataloguePanel.Controls.Add(searchRow, 0, 0);
        cataloguePanel.Controls.Add(resources, 0, 1);
        content.Controls.Add(cataloguePanel, 0, 3);

        viewport.Controls.Add(content);
        outer.Controls.Add(viewport, 0, 1);

        // Reworks the status label to fill the bottom row on one line with an ellipsis; the
        // tooltip below always shows the full text after each change.
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        status.AutoEllipsis = true;
        status.MaximumSize = Size.Empty;
        status.Font = new Font("Segoe UI", 8.5F);
        status.ForeColor = LanlatoBrand.Muted;
        status.Margin = new Padding(2, 6, 2, 0);
        ToolTip statusTip = new(trayComponents);
        status.TextChanged += (_, _) => statusTip.SetToolTip(status, status.Text);
        outer.Controls.Add(status, 0, 2);
        Controls.Add(outer);

        // Pressing Enter in the form clicks the enroll button.
        AcceptButton = enroll;
        enroll.Click += EnrollClick;
        checkState.Click += CheckStateClick;
        rotateIdentity.Click += RotateIdentityClick;
        prepareAccess.Click += PrepareAccessClick;
        refreshResources.Click += RefreshClick;
        resetRegistration.Click += ResetRegistrationClick;
        // ConfigureServerList runs after the catalogue controls are in place and before the Shown
        // event.
        ConfigureServerList();
        // Runs once the form is displayed: it shows the current state, reveals the tray icon,
        // starts the catalogue and traffic timers, and loads servers when the list is visible.
        Shown += (_, _) =>
        {
            ShowCurrentState(true, true);
            trayIcon.Visible = true;
            UpdateTrayStatus();
            catalogueRefreshTimer.Start();
            trafficTimer.Start();
            if (resources.Visible) RefreshResourcesClick(this, EventArgs.Empty);
            // Enrolls on its own only when a setup enrollment exists, the code box is enabled and
            // no operation is running.
            if (setupEnrollment != null && connectionCode.Enabled && operation == null)
            {
                try
                {
                    // Only when nothing is saved does it ask for a pending code; a code it
                    // receives goes into the box and EnrollClick runs as though the button had
                    // been clicked.
                    if (stateStore.Load() == null)
                    {
                        string? pendingCode = setupEnrollment.TakePendingCode();
                        if (pendingCode != null)
                        {
                            connectionCode.Text = pendingCode;
                            EnrollClick(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception ex) when (IsAccessFailure(ex)) { }
            }
        };
        // Each 30-second tick skips the refresh while the catalogue is not ready, an operation is
        // running or exit has been requested, and passes false to RefreshResourcesAsync.
        catalogueRefreshTimer.Tick += async (_, _) => { if (accessCatalogueReady && operation == null && !exitRequested) await RefreshResourcesAsync(false); };
        // Closing is handled by FormClosingAsync, which is not defined here.
        FormClosing += FormClosingAsync;
        // The lease timers get their tick handlers here, and other code has to start them.
        leaseExpiryTimer.Tick += LeaseExpiryTick;
        leaseRenewalTimer.Tick += LeaseRenewalTick;
        // Every 4 seconds the traffic display is refreshed through RefreshTrafficAsync.
        trafficTimer.Tick += async (_, _) => await RefreshTrafficAsync();
    }
}
