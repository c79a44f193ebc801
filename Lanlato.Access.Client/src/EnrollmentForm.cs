/*
 * Declares the state an enrollment window keeps across its members: the selected server,
 * cancellation sources, Access objects that start as null, tray and menu controls, closing flags,
 * and the catalogue as last loaded and rendered.
 */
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
    private readonly AccessClientSetupEnrollment? setupEnrollment;
    private ServerCard? selectedServer;
    private readonly Control[] registrationControls;
    /// <summary>
    /// Null until a source is assigned; it is kept apart from backgroundCatalogueRefresh, so each
    /// can be cancelled on its own.
    /// </summary>
    private CancellationTokenSource? operation;
    private CancellationTokenSource? backgroundCatalogueRefresh;
    private AccessApiClient? accessApi;
    private AccessConnectionCoordinator? accessConnections;
    private AccessCngIdentitySigner? accessIdentity;
    private readonly NotifyIcon trayIcon;
    private bool exitRequested;
    private bool closingInProgress;
    private bool accessCatalogueReady;
    private bool closingAfterRevoke;
    private readonly ContextMenuStrip applicationMenu;
    /// <summary>
    /// Nullable, so besides true and false it holds a third state, null, until a value is first
    /// set.
    /// </summary>
    private bool? catalogueLayoutVisible;
    private AccessClientState? observedState;
    private bool catalogueLoaded;
    private bool trafficPending;
    /// <summary>
    /// Starts as an empty array rather than null, so the catalogue can be enumerated before
    /// anything has been loaded.
    /// </summary>
    private ResourceItem[] catalogueItems = [];
    private readonly ContextMenuStrip resourceMenu;
    private readonly ToolTip resourceTip = new();
    private PersonalGroupLayout renderedGroupLayout;
    /// <summary>
    /// Starts empty, like catalogueItems, so it can be enumerated before anything has been
    /// rendered.
    /// </summary>
    private CatalogueGroup[] renderedGroups = [];
    private CatalogueDrag? catalogueDrag;
}
