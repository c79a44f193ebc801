using System.ComponentModel;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Lanlato.Agent.Core;
using Lanlato.Agent.Windows;

namespace Lanlato.Access.Client;

/// <summary>
/// The elevated window that --server-admin opens from the Manage agent menu. Under the brand mark,
/// name and version it shows and saves the host administrator's choice of Access services, and the
/// WinRM over HTTPS status for the saved choice.
/// </summary>
internal sealed class ServerAdminConsole : Form
{
    private readonly CheckBox rdp = new() { AutoSize = true, Text = UiText.Get("AllowRemoteDesktop") };
    private readonly CheckBox winRm = new() { AutoSize = true, Text = UiText.Get("AllowWinRmHttps") };
    private readonly Label winRmStatus = new() { AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(0, 8, 0, 8) };
    private readonly Label saveResult = new() { AutoSize = true, MaximumSize = new Size(400, 0), ForeColor = LanlatoBrand.Muted, Margin = new Padding(0, 0, 0, 12) };

    internal ServerAdminConsole()
    {
        Text = "Lanlato Access · " + UiText.Get("ManageAgentMenu");
        Icon = LanlatoBrand.LoadIcon();
        Font = new Font("Segoe UI", 10F);
        BackColor = LanlatoBrand.Background;
        ForeColor = LanlatoBrand.Ink;
        ClientSize = new Size(480, 400);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Padding = new Padding(14);

        LanlatoBrandCard card = new() { Dock = DockStyle.Fill, Padding = new Padding(20) };
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, BackColor = Color.Transparent };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        PictureBox mark = new() { Image = LanlatoBrand.LoadMark(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(36, 36), Margin = Padding.Empty, AccessibleName = UiText.Get("LanlatoLogo") };
        // PictureBox does not dispose its Image.
        mark.Disposed += (_, _) => mark.Image?.Dispose();
        content.Controls.Add(mark, 0, 0);
        content.Controls.Add(new Label { AutoSize = true, Text = "Lanlato Access", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Anchor = AnchorStyles.Left }, 1, 0);
        content.Controls.Add(new Label { AutoSize = true, Text = UiText.Get("Version") + LanlatoBrand.Version, ForeColor = LanlatoBrand.Muted, Margin = new Padding(0, 8, 0, 16) }, 1, 1);
        content.Controls.Add(rdp, 1, 2);
        content.Controls.Add(winRm, 1, 3);
        content.Controls.Add(winRmStatus, 1, 4);
        content.Controls.Add(saveResult, 1, 5);
        Button save = new() { Text = UiText.Get("SaveAccessServices") };
        Button close = new() { Text = UiText.Get("Close") };
        LanlatoBrand.StyleButton(save, primary: true);
        LanlatoBrand.StyleButton(close);
        save.Click += async (_, _) =>
        {
            save.Enabled = false;
            try
            {
                await AccessHostServicePermissionFile.WriteAsync(new AccessHostServicePermissions(rdp.Checked, winRm.Checked));
                saveResult.Text = UiText.Get("AccessServicesSaved");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                saveResult.Text = UiText.Format("AccessServicesNotSaved", UiText.DescribeFailure(ex));
            }
            save.Enabled = true;
            ShowSaved();
        };
        close.Click += (_, _) => Close();
        FlowLayoutPanel actions = new() { AutoSize = true, Margin = Padding.Empty };
        actions.Controls.AddRange([save, close]);
        content.Controls.Add(actions, 1, 6);
        card.Controls.Add(content);
        Controls.Add(card);
        AcceptButton = save;
        CancelButton = close;
        ShowSaved();
    }

    /// <summary>
    /// Reads the choice back the way the broker and LanlatoCore do, so the boxes show what they
    /// enforce: no file gives the defaults, an unreadable one allows nothing.
    /// </summary>
    private void ShowSaved()
    {
        var saved = AccessHostServicePermissionFile.ReadFailClosed();
        rdp.Checked = saved.RdpAllowed;
        winRm.Checked = saved.WinRmHttpsAllowed;
        winRmStatus.Text = UiText.Get(AccessHostWinRmDiagnostics.Evaluate(saved.WinRmHttpsAllowed, WinRmRunning(), HttpsPortListening()) switch
        {
            AccessHostWinRmStatus.NotPermitted => "WinRmNotPermitted",
            AccessHostWinRmStatus.ServiceNotRunning => "WinRmServiceNotRunning",
            AccessHostWinRmStatus.HttpsPortNotListening => "WinRmHttpsPortNotListening",
            AccessHostWinRmStatus.HttpsPortObservedUnverified => "WinRmHttpsPortObservedUnverified",
            _ => "WinRmObservationUnavailable",
        });
    }

    /// <summary>Null when the service manager cannot tell, e.g. WinRM is not installed.</summary>
    private static bool? WinRmRunning()
    {
        try
        {
            using var service = new ServiceController("WinRM");
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    private static bool? HttpsPortListening()
    {
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == 5986); }
        catch (NetworkInformationException) { return null; }
    }
}
