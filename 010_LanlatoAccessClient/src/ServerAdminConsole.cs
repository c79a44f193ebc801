namespace Lanlato.Access.Client;

/// <summary>
/// The elevated window that --server-admin opens from the Manage agent menu. It carries the
/// Lanlato administration look: the brand mark, name and version on a card.
/// </summary>
internal sealed class ServerAdminConsole : Form
{
    internal ServerAdminConsole()
    {
        Text = "Lanlato Access · " + UiText.Get("ManageAgentMenu");
        Icon = LanlatoBrand.LoadIcon();
        Font = new Font("Segoe UI", 10F);
        BackColor = LanlatoBrand.Background;
        ForeColor = LanlatoBrand.Ink;
        ClientSize = new Size(480, 240);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Padding = new Padding(14);

        LanlatoBrandCard card = new() { Dock = DockStyle.Fill, Padding = new Padding(20) };
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        PictureBox mark = new() { Image = LanlatoBrand.LoadMark(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(36, 36), Margin = Padding.Empty, AccessibleName = UiText.Get("LanlatoLogo") };
        // PictureBox does not dispose its Image.
        mark.Disposed += (_, _) => mark.Image?.Dispose();
        content.Controls.Add(mark, 0, 0);
        content.Controls.Add(new Label { AutoSize = true, Text = "Lanlato Access", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Anchor = AnchorStyles.Left }, 1, 0);
        content.Controls.Add(new Label { AutoSize = true, Text = UiText.Get("Version") + LanlatoBrand.Version, ForeColor = LanlatoBrand.Muted, Margin = new Padding(0, 8, 0, 16) }, 1, 1);
        Button close = new() { Text = UiText.Get("Close"), Anchor = AnchorStyles.Left };
        LanlatoBrand.StyleButton(close);
        close.Click += (_, _) => Close();
        content.Controls.Add(close, 1, 2);
        card.Controls.Add(content);
        Controls.Add(card);
        AcceptButton = CancelButton = close;
    }
}
