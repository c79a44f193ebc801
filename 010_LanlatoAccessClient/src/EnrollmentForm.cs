using Lanlato.Access.Core;
using Lanlato.Agent.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace Lanlato.Access.Client;

internal sealed partial class EnrollmentForm : Form
{
    private readonly TextBox connectionCode;
    private readonly TextBox deviceCode;
    private readonly Button checkPairing;
    private readonly TableLayoutPanel pairingPanel;
    private readonly TextBox displayName;
    private readonly AccessClientSetupEnrollment setupEnrollment;
    private readonly Button enroll;
    private readonly ToolStripMenuItem checkState;
    private readonly ToolStripMenuItem rotateIdentity;
    private readonly ToolStripMenuItem prepareAccess;
    private readonly ServerRefreshButton refreshResources;
    private readonly Button createServerGroup;
    private readonly Panel resources;
    private readonly TableLayoutPanel resourceRows;
    private readonly List<ServerCard> serverCards;
    private ServerCard? selectedServer;
    private readonly TextBox serverSearch;
    private readonly TableLayoutPanel searchRow;
    private readonly TableLayoutPanel cataloguePanel;
    private readonly ToolStripMenuItem resetRegistration;
    private readonly Label status;
    private readonly Label networkStatus;
    private readonly FlowLayoutPanel networkBadge;
    private readonly VpnStatusIcon networkIcon;
    private readonly Label connectionCount;
    private readonly Label nextStep;
    private readonly AccessClientStateStore stateStore;
    private readonly Label heading;
    private readonly Control[] registrationControls;
    private readonly RowStyle catalogueRow;
    private readonly RowStyle emptySpaceRow;
    private CancellationTokenSource? operation;
    private CancellationTokenSource? backgroundCatalogueRefresh;
    private AccessApiClient? accessApi;
    private AccessConnectionCoordinator? accessConnections;
    private AccessCngIdentitySigner? accessIdentity;
    private readonly Dictionary<Guid, ActiveConnection> activeConnections = [];
    /// <summary>
    /// Qualified because System.Threading is also imported and declares its own Timer, so the bare
    /// name would be ambiguous. These are Windows Forms timers, which raise Tick on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer leaseExpiryTimer;
    private readonly System.Windows.Forms.Timer leaseRenewalTimer;
    private readonly System.Windows.Forms.Timer catalogueRefreshTimer;
    private readonly System.Windows.Forms.Timer trafficTimer;
    private readonly System.ComponentModel.IContainer trayComponents;
    private readonly NotifyIcon trayIcon;
    private bool exitRequested;
    private bool closingInProgress;
    private bool accessCatalogueReady;
    private bool closingAfterRevoke;
    private readonly ContextMenuStrip applicationMenu;
    private bool? catalogueLayoutVisible;
    private AccessClientState? observedState;
    private bool catalogueLoaded;
    private bool trafficPending;
    /// <summary>
    /// Starts as an empty array rather than null, so the catalogue can be enumerated before
    /// anything has been loaded.
    /// </summary>
    private ResourceItem[] catalogueItems = [];
    /// <summary>
    /// Keyed by Guid in a set, so one resource can be recorded at most once however many times it
    /// is added.
    /// </summary>
    private readonly HashSet<Guid> resourceProblems = [];
    private readonly ContextMenuStrip resourceMenu;
    private readonly ToolTip resourceTip = new();
    private PersonalGroupLayout personalGroups;
    private PersonalGroupLayout renderedGroupLayout;
    private CatalogueGroup[] renderedGroups = [];
    private CatalogueDrag? catalogueDrag;
}
